/*
 * Converts electromagnetic solver settings into the solver's bandwidth and extent messages,
 * scaling values to unprefixed base units. ToNoPrefix scales the bandwidth frequencies by their SI
 * prefix. The extent bounds are converted to meters and reshaped from min/max corners into a
 * center and a span.
 */
using System;
using Melmedex.Api.Fdtd.V0;
using Melmedex.Artemis.Simulation.Contracts.Data.Core.Numeric.Values;
using Melmedex.Artemis.Simulation.Contracts.Data.Enums;
using Melmedex.Artemis.Simulation.Contracts.Data.Settings.Electromagnetic;
using Melmedex.Artemis.Simulation.Contracts.Data.Util;

namespace Melmedex.Artemis.Proxy.Dalbero.Mapping
{
    internal class SolverSettingsMapper
    {
        public static FdtdSolver.Types.Bandwidth MapBandwidth(ElectromagneticSolverSettings setting)
        {
            var start = setting.StartFrequency;
            var end = setting.EndFrequency;

            // A unit that is not an SIUnit makes ToNoPrefix throw, so both frequencies must carry
            // SI units.
            var startNoPrefix = start.Value.ToNoPrefix(start.Unit);
            var endNoPrefix = end.Value.ToNoPrefix(end.Unit);

            var bandwidth = new FdtdSolver.Types.Bandwidth
            {
                StartFrequency = startNoPrefix,
                EndFrequency = endNoPrefix
            };

            return bandwidth;
        }

        public static CartesianExtent MapExtent(ElectromagneticSolverSettings setting)
        {
            // Every bound is converted to meters from the extent's one shared unit.
            var si = new Simulation.Contracts.Data.Core.Units.SIUnit { Type = SIUnitType.Meter };

            var unit = setting.Extent.Unit;
            var minx = UnitConversionUtil.ConvertToUnit(new ValueAndUnit { Value = setting.Extent.MinX, Unit = unit }, si, QuantityName.SIUnitComponent).Value;
            var miny = UnitConversionUtil.ConvertToUnit(new ValueAndUnit { Value = setting.Extent.MinY, Unit = unit }, si, QuantityName.SIUnitComponent).Value;
            var minz = UnitConversionUtil.ConvertToUnit(new ValueAndUnit { Value = setting.Extent.MinZ, Unit = unit }, si, QuantityName.SIUnitComponent).Value;
            var maxx = UnitConversionUtil.ConvertToUnit(new ValueAndUnit { Value = setting.Extent.MaxX, Unit = unit }, si, QuantityName.SIUnitComponent).Value;
            var maxy = UnitConversionUtil.ConvertToUnit(new ValueAndUnit { Value = setting.Extent.MaxY, Unit = unit }, si, QuantityName.SIUnitComponent).Value;
            var maxz = UnitConversionUtil.ConvertToUnit(new ValueAndUnit { Value = setting.Extent.MaxZ, Unit = unit }, si, QuantityName.SIUnitComponent).Value;

            // Min/max bounds become center and size, e.g. MinX 0 and MaxX 10 meters give X 5 and
            // XSpan 10. A min above its max gives a negative span.
            return new CartesianExtent
            {
                X = (minx + maxx) / 2,
                Y = (miny + maxy) / 2,
                Z = (minz + maxz) / 2,
                XSpan = maxx - minx,
                YSpan = maxy - miny,
                ZSpan = maxz - minz
            };
        }
    }

    internal static class UnitExtensions
    {
        /// <summary>
        /// Multiplies by ten to the power of the prefix's integer value, e.g. 2.4 with a prefix
        /// whose value is 9 gives 2.4e9. A unit that is not an SIUnit throws
        /// InvalidOperationException.
        /// </summary>
        public static double ToNoPrefix(this double d, Simulation.Contracts.Data.Core.Units.Unit unit)
        {
            double prefix = unit is Simulation.Contracts.Data.Core.Units.SIUnit si
                                ? Math.Pow(10, (int)si.Prefix)
                                : throw new InvalidOperationException();

            return d * prefix;
        }
    }
}
