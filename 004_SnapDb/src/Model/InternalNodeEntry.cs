/*
 * An entry of an internal node that pairs a key with a page pointer. It is serialized as the key
 * followed by the fixed-size pointer, so its RequiredLength is the key's length plus
 * PagePointer.Size.
 */
using System.IO;
using SnapDb.Model.Pages;

namespace SnapDb.Model
{
    internal struct InternalNodeEntry : INodeEntry
    {
        public int PageOffset;
        public ContentEntry Key;
        public PagePointer PagePointer;

        /// <summary>
        /// Reads the key and then the pointer from the stream's current position, and records
        /// pageOffset as the entry's location.
        /// </summary>
        public InternalNodeEntry(int pageOffset, PageStream stream)
        {
            PageOffset = pageOffset;
            Key = ContentEntry.ReadFrom(stream);
            PagePointer = PagePointer.ReadFrom(stream);
        }

        public InternalNodeEntry(ContentEntry key, PagePointer pagePointer)
        {
            // -1 is the offset given to entries built in memory rather than read from a page.
            PageOffset = -1;
            Key = key;
            PagePointer = pagePointer;
        }

        /// <inheritdoc />
        public int RequiredLength => Key.RequiredLength + PagePointer.Size;

        ContentEntry INodeEntry.Key => Key;

        int INodeEntry.PageOffset
        {
            get => PageOffset;
            set => PageOffset = value;
        }

        /// <inheritdoc />
        public void WriteTo(Stream stream)
        {
            Key.WriteTo(stream);
            PagePointer.WriteTo(stream);
        }

        /// <inheritdoc />
        public override string ToString()
        {
            // Only the pointer is shown here. The key is not included.
            return "InternalNode: " + PagePointer;
        }
    }
}
