/*
 * Writes a named list of primitives on one line in the form name(a,b,c) at the given indent.
 */
using System.Collections.Generic;
using System.Text;

namespace Melmedex.Artemis.Proxy.Dalbero.Export.HfssBlock
{
    /// <summary>
    /// A list of primitives where each must have a constructor that takes a string
    /// (i.e. double, int, string).
    /// </summary>
    public class ObjectListBlockItem : BlockItem
    {
        private readonly string _listName;
        /// <summary>
        /// Kept as an enumerable and enumerated each time AppendBlockItemString runs, so the output
        /// reflects the source at that moment.
        /// </summary>
        private readonly IEnumerable<object> _primitiveList;

        public ObjectListBlockItem(string listName, IEnumerable<object> primitiveList)
        {
            _listName = listName;
            _primitiveList = primitiveList;
        }

        public override void AppendBlockItemString(StringBuilder builder, int indentLevel)
        {
            var indent = Block.GetIndentString(indentLevel);
            builder.Append(indent).Append(_listName).Append('(');
            var firstElement = true;
            foreach (var prim in _primitiveList)
            {
                // Puts a comma between elements with no spaces; an empty list gives name().
                if (firstElement)
                {
                    firstElement = false;
                }
                else
                {
                    builder.Append(',');
                }

                var primString = GetPrimitiveString(prim);
                builder.Append(primString);
            }

            builder.AppendLine(")");
        }
    }
}
