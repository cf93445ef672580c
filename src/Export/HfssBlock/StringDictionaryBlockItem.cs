using System.Collections.Generic;
using System.Text;

namespace Melmedex.Artemis.Proxy.Dalbero.Export.HfssBlock
{
    /// <summary>
    /// Represents a string dictionary serialized to HFSS syntax.
    /// </summary>
    public class StringDictionaryBlockItem : BlockItem
    {
        private readonly string _dictName;
        private readonly Dictionary<string, string> _dict;

        /// <summary>
        /// Creates a block item that contains a dictionary of key / value pairs where
        /// the key is a string and the value is a string
        /// </summary>
        public StringDictionaryBlockItem(string dictionaryName,
            Dictionary<string, string> dict)
        {
            _dictName = dictionaryName;
            _dict = dict;
        }

        public override void AppendBlockItemString(StringBuilder builder, int indentLevel)
        {
            var indent = Block.GetIndentString(indentLevel);
            // The dictionary must not be null. Pairs are written in enumeration order, unquoted
            // and unescaped, as Name(a=1, b=2). An empty dictionary yields Name().
            var keyPairs = new string[_dict.Count];
            var i = 0;
            foreach (var kvp in _dict)
            {
                keyPairs[i++] = kvp.Key + "=" + kvp.Value;
            }

            builder.Append(indent)
                .Append(_dictName)
                .Append('(')
                .Append(string.Join(", ", keyPairs))
                .AppendLine(")");
        }
    }
}
