/*
 * Builds a small electromagnetic model in code: a box, a large sheet just below it, and a tiny
 * port sheet that bridges the gap between the two. Two materials, a port and a mesh refinement are
 * defined on that geometry and registered in one physics region of a static simulation view.
 * SolveContext then bundles the simulation, the geometry and the mesh workspace with a host's
 * logger and a new output folder. Each call makes a new context, so the solve and the export never
 * share output folders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melmedex.Artemis.Contracts.Data.Settings;
using Melmedex.Artemis.Data.Contracts.Views;
using Melmedex.Artemis.Geometry.Data.Contracts.Components;
using Melmedex.Artemis.Geometry.Data.Contracts.Views;
using Melmedex.Artemis.Hosting;
using Melmedex.Artemis.Mesh.Data.Contracts.Views;
using Melmedex.Artemis.Proxy.Module.Contracts.Contexts;
using Melmedex.Artemis.Simulation.Contracts.Data.Core.Locations;
using Melmedex.Artemis.Simulation.Contracts.Data.Core.Numeric.Values;
using Melmedex.Artemis.Simulation.Contracts.Data.Core.Units;
using Melmedex.Artemis.Simulation.Contracts.Data.Enums;
using Melmedex.Artemis.Simulation.Contracts.Data.Objects.AuxiliaryDefinitions.Mesh;
using Melmedex.Artemis.Simulation.Contracts.Data.Objects.Materials;
using Melmedex.Artemis.Simulation.Contracts.Data.Objects.Materials.Properties.Definition;
using Melmedex.Artemis.Simulation.Contracts.Data.Objects.Physics;
using Melmedex.Artemis.Simulation.Contracts.Data.Objects.Physics.Electromagnetic.BoundaryConditions;
using Melmedex.Artemis.Simulation.Contracts.Data.Simulation;

namespace DalberoHost
{
    /// <summary>
    /// A small model: a dielectric box, a PEC sheet, and a circuit port on a small sheet of its own between two of its
    /// edges, in one physics region, with the given settings and a refinement of the box.
    /// </summary>
    public class SmallModel
    {
        /// <summary>
        /// sheetConductivity becomes the conductor material's conductivity, in siemens per metre.
        /// </summary>
        public SmallModel(IEnumerable<ArtemisSettingDto> settings, double sheetConductivity = 5.8e7)
        {
            // The box runs from -0.02 to 0.02 in x and y and from -0.01 to 0.01 in z, so it is
            // centred on the origin.
            Box = Geometry.AddBox(new Vector3(-0.02f, -0.02f, -0.01f), new Vector3(0.02f, 0.02f, 0.01f));
            // The sheet is given by a corner and two edge vectors: it is 0.1 by 0.1, from -0.05 to
            // 0.05 in x and y, at z = -0.012, which is 0.002 below the box's bottom face.
            Sheet = Geometry.AddSheet(new Vector3(-0.05f, -0.05f, -0.012f), new Vector3(0.1f, 0, 0), new Vector3(0, 0.1f, 0));
            // The port sheet lies in the xz plane at x = 0.03, outside the box's edge at 0.02. It
            // spans z from -0.012 to -0.010, that is, from the sheet's plane up to the box's
            // bottom plane.
            PortSheet = Geometry.AddSheet(new Vector3(0.03f, 0, -0.012f), new Vector3(0.002f, 0, 0), new Vector3(0, 0, 0.002f));
            // The port uses the first and third of these edges; which edges those are depends on
            // the order that EdgesOf returns them in.
            var portEdges = Geometry.EdgesOf(PortSheet);

            // Relative permittivity 4.4 with loss tangent 0.02 and zero conductivity. The
            // conductor below is the reverse: permittivity 1, no loss tangent, and the given
            // conductivity.
            Dielectric = Material(4.4, 0.02, 0);
            Conductor = Material(1, 0, sheetConductivity);
            // Location is the pair of port edges and Location2 is the port sheet's face. Single
            // throws unless that sheet has exactly one face.
            Port = new Port
            {
                PortBehavior = Port.PortType.Circuit,
                Location = GeometryModel.LocationOf(portEdges[0], portEdges[2]),
                Location2 = GeometryModel.LocationOf(PortSheet.Faces.Single()),
                RealImpedance = Value(50, SIUnitType.Ohm),
                Magnitude = Value(1, SIUnitType.V),
                Phase = Value(0, SIUnitType.Degree),
            };
            // Detail is 1 with the milli prefix, so the refinement asks for 1 mm over the box.
            Refinement = new FidelityRefinement { Location = GeometryModel.LocationOf(Box), Detail = Value(1, SIUnitType.Meter, SIUnitPrefix.m) };

            // The given settings are appended to the simulation view's own settings.
            Simulation.Settings.AddRange(settings);
            Simulation.AddDefinition(Dielectric);
            Simulation.AddDefinition(Conductor);
            // The region covers all three bodies, but only the box and the sheet receive
            // materials; the port sheet carries only the port.
            Simulation.AddRegion(
                new PhysicsRegionDto { Location = new LocationSet { Locations = { GeometryModel.LocationOf(Box, Sheet, PortSheet) } } },
                new MaterialAssignment { Location = GeometryModel.LocationOf(Box), MaterialId = Dielectric.ObjectId },
                new MaterialAssignment { Location = GeometryModel.LocationOf(Sheet), MaterialId = Conductor.ObjectId },
                Port);
        }

        /// <summary>
        /// Property initializers run before the constructor body, so Geometry and Simulation exist
        /// when the constructor adds to them.
        /// </summary>
        public GeometryModel Geometry { get; } = new();

        public SimulationView Simulation { get; } = new(new ElectromagneticSimulationOptions.Static());

        public IBodyView Box { get; }

        public IShellBodyView Sheet { get; }

        public IShellBodyView PortSheet { get; }

        public MaterialDefinition Dielectric { get; }

        public MaterialDefinition Conductor { get; }

        public Port Port { get; }

        public FidelityRefinement Refinement { get; }

        /// <summary>
        /// Each read builds a new view at moderate fidelity, holding this model's refinement.
        /// </summary>
        public IMeshWorkspaceView MeshWorkspace => new MeshWorkspaceView(SolutionFidelity.Moderate, Refinement);

        /// <summary>A context for the solve or the export of this model, with a new output folder of the host's.</summary>
        public SolveContext SolveContext(ModuleHost host, IMeshView mesh = null) => new()
        {
            Logger = host.Logger,
            Simulation = Simulation,
            Geometry = Geometry,
            OutputDirectory = host.Files.CreateRoot(),
            MeshWorkspace = MeshWorkspace,
            Mesh = mesh,
        };

        /// <summary>
        /// Value(1, SIUnitType.Meter, SIUnitPrefix.m), for example, gives the value 1 with the unit
        /// metre and the prefix milli.
        /// </summary>
        public static ValueAndUnit Value(double value, SIUnitType type, SIUnitPrefix prefix = SIUnitPrefix.None) =>
            new() { Value = value, Unit = new SIUnit { Type = type, Prefix = prefix } };

        /// <summary>
        /// Relative permeability is 1 with no magnetic loss. Conductivity is written as the
        /// compound unit siemens times metre to the power -1.
        /// </summary>
        private static MaterialDefinition Material(double permittivity, double lossTangent, double conductivity) => new()
        {
            SolidProperties =
            {
                new MaterialElectricalPermittivity { ElectricalPermittivity = Value(permittivity, SIUnitType.Dimensionless), LossTangent = Value(lossTangent, SIUnitType.Dimensionless) },
                new MaterialElectricalPermeability { ElectricalPermeability = Value(1, SIUnitType.Dimensionless), MagneticLossTangent = Value(0, SIUnitType.Dimensionless) },
                new MaterialElectricalConductivity
                {
                    ElectricalConductivity = new ValueAndUnit
                    {
                        Value = conductivity,
                        Unit = new SICompoundUnit { Units = new[] { new SIUnit { Type = SIUnitType.Siemens }, new SIUnit { Type = SIUnitType.Meter, Power = -1 } } },
                    },
                },
            },
        };
    }
}
