/*
 * Renders a named group of blocks as one section that contains each block's own section.
 */
using System.Collections.Generic;
using System.Text;

namespace Melmedex.Artemis.Proxy.Dalbero.Export.HfssBlock
{
    public class BlockListBlockItem : BlockItem
    {
        public BlockListBlockItem(string listName, IEnumerable<Block> blocks)
        {
            _listName = listName;
            _blockList = blocks;
        }


        public override void AppendBlockItemString(StringBuilder builder, int indentLevel)
        {
            var indent = Block.GetIndentString(indentLevel);
            builder.AppendLine(indent + "$begin '" + _listName + "'");
            // The list is enumerated at render time. Each block sits one level under the group
            // header, so its items end up two levels deeper.
            foreach (var block in _blockList)
                block.ToBlockString(builder, indentLevel + 1);
            builder.AppendLine(indent + "$end '" + _listName + "'");
        }

        private readonly string _listName;
        private readonly IEnumerable<Block> _blockList;
    }
}
