// Stand-in for the Melmedex Artemis platform: the simulation's data objects (settings, materials, conditions,
// locations, results) with the members that the Dalbero proxy reads.
using System;
using System.Collections.Generic;
using Melmedex.Artemis.Contracts.Data.Locations;
using Melmedex.Artemis.Contracts.Data.Settings;
using Melmedex.Artemis.Data.Contracts.Objects.Results.Definitions;
using Melmedex.Artemis.Simulation.Contracts.Data.Core;
using Melmedex.Artemis.Simulation.Contracts.Data.Core.Numeric;
using Melmedex.Artemis.Simulation.Contracts.Data.Core.Numeric.Values;
using Melmedex.Artemis.Simulation.Contracts.Data.Core.Units;
using Melmedex.Artemis.Simulation.Contracts.Data.Enums;
using Melmedex.Artemis.Simulation.Contracts.Data.Objects.AuxiliaryDefinitions;
using Melmedex.Artemis.Simulation.Contracts.Data.Objects.Materials.Properties.Definition;
using Melmedex.Artemis.Simulation.Contracts.Data.Objects.Physics;

namespace Melmedex.Artemis.Simulation.Contracts.Data.Core
{
    /// <summary>Base of every simulation object: its identity.</summary>
    public abstract class ArtemisDto
    {
        public Guid ObjectId { get; set; } = Guid.NewGuid();
    }
}

namespace Melmedex.Artemis.Contracts.Data.Locations
{
    public abstract class Location
    {
    }

    /// <summary>A location given by the reference ids of topology (bodies, faces, edges, vertices).</summary>
    public class TopologyLocation : Location
    {
        public TopologyLocation(params ulong[] referenceIds) => ReferenceIds = referenceIds;

        public IReadOnlyList<ulong> ReferenceIds { get; }
    }
}

namespace Melmedex.Artemis.Simulation.Contracts.Data.Core.Locations
{
    public class LocationSet : Location
    {
        public List<Location> Locations { get; set; } = new();
    }
}

namespace Melmedex.Artemis.Contracts.Data.Settings
{
    public abstract class ArtemisSettingDto : ArtemisDto
    {
    }
}

namespace Melmedex.Artemis.Simulation.Contracts.Data.Enums
{
    public enum SolutionFidelity
    {
        FastestCoarse,
        FastCoarse,
        Coarse = FastCoarse,
        Moderate,
        FineAccurate,
        MostAccurate,
        Custom,
    }

    public enum MaterialState
    {
        Unspecified, UNSPECIFIED = Unspecified,
        Solid, SOLID = Solid,
        Liquid, LIQUID = Liquid,
        Gas, GAS = Gas,
    }

    public enum MidsideNodeSettings
    {
        ProgramControlled,
        IncludeMidsideNodes,
    }
}

namespace Melmedex.Artemis.Simulation.Contracts.Data.Simulation
{
    public abstract class SimulationOptions
    {
    }

    public class ElectromagneticSimulationOptions : SimulationOptions
    {
        public class Static : ElectromagneticSimulationOptions
        {
        }
    }
}

namespace Melmedex.Artemis.Simulation.Contracts.Data.Settings
{
    public class AimGlobalFidelitySettingDto : ArtemisSettingDto
    {
        public SizeFunction SizeFunctionMethod { get; set; }

        public abstract class SizeFunction
        {
            public class ProgramControlled : SizeFunction
            {
            }
        }
    }

    public class GlobalModelingOptions : ArtemisSettingDto
    {
        public MidsideNodeSettings MidsideNodes { get; set; }
    }
}

namespace Melmedex.Artemis.Simulation.Contracts.Data.Settings.Electromagnetic
{
    [Flags]
    public enum PerfectConductiveMaterialType
    {
        None = 0,
        Electric = 1,
        Magnetic = 2,
    }

    public class ElectromagneticSolverSettings : ArtemisSettingDto
    {
        public ValueAndUnit StartFrequency { get; set; }
        public ValueAndUnit EndFrequency { get; set; }
        public BoundingBox Extent { get; set; }
        public int NearFieldFrequencyPoints { get; set; }
        public int FarFieldFrequencyPoints { get; set; }
        public int SParameterFrequencyPoints { get; set; }
        public ValueAndUnit MinimumFeatureSize { get; set; }
        public double MaximumSimulationTime { get; set; }
        public double ElectromagneticConvergenceTarget { get; set; }
        public int NumberOfLogicalCores { get; set; } = 4;
        public string MaxXBoundaryType { get; set; } = "Open";
        public PerfectConductiveMaterialType PerfectConductiveMaterialType { get; set; }

        /// <summary>Conductivity above which a material is a perfect conductor.</summary>
        public ValueAndUnit PerfectConductivityThreshold { get; set; } = new()
        {
            Value = 1e7,
            Unit = new SICompoundUnit
            {
                Units = new[] { new SIUnit { Type = SIUnitType.Siemens }, new SIUnit { Type = SIUnitType.Meter, Power = -1 } },
            },
        };
    }
}

namespace Melmedex.Artemis.Simulation.Contracts.Data.Objects.Physics
{
    public abstract class PhysicsConditionDto : ArtemisDto
    {
        public Location Location { get; set; }
    }

    public class PhysicsRegionDto : ArtemisDto
    {
        public Location Location { get; set; }
    }
}

namespace Melmedex.Artemis.Simulation.Contracts.Data.Objects.AuxiliaryDefinitions
{
    public abstract class AuxiliaryDefinitionDto : ArtemisDto
    {
    }
}

namespace Melmedex.Artemis.Simulation.Contracts.Data.Objects.AuxiliaryDefinitions.Mesh
{
    /// <summary>Asks for a finer grid (at most <see cref="Detail"/> apart) around a location.</summary>
    public class FidelityRefinement : AuxiliaryDefinitionDto
    {
        public Location Location { get; set; }

        public ValueAndUnit Detail { get; set; }
    }
}

namespace Melmedex.Artemis.Simulation.Contracts.Data.Objects.Materials.Properties.Definition
{
    public abstract class MaterialPropertySet
    {
    }

    public class MaterialElectricalPermittivity : MaterialPropertySet
    {
        public Expression ElectricalPermittivity { get; set; }
        public Expression LossTangent { get; set; }
    }

    public class MaterialElectricalPermeability : MaterialPropertySet
    {
        public Expression ElectricalPermeability { get; set; }
        public Expression MagneticLossTangent { get; set; }
    }

    public class MaterialElectricalConductivity : MaterialPropertySet
    {
        public Expression ElectricalConductivity { get; set; }
    }

    public class MaterialDensity : MaterialPropertySet
    {
        public Expression Density { get; set; }
    }

    public class MaterialIsotropicResistivity : MaterialPropertySet
    {
        public Expression IsotropicResistivity { get; set; }
    }
}

namespace Melmedex.Artemis.Simulation.Contracts.Data.Objects.Materials
{
    public class MaterialDefinition : AuxiliaryDefinitionDto
    {
        public List<MaterialPropertySet> SolidProperties { get; set; } = new();
        public List<MaterialPropertySet> LiquidProperties { get; set; } = new();
        public List<MaterialPropertySet> GasProperties { get; set; } = new();
    }

    public class MaterialAssignment : PhysicsConditionDto
    {
        public Guid MaterialId { get; set; }
        public MaterialState State { get; set; } = MaterialState.Solid;
        public Guid ReferenceFrame { get; set; }
    }
}

namespace Melmedex.Artemis.Simulation.Contracts.Data.Objects.Physics.Electromagnetic.BoundaryConditions
{
    /// <summary>A port: a circuit port's <see cref="PhysicsConditionDto.Location"/> is two edges of a sheet and its
    /// <see cref="Location2"/> the sheet's face.</summary>
    public class Port : PhysicsConditionDto
    {
        public enum PortType
        {
            Circuit,
            Mode,
        }

        public Location Location2 { get; set; }
        public PortType PortBehavior { get; set; }
        public bool Passive { get; set; }
        public ValueAndUnit RealImpedance { get; set; }
        public ValueAndUnit ImaginaryImpedance { get; set; }
        public ValueAndUnit Magnitude { get; set; }
        public ValueAndUnit Phase { get; set; }
    }
}

namespace Melmedex.Artemis.Simulation.Contracts.Data.Objects.Physics.Electromagnetic.BoundaryConditions.Specialized
{
    /// <summary>Holds the platform's specialized port kinds; the Dalbero proxy uses none of them.</summary>
    internal static class SpecializedPorts
    {
    }
}

namespace Melmedex.Artemis.Data.Contracts.Objects.Results.Definitions
{
    public abstract class ResultDefinitionDto : ArtemisDto
    {
    }
}

namespace Melmedex.Artemis.Simulation.Contracts.Data.Objects.Results
{
    public class GridResult : ResultDefinitionDto
    {
    }
}

namespace Melmedex.Artemis.Simulation.Contracts.Data.Objects.Results.Electromagnetics
{
    public enum NormalAxis { X, Y, Z }

    public enum AttributeQuantity { AxialRatio, Directivity, Gain, ReflectionCoefficient, RealizedGain, PointWattFlux }

    public enum AttributePolarization { None, Theta, Phi, Total }

    public enum AttributeModifier { None, Linear, Db }

    public enum NearfieldAttributeQuantity { E, H }

    public class SParamResult : ResultDefinitionDto
    {
        public Guid ActivePortId { get; set; }
        public Guid PassivePortId { get; set; }
    }

    public class Farfield2dPlot : ResultDefinitionDto
    {
        public NormalAxis Normal { get; set; }
        public AttributeQuantity Quantity { get; set; }
        public AttributePolarization Polarization { get; set; }
        public AttributeModifier Modifier { get; set; }
    }

    public class FarfieldAnalysisResult : ResultDefinitionDto
    {
    }

    public class NearfieldAnalysisResult : ResultDefinitionDto
    {
    }

    /// <summary>Excites a port with another magnitude and phase when results are evaluated.</summary>
    public class PortReconfiguration : ResultDefinitionDto
    {
        public Guid Port { get; set; }
        public ValueAndUnit Magnitude { get; set; }
        public ValueAndUnit Phase { get; set; }
    }
}

namespace Melmedex.Artemis.Simulation.Contracts.Data.Queries.Data.Results
{
    public abstract class ResultsSummaryData
    {
    }

    public class ChartResultsDataSeries
    {
        public string Variable { get; set; }
        public IEnumerable<DataPoint> DataPoints { get; set; }
        public Unit XUnit { get; set; }
        public Unit YUnit { get; set; }

        public class DataPoint
        {
            public double XValue { get; set; }
            public double YValue { get; set; }
        }
    }

    public class ChartResultsSummaryData : ResultsSummaryData
    {
        public List<ChartResultsDataSeries> DataSeries { get; set; }
    }

    public class ChartSetResultsSummaryData : ResultsSummaryData
    {
        public List<ChartSetFrame> DataSeries { get; set; }

        public class ChartSetFrame
        {
            public ValueAndUnit Key { get; set; }
            public ChartResultsDataSeries Data { get; set; }
        }
    }
}
