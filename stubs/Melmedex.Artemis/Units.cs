// Stand-in for the Melmedex Artemis platform: units, values, tables and unit conversion.
using System;
using System.Collections.Generic;
using System.Linq;
using Melmedex.Artemis.Simulation.Contracts.Data.Core.Numeric.Values;
using Melmedex.Artemis.Simulation.Contracts.Data.Core.Units;
using Melmedex.Artemis.Simulation.Contracts.Data.Enums;

namespace Melmedex.Artemis.Simulation.Contracts.Data.Enums
{
    /// <summary>SI unit types; several spellings name one unit and so are one value.</summary>
    public enum SIUnitType
    {
        Dimensionless, Scalar = Dimensionless,
        Length, Meter = Length, m = Length, M = Length,
        Frequency, Hertz = Frequency, Hz = Frequency, Electromagnetics_Frequency = Frequency,
        Resistance, Ohm = Resistance,
        Voltage, V = Voltage,
        Angle, Rad = Angle, Physical_Angle = Angle,
        Degree, Degrees = Degree,
        Siemens, S = Siemens,
        Farad,
        A,
        T,
        Temperature,
        ElectricalResistivity,
        ElectricalConductivity,
    }

    /// <summary>SI prefixes; each value is its power of ten.</summary>
    public enum SIUnitPrefix
    {
        n = -9,
        m = -3,
        c = -2,
        None = 0,
        k = 3,
        M = 6,
        G = 9,
    }

    public enum QuantityName
    {
        SIUnitComponent,
        Length,
    }
}

namespace Melmedex.Artemis.Simulation.Contracts.Data.Core.Units
{
    public abstract class Unit
    {
    }

    public class SIUnit : Unit
    {
        public SIUnitType Type { get; set; }

        public SIUnitPrefix Prefix { get; set; } = SIUnitPrefix.None;

        public double Power { get; set; } = 1;
    }

    public class SICompoundUnit : Unit
    {
        public IReadOnlyList<SIUnit> Units { get; set; } = Array.Empty<SIUnit>();
    }
}

namespace Melmedex.Artemis.Simulation.Contracts.Data.Core.Numeric
{
    public abstract class Expression
    {
    }

    /// <summary>An extent given by its corners, in one unit.</summary>
    public class BoundingBox
    {
        public double MinX { get; set; }
        public double MinY { get; set; }
        public double MinZ { get; set; }
        public double MaxX { get; set; }
        public double MaxY { get; set; }
        public double MaxZ { get; set; }
        public Unit Unit { get; set; }
    }
}

namespace Melmedex.Artemis.Simulation.Contracts.Data.Core.Numeric.Values
{
    public class ValueAndUnit : Numeric.Expression
    {
        public double Value { get; set; }

        public Unit Unit { get; set; }
    }
}

namespace Melmedex.Artemis.Simulation.Contracts.Data.Core.Numeric.Tables
{
    /// <summary>A table of values keyed by an independent variable.</summary>
    public class DictionaryTable : Numeric.Expression
    {
        public Dictionary<double, double> Entries { get; set; } = new();

        public Unit KeyUnit { get; set; }

        public Unit ValueUnit { get; set; }
    }
}

namespace Melmedex.Artemis.Simulation.Contracts.Data.Util
{
    public static class UnitConversionUtil
    {
        /// <summary>Converts a value to another unit of the same quantity (prefixes, powers, compound units, degrees).</summary>
        public static ValueAndUnit ConvertToUnit(this ValueAndUnit value, Unit unit, QuantityName quantity = QuantityName.SIUnitComponent)
            => new() { Value = value.Value * ToSIFactor(value.Unit) / ToSIFactor(unit), Unit = unit };

        private static double ToSIFactor(Unit unit) => unit switch
        {
            SIUnit si => Math.Pow(Math.Pow(10, (int)si.Prefix) * (si.Type == SIUnitType.Degree ? Math.PI / 180 : 1), si.Power),
            SICompoundUnit compound => compound.Units.Aggregate(1.0, (factor, u) => factor * ToSIFactor(u)),
            _ => throw new ArgumentException($"Cannot convert unit '{unit}'.", nameof(unit)),
        };
    }
}
