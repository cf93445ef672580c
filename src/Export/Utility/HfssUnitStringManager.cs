/*
 * Translates unit objects into unit text by appending to a caller-supplied string, recursing
 * through compound units.
 */
using Melmedex.Artemis.Simulation.Contracts.Data.Core.Units;
using Melmedex.Artemis.Simulation.Contracts.Data.Enums;
using SIUnitType = Melmedex.Artemis.Simulation.Contracts.Data.Enums.SIUnitType;
using SIUnitPrefix = Melmedex.Artemis.Simulation.Contracts.Data.Enums.SIUnitPrefix;
using System.Collections.Generic;

namespace Melmedex.Artemis.Proxy.Dalbero.Export.Utility
{
    public class HfssUnitStringManager
    {
        public static string GetHfssUnitString(Unit artemisUnit, ref string hfssUnitStr)
        {
            // Appends prefix text, then type text, then a power suffix unless the power is 0 or 1;
            // e.g. prefix k with Hz gives kHz, and m with M at power 2 gives mm^2. A prefix or
            // type missing from the maps makes the dictionary lookup throw KeyNotFoundException.
            if (artemisUnit is SIUnit siUnit)
            {
                hfssUnitStr += PrefixMap[siUnit.Prefix];
                hfssUnitStr += UnitMap[siUnit.Type];
                if (siUnit.Power != 0.0f && siUnit.Power != 1.0f)
                    hfssUnitStr += "^" + siUnit.Power;
            }
            if (artemisUnit is SICompoundUnit sICompoundUnit)
            {
                foreach (var unit in sICompoundUnit.Units)
                {
                    // Each part gets a leading space, so a compound of V and m at power -1
                    // appended to an empty string gives " V m^-1".
                    hfssUnitStr += " ";
                    GetHfssUnitString(unit, ref hfssUnitStr);
                }
            }
            // Returns the same text that is left in the ref argument.
            return hfssUnitStr;
        }

        /// <summary>
        /// Type and prefix lookups used by GetHfssUnitString.
        /// </summary>
        static Dictionary<SIUnitType, string> UnitMap = new Dictionary<SIUnitType, string>
        {
            { SIUnitType.Hz, "Hz" },
            { SIUnitType.A, "A" },
            { SIUnitType.Ohm, "ohm" },
            { SIUnitType.V, "V" },
            { SIUnitType.M, "m" },
            { SIUnitType.T, "T" },
            { SIUnitType.Degrees, "deg" },
            { SIUnitType.Rad, "rad" },
        };

        static Dictionary<SIUnitPrefix, string> PrefixMap = new Dictionary<SIUnitPrefix, string>
        {
            { SIUnitPrefix.n, "n" },
            { SIUnitPrefix.m, "m" },
            { SIUnitPrefix.c, "c" },
            { SIUnitPrefix.None, "" },
            { SIUnitPrefix.k, "k" },
            { SIUnitPrefix.M, "M" },
            { SIUnitPrefix.G, "G" },
        };
    }
}
