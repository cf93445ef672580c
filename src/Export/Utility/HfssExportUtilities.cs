/*
 * Formats a frequency as a value followed by unit text, with the number in invariant culture.
 */
using Melmedex.Artemis.Simulation.Contracts.Data.Core.Numeric.Values;

namespace Melmedex.Artemis.Proxy.Dalbero.Export.Utility
{
    public class HfssExportUtilities
    {
        public static string ConvertFrequencyUnit(ValueAndUnit frequency)
        {
            string freqUnit = string.Empty;
            HfssUnitStringManager.GetHfssUnitString(frequency.Unit, ref freqUnit);
            var freqValue = frequency.Value;
            // Only a plain Hz result above 100000 is rescaled; e.g. 2.4e9 Hz gives 2.4GHz while
            // 50000 Hz stays 50000Hz. Prefixed units such as MHz pass through unchanged.
            if (freqUnit == "Hz" && freqValue > (100 * 1000))
            {
                freqUnit = "GHz";
                freqValue /= 1e9;
            }
            return HfssBlock.GlobalizationUtil.ToStringIC(freqValue) + freqUnit;
        }
    }
}
