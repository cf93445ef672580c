/*
 * Builds a tree of named sections and renders it as nested $begin '…' / $end '…' text. Items are
 * stored in insertion order as BlockItem objects (scalars, dictionaries, lists or nested blocks).
 * ToBlockString walks them, and each item renders itself one tab deeper than its parent.
 * Subclasses fill a target block through InjectFieldsInto.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Melmedex.Artemis.Proxy.Dalbero.Export.HfssBlock
{
    public abstract class Block
    {
        /// <summary>
        /// Rendered in insertion order; nothing is ever removed.
        /// </summary>
        private readonly List<BlockItem> _blockItemList = new List<BlockItem>();

        protected Block(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public void Add(string name, object value)
        {
            // Blocks must go through Add(Block) so they render as nested sections rather than as a
            // name=value line.
            if (value is Block)
                throw new InvalidOperationException("Adding a subblock like an object.");

            _blockItemList.Add(new ObjectBlockItem(name, value));
        }

        public void Add(Block subBlock)
        {
            _blockItemList.Add(new EmbeddedBlockItem(subBlock));
        }

        public void AddDictionary<B>(string dictName, Dictionary<string, B> dict)
        {
            var tempDict = new Dictionary<string, string>();
            // Values become invariant-culture strings here, so later changes to the source
            // dictionary do not reach the output.
            foreach(var item in dict)
                tempDict.Add(item.Key, GlobalizationUtil.ConvertObjectToStringIC(item.Value));
            _blockItemList.Add(new StringDictionaryBlockItem(dictName, tempDict));
        }

        public void AddList<T>(string nameOfList, List<T> blocks) where T : Block
        {
            var blockList = new List<Block>();
            foreach (T block in blocks)
            {
                // Null entries are dropped. The copy is taken at call time, so blocks added to the
                // source list afterwards are not rendered.
                if (block != null)
                    blockList.Add(block);
            }
            _blockItemList.Add(new BlockListBlockItem(nameOfList, blockList));
        }

        public void AddObjectList(string nameOfList, IEnumerable<Object> objList)
        {
            _blockItemList.Add(new ObjectListBlockItem(nameOfList, objList));
        }

        public void AddStringList(string nameOfList, IEnumerable<String> stringList)
        {
            _blockItemList.Add(new ObjectListBlockItem(nameOfList, stringList));
        }

        public override string ToString()
        {
            var builder = new StringBuilder();
            ToBlockString(builder, 0);
            return builder.ToString();
        }

        public static string GetIndentString(int indentLevel)
        {
            // One tab per level; e.g. level 3 gives three tabs.
            return new string('\t', indentLevel);
        }

        public void ToBlockString(StringBuilder builder, int indentLevel)
        {
            var indent = GetIndentString(indentLevel);
            builder.AppendLine(indent + "$begin '" + Name + "'");
            // Items sit one level deeper than the header; e.g. a block at level 0 writes its
            // header flush left and each item under a single tab.
            foreach (var blockItem in _blockItemList)
                blockItem.AppendBlockItemString(builder, indentLevel + 1);
            builder.AppendLine(indent + "$end '" + Name + "'");
        }

         public abstract void InjectFieldsInto(Block block);
    }
}
