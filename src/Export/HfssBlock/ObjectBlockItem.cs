/*
 * Writes one named value as a single line at the given indent, passing an empty string in place of
 * a null value.
 */
using System.Text;

namespace Melmedex.Artemis.Proxy.Dalbero.Export.HfssBlock
{
    public class ObjectBlockItem : BlockItem
    {
        private readonly string _name;
        private readonly object _val;

        public ObjectBlockItem(string name, object val)
        {
            _name = name;
            _val = val;
        }

        public override void AppendBlockItemString(StringBuilder builder, int indentLevel)
        {
            var indent = Block.GetIndentString(indentLevel);
            DoAppendPrimitiveValue(builder, indent, _name, _val ?? "");
        }
    }
}
