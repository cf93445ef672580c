/*
 * Wraps a block so it can be stored as an item of another block.
 */
using System.Text;

namespace Melmedex.Artemis.Proxy.Dalbero.Export.HfssBlock
{
    public class EmbeddedBlockItem : BlockItem
    {
        public EmbeddedBlockItem(Block block)
        {
            _block = block;
        }

        public override void AppendBlockItemString(StringBuilder builder, int indentLevel)
        {
            // Passes the level on unchanged; the parent already raised it, so the sub-block's
            // header aligns with its sibling items.
            _block.ToBlockString(builder, indentLevel);
        }

        private readonly Block _block;
    }
}
