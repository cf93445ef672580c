/*
 * Checks how port settings and geometry faces become engine records: PortDataMapper turns a port
 * into an FdtdPort, PortExcitationDataMapper turns a port and an optional reconfiguration into its
 * excitation, and GeometryConverter builds the facet, vertex and nominated-index chunks. The port
 * tests start from the Port helper and change one unit at a time, and each unit that is not
 * accepted must end in ArgumentException. The geometry tests build sheets in a GeometryModel and
 * check the exact index arrays, including the separators between polygons.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melmedex.Api.Fdtd.V0;
using Melmedex.Artemis.Geometry.Data.Contracts.Components;
using Melmedex.Artemis.Geometry.Data.Contracts.Views;
using Melmedex.Artemis.Proxy.Dalbero.Mapping;
using Melmedex.Artemis.Proxy.Dalbero.Mapping.Ports;
using Melmedex.Artemis.Simulation.Contracts.Data.Core.Numeric.Values;
using Melmedex.Artemis.Simulation.Contracts.Data.Core.Units;
using Melmedex.Artemis.Simulation.Contracts.Data.Enums;
using Melmedex.Artemis.Simulation.Contracts.Data.Objects.Physics.Electromagnetic.BoundaryConditions;
using Melmedex.Artemis.Simulation.Contracts.Data.Objects.Results.Electromagnetics;
using Xunit;
using static DalberoHost.SmallModel;

namespace Melmedex.Artemis.Proxy.Dalbero.Tests
{
    public class PortAndGeometryTests
    {
        /// <summary>
        /// Every name the mappers derive starts with this project name, e.g. the parent
        /// "projects/p1/simulation/ports".
        /// </summary>
        private static readonly Project Project = new() { Name = "projects/p1" };

        /// <summary>
        /// Builds a fresh port on each call, so one case can change a unit without affecting
        /// another; the defaults are a passive circuit port with 75 Ω, 2 V and 90°.
        /// </summary>
        private static Port Port(Port.PortType type = Simulation.Contracts.Data.Objects.Physics.Electromagnetic.BoundaryConditions.Port.PortType.Circuit) => new()
        {
            PortBehavior = type,
            Passive = true,
            RealImpedance = Value(75, SIUnitType.Ohm),
            Magnitude = Value(2, SIUnitType.V),
            Phase = Value(90, SIUnitType.Degree),
        };

        [Fact]
        public void PortDataMapperMapsCircuitAndModePortsAndRefusesImpedanceThatIsNotInOhm()
        {
            var circuit = PortDataMapper.Map(Port(), Project);
            Assert.Equal(("projects/p1/simulation/ports", true, FdtdPort.Types.FdtdPortType.Circuit, 75.0), (circuit.Parent, circuit.Passive, circuit.Type, circuit.AsCircuitPort.CircuitOptions.R));
            var mode = PortDataMapper.Map(Port(Simulation.Contracts.Data.Objects.Physics.Electromagnetic.BoundaryConditions.Port.PortType.Mode), Project);
            Assert.Equal((FdtdPort.Types.FdtdPortType.Mode, 75.0), (mode.Type, mode.AsModePort.CircuitOptions.R));

            // Two refusals: an impedance with a compound unit, and one with a plain unit other
            // than ohm.
            var compound = Port();
            compound.RealImpedance.Unit = new SICompoundUnit();
            var volts = Port();
            volts.RealImpedance = Value(75, SIUnitType.V);
            Assert.All(new[] { compound, volts }, p => Assert.Throws<ArgumentException>(() => PortDataMapper.Map(p, Project)));
        }

        [Fact]
        public void PortExcitationDataMapperTakesDegreesOrRadiansAndRefusesOtherUnits()
        {
            var circuit = new FdtdPort { Name = "projects/p1/simulation/ports/a", Type = FdtdPort.Types.FdtdPortType.Circuit };
            var excited = PortExcitationDataMapper.Map(circuit, Port()).AsCircuitPortExcitation;
            // 90° comes out as π/2 radians, and the tolerance comparer absorbs rounding in that
            // conversion.
            Assert.Equal((2, Math.PI / 2, 75), (excited.Magnitude, excited.Radians, excited.Impedance.R), new ToleranceComparer());

            // The reconfiguration's magnitude and phase replace the port's, while the impedance
            // still comes from the port; 1 rad passes through unchanged.
            var reconfiguration = new PortReconfiguration { Magnitude = Value(3, SIUnitType.V), Phase = Value(1, SIUnitType.Rad) };
            var mode = new FdtdPort { Name = "projects/p1/simulation/ports/b", Type = FdtdPort.Types.FdtdPortType.Mode };
            var reconfigured = PortExcitationDataMapper.Map(mode, Port(), reconfiguration);
            Assert.Equal((mode.Name, 3, 1, 75), (reconfigured.Name, reconfigured.AsModePortExcitation.Magnitude, reconfigured.AsModePortExcitation.Radians, reconfigured.AsModePortExcitation.Impedance.R));

            // Each change breaks one quantity's unit, either with a compound unit or with a wrong
            // plain unit, for magnitude, phase and impedance in turn.
            var refused = new Action<Port>[]
            {
                p => p.Magnitude.Unit = new SICompoundUnit(),
                p => p.Magnitude = Value(2, SIUnitType.Ohm),
                p => p.Phase.Unit = new SICompoundUnit(),
                p => p.Phase = Value(90, SIUnitType.Hertz),
                p => p.RealImpedance.Unit = new SICompoundUnit(),
                p => p.RealImpedance = Value(75, SIUnitType.V),
            };
            Assert.All(refused, change =>
            {
                // A new port for each change keeps every case to a single bad unit.
                var port = Port();
                change(port);
                Assert.Throws<ArgumentException>(() => PortExcitationDataMapper.Map(circuit, port));
            });
        }

        [Fact]
        public void FacetsSeparatePolygonsWithinAndBetweenFacesButNotAfterTheLast()
        {
            var geometry = new GeometryModel();
            // Two unit squares, the second shifted one unit along x; each gives one face whose
            // quad is tessellated into two triangles.
            var faces = Enumerable.Range(0, 2)
                .Select(i => geometry.AddSheet(new Vector3(i, 0, 0), new Vector3(1, 0, 0), new Vector3(0, 1, 0)).Faces.Single())
                .ToHashSet();

            var chunk = GeometryConverter.MakeFacetChunk(new GeometryPrimitive { Name = "projects/p1/geometry/g" }, faces);

            Assert.Equal("projects/p1/geometry/g/facets", chunk.Name);
            // Within a face, triangles (0,1,2) and (0,2,3) are split by -2, and the second face
            // continues the vertex numbering at 4 after another -2; 4 triangles give 12 indices
            // plus 3 separators, and no -2 follows the last triangle.
            Assert.Equal(new long[] { 0, 1, 2, -2, 0, 2, 3, -2, 4, 5, 6, -2, 4, 6, 7 }, chunk.Data);
            // One row of 15 values.
            Assert.Equal(new long[] { 1, 15 }, chunk.Dimlist);
        }

        [Fact]
        public void EdgeObserversLearnTheIndicesOfTheirVerticesInThePortFace()
        {
            var geometry = new GeometryModel();
            var sheet = geometry.AddSheet(new Vector3(0, 0, 0), new Vector3(0.002f, 0, 0), new Vector3(0, 0, 0.002f));
            var face = sheet.Faces.Single();
            var edges = geometry.EdgesOf(sheet);
            var port = new FdtdPort { Name = "projects/p1/simulation/ports/a" };
            // The third observer carries an id 100 past the port face's, so it matches no face
            // here and learns no indices.
            var observers = new[] { new EdgeObserver(edges[1], face.Reference.Id), new EdgeObserver(edges[3], face.Reference.Id), new EdgeObserver(edges[0], face.Reference.Id + 100) };

            var vertices = GeometryConverter.MakeVerticesChunk(port, face, observers);

            Assert.Equal(face.Tessellation.Vertices.Select(v => (double)v), vertices.Data);
            // Shape {3, 4}, holding the 12 coordinates of the square's four vertices.
            Assert.Equal(new long[] { 3, 4 }, vertices.Dimlist);
            Assert.Equal(new uint[] { 1, 2 }, observers[0].MappedCoords.Select(c => c.index));
            Assert.Equal(new uint[] { 0, 3 }, observers[1].MappedCoords.Select(c => c.index));
            Assert.Empty(observers[2].MappedCoords);
            // The nominated chunk joins the two observers' index lists with -1 between them: {1,2}
            // and {0,3} give {1,2,-1,0,3}.
            var nominated = GeometryConverter.MakeNominatedChunk(port, observers[0].MappedCoords.Select(c => c.index).ToList(), observers[1].MappedCoords.Select(c => c.index).ToList());
            Assert.Equal(new long[] { 1, 2, -1, 0, 3 }, nominated.Data);
        }
    }
}
