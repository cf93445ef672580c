/*
 * Base for the renderable pieces of a block, with a shared formatter that turns scalar values into
 * name=value text lines; subclasses implement AppendBlockItemString for their own layout.
 */
using System;
using System.Text;

namespace Melmedex.Artemis.Proxy.Dalbero.Export.HfssBlock
{
    public abstract class BlockItem
    {
        protected static void DoAppendPrimitiveValue(StringBuilder builder, string indentString, string name,
            object value)
        {
            string primitiveValue = GetPrimitiveString(value);
            builder.AppendLine(indentString + name + "=" + primitiveValue);
        }

        public override string ToString()
        {
            var builder = new StringBuilder();
            AppendBlockItemString(builder, 0);
            return builder.ToString();
        }

        protected static string GetPrimitiveString(object primitive)
        {
            // The value must not be null, since GetType is called on it.
            Type type = primitive.GetType();

            // add new types here
            if (type == typeof(bool))
                return (bool) primitive == true ? "true" : "false";

            // Listed numeric types are written unquoted in invariant culture, e.g. 1.5 stays 1.5
            // under any locale. Types not listed here, such as byte, take the quoted path below.
            if (type == typeof(int) ||
                type == typeof(short) ||
                type == typeof(uint) ||
                type == typeof(long) ||
                type == typeof(double) ||
                type == typeof(float) ||
                type == typeof(decimal) ||
                type == typeof(ulong))
                return GlobalizationUtil.ConvertObjectToStringIC(primitive);

            var str = GlobalizationUtil.ConvertObjectToStringIC(primitive);
            // Text wrapped in the cdata markers is emitted raw, without quotes or escaping.
            if (str.StartsWith("$begin_cdata$") && str.EndsWith("$end_cdata$"))
                return str;
            // Backslashes are escaped before quotes, otherwise the backslash added for each quote
            // would be doubled; e.g. a\b's becomes 'a\\b\'s'.
            return "'" + str.Replace(@"\", @"\\").Replace("'", @"\'") + "'";
        }

        public abstract void AppendBlockItemString(StringBuilder builder, int indentLevel);
    }
}
