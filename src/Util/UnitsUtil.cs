/*
 * Provides ready-made unit descriptions for material properties. A compound unit is a list of SI
 * units with exponents, so S/m is Siemens at the default power plus Meter at power -1.
 */
using Melmedex.Artemis.Simulation.Contracts.Data.Core.Units;
using Melmedex.Artemis.Simulation.Contracts.Data.Enums;

namespace Melmedex.Artemis.Proxy.Dalbero.Util
{
    internal class UnitsUtil
    {
        /// <summary>
        /// Each getter builds a new instance on every access, so a caller can modify the result
        /// without affecting other callers.
        /// </summary>
        public static Unit SiemensPerMeter => new SICompoundUnit
        {
            Units = new[]
                {
                    new SIUnit
                    {
                        Type = SIUnitType.Siemens
                    },
                    new SIUnit
                    {
                        Type = SIUnitType.Meter,
                        Power = -1
                    }
                }
        };

        /// <summary>
        /// Same shape as SiemensPerMeter with Farad in place of Siemens, giving F/m.
        /// </summary>
        public static Unit FaradsPerMeter => new SICompoundUnit
        {
            Units = new[]
                {
                    new SIUnit
                    {
                        Type = SIUnitType.Farad
                    },
                    new SIUnit
                    {
                        Type = SIUnitType.Meter,
                        Power = -1
                    }
                }
        };

        public static Unit Hertz => new SIUnit
        {
            Type = SIUnitType.Hertz
        };

        public static Unit Dimensionless => new SIUnit
        {
            Type = SIUnitType.Dimensionless
        };
    }
}
