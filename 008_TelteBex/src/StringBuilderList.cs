/*
 * Keeps a reusable pool of StringBuilders, starting with 128 of capacity 255. GetOrCreateAt grows
 * it by index, and EmptyStrings clears every builder's text without removing any builder.
 */
using System.Text;
using System.Collections.Generic;

namespace TelteBex
{
    public class StringBuilderList : List<StringBuilder>
    {
        private int INITIAL_LIST_SIZE = 128;
        private int STRING_BUILD_SIZE = 255;

        public StringBuilderList()
        {
            for (int i = 0; i < INITIAL_LIST_SIZE; i++)
            {
                this.Add(new StringBuilder(STRING_BUILD_SIZE));
            }
        }

        /// <summary>
        /// Adds builders until the index fits. For example, index 130 on a 128-item list adds
        /// three. A negative index adds nothing and fails at the indexer.
        /// </summary>
        public StringBuilder GetOrCreateAt(int index)
        {
            while (index >= this.Count)
            {
                this.Add(new StringBuilder(STRING_BUILD_SIZE));
            }

            return this[index];
        }

        public void EmptyStrings()
        {
            ForEach(sb => { sb.Clear(); });
        }
    }
}
