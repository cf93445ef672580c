using System;
using System.Globalization;

namespace Melmedex.Artemis.Proxy.Dalbero.Export.HfssBlock
{
    /// <summary>
    /// All conversions use the invariant culture, so 1.5 is always written and read as "1.5" and
    /// never as "1,5", whatever the machine's locale.
    /// </summary>
    public static class GlobalizationUtil
    {
        static CultureInfo _cultureInfo = CultureInfo.InvariantCulture;
        public static double ToDoubleIC(object obj)
        {
            string objStr = ConvertObjectToStringIC(obj);
            // "NaN" is matched in any letter case before parsing. A null obj gives a null string,
            // and this call then throws NullReferenceException.
            var upperCaseObjStr = objStr.ToUpper();
            if ((upperCaseObjStr == "NAN"))
                return Double.NaN;
            return Double.Parse(objStr, _cultureInfo);
        }

        public static float ToFloatIC(object obj)
        {
            string objStr = ConvertObjectToStringIC(obj);
            var upperCaseObjStr = objStr.ToUpper();
            if ((upperCaseObjStr == "NAN"))
                return Single.NaN;
            return Single.Parse(objStr, _cultureInfo);
        }

        public static decimal ToDecimalIC(object obj)
        {
            // Decimal has no NaN. Non-numeric text makes Parse throw FormatException, and null
            // makes it throw ArgumentNullException.
            return Decimal.Parse(ConvertObjectToStringIC(obj), _cultureInfo);
        }

        public delegate Boolean TryParseDecPointFunctionIC<T>(String s, NumberStyles style, IFormatProvider provider, out T result);

        /// <summary>
        /// Checks if the string form of a value can be parsed as type T.
        /// </summary>
        /// <param name="val">Object to validate.</param>
        /// <param name="tryParseFunc">A method to check whether a string can be converted to type T.</param>
        /// <returns>
        /// If the conversion is success, the string value will be returned.
        /// If failure, null will be returned.
        /// </returns>
        public static string ValidateIC<T>(object val, TryParseDecPointFunctionIC<T> tryParseFunc)
        {
            // Only whether the parse succeeds matters. The parsed value is discarded and the
            // original string is returned unchanged. With a double-style TryParse these flags
            // accept input such as " -1,234.5E-3 ".
            string valString = ConvertObjectToStringIC(val);
            T outputIgnored;
            if (tryParseFunc(valString,
                NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign
                | NumberStyles.AllowTrailingSign | NumberStyles.AllowDecimalPoint
                | NumberStyles.AllowThousands | NumberStyles.AllowExponent, _cultureInfo, out outputIgnored))
            {
                return valString;
            }
            return null;
        }

        public static string ConvertObjectToStringIC(object obj)
        {
            if (obj == null)
                return null;
            // Order matters here. Strings are returned as they are, and float, double and decimal
            // get invariant formatting before the general IConvertible path. Any other type falls
            // back to its own ToString.
            if ((obj as string) != null)
                return (string)obj;
            if (obj is float)
                return ((float)obj).ToString(_cultureInfo);
            if (obj is double)
                return ((double)obj).ToString(_cultureInfo);
            if (obj is decimal)
                return ((decimal)obj).ToString(_cultureInfo);
            if (obj is IConvertible)
                return (string)Convert.ChangeType(obj, typeof(string), _cultureInfo);
            return obj.ToString();
        }

        /// <summary>
        /// Converts double value to string -- for saving internally to disk in culture independant fashion.
        /// </summary>
        public static string ToStringIC(double doubleVal)
        {
            return doubleVal.ToString(_cultureInfo);
        }

        /// <summary>
        /// Converts float value to string -- for saving internally to disk in culture independant fashion.
        /// </summary>
        public static string ToStringIC(float floatVal)
        {
            return floatVal.ToString(_cultureInfo);
        }

        /// <summary>
        /// Converts decimal value to string -- for saving internally to disk in culture independant fashion.
        /// </summary>
        public static string ToStringIC(decimal decimalVal)
        {
            return decimalVal.ToString(_cultureInfo);
        }
    }
}
