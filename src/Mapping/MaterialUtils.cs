/*
 * Converts material property expressions into plain numbers in requested units. MakeInterpolated
 * samples a constant or tabulated expression at given independent values.
 * ConductivityExceedsPecThreshold compares a material's electrical conductivity with the solver's
 * perfect conductor threshold, with both values in siemens per meter. Every unit conversion goes
 * through ConvertUnitToExpectedUnit or UnitConversionUtil.
 */
using System;
using System.Linq;

using Melmedex.Artemis.Simulation.Contracts.Data.Core.Numeric;
using Melmedex.Artemis.Simulation.Contracts.Data.Core.Numeric.Tables;
using Melmedex.Artemis.Simulation.Contracts.Data.Core.Numeric.Values;
using Melmedex.Artemis.Simulation.Contracts.Data.Core.Units;
using Melmedex.Artemis.Simulation.Contracts.Data.Enums;
using Melmedex.Artemis.Simulation.Contracts.Data.Objects.Materials;
using Melmedex.Artemis.Simulation.Contracts.Data.Objects.Materials.Properties.Definition;
using Melmedex.Artemis.Simulation.Contracts.Data.Settings.Electromagnetic;
using Melmedex.Artemis.Simulation.Contracts.Data.Util;

using MathNet.Numerics.Interpolation;

namespace Melmedex.Artemis.Proxy.Dalbero.Mapping
{
    public static class MaterialUtils
    {
        public static double[] MakeInterpolated(this Expression expression, double[] independent, Unit requestedIndependentUnit, Unit requestedValueUnit)
        {
            // The result has one entry per independent value, so an empty array gives an empty
            // result.
            var result = new double[independent.Length];

            switch (expression)
            {
                case ValueAndUnit vau:
                    // A constant is repeated for every requested point, and only its value unit is
                    // converted.
                    Array.Fill(result, ConvertUnitToExpectedUnit(vau.Value, vau.Unit, requestedValueUnit));
                    break;
                case DictionaryTable dt:
                    // Entries are sorted by key because InterpolateSorted expects ascending x
                    // values; keys and values are converted before the spline is built, so a table
                    // {1 GHz: 2, 3 GHz: 4} sampled at 2 GHz gives 3.
                    var orderedEntries = dt.Entries.OrderBy(e => e.Key).ToArray();
                    var xs = orderedEntries.Select(e => ConvertUnitToExpectedUnit(e.Key, dt.KeyUnit, requestedIndependentUnit)).ToArray();
                    var ys = orderedEntries.Select(e => ConvertUnitToExpectedUnit(e.Value, dt.ValueUnit, requestedValueUnit)).ToArray();
                    var interp = LinearSpline.InterpolateSorted(xs, ys);
                    for (var i = 0; i < independent.Length; ++i)
                    {
                        result[i] = interp.Interpolate(independent[i]);
                    }
                    break;
                default:
                    throw new ArgumentException("Unexpected expression type, " + expression.GetType().Name + ".");
            }

            return result;
        }

        public static bool ConductivityExceedsPecThreshold(
            MaterialDefinition materialDef, ElectromagneticSolverSettings settings)
        {
            // First throws when the material has no conductivity property, and only a constant
            // ValueAndUnit conductivity is supported.
            var materialConductivity = materialDef.SolidProperties.OfType<MaterialElectricalConductivity>().First();
            var mcv = materialConductivity.ElectricalConductivity;
            var materialConductivityInSiemensPerMeter = mcv switch
            {
                ValueAndUnit vau => UnitConversionUtil.ConvertToUnit(vau, SiemensPerMeter).Value,
                _ => throw new NotSupportedException(),
            };

            var thresholdInSiemensPerMeter =
                UnitConversionUtil.ConvertToUnit(settings.PerfectConductivityThreshold, SiemensPerMeter).Value;

            // The comparison is strict, so a conductivity equal to the threshold does not count as
            // exceeding it.
            return materialConductivityInSiemensPerMeter > thresholdInSiemensPerMeter;
        }

        /// <summary>
        /// Built fresh on each access as S·m^-1, the unit that both sides of the threshold
        /// comparison are converted to.
        /// </summary>
        private static Unit SiemensPerMeter =>
            new SICompoundUnit
            {
                Units = new []
                {
                    new SIUnit()
                    {
                        Type = SIUnitType.S
                    },
                    new SIUnit()
                    {
                        Type = SIUnitType.m,
                        Power = -1.0
                    },
                },
            };

        private static ValueAndUnit ValueAndUnit(double value, Unit unit) => new() { Value = value, Unit = unit };
        internal static double ConvertUnitToExpectedUnit(double value, Unit inputUnit, Unit outputUnit)
            => UnitConversionUtil.ConvertToUnit(ValueAndUnit(value, inputUnit), outputUnit).Value;
    }
}
