/*
 * Describes the result of a lookup in a page. It holds either a found entry with its expanded key,
 * offset and length, or just the offset where no entry exists, plus an end-of-page flag.
 */
namespace SnapDb.Model
{
    internal struct NodeEntryLocation<T> where T : INodeEntry
    {
        public bool Exists;
        public int PageOffset;
        public T Entry;
        public byte[] ExpandedKey;
        public int Length;
        public bool AtEndOfPage;

        /// <summary>
        /// This is the not-found case. Exists is false, Entry is default, and Length is 0.
        /// </summary>
        public NodeEntryLocation(int pageOffset, bool atEndOfPage)
        {
            Exists = false;
            PageOffset = pageOffset;
            Entry = default;
            ExpandedKey = null;
            Length = 0;
            AtEndOfPage = atEndOfPage;
        }

        public NodeEntryLocation(T entry, byte[] expandedKey)
        {
            Exists = true;
            // The offset and length are copied from the entry itself.
            PageOffset = entry.PageOffset;
            Entry = entry;
            ExpandedKey = expandedKey;
            Length = entry.RequiredLength;
            AtEndOfPage = false;
        }
    }
}
