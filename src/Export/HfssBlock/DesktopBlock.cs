/*
 * Concrete block whose InjectFieldsInto does nothing, used as a plain container for items.
 */
namespace Melmedex.Artemis.Proxy.Dalbero.Export.HfssBlock
{
    public class DesktopBlock: Block
    {
        public DesktopBlock(string name) : base(name)
        {}

        public override void InjectFieldsInto(Block block)
        {
        }
    }
}
