/*
 * A leaf-node entry that pairs a key with a value, both stored as ContentEntry. It is serialized
 * as key then value, and its RequiredLength is the sum of their lengths. The read constructor
 * keeps the offset where the entry sits in the page.
 */
using System;
using System.IO;
using SnapDb.Model.Pages;

namespace SnapDb.Model
{
    internal struct LeafNodeEntry : INodeEntry
    {
        public int PageOffset;
        public ContentEntry Key;
        public ContentEntry Value;

        public LeafNodeEntry(int pageOffset, PageStream stream)
        {
            PageOffset = pageOffset;
            Key = ContentEntry.ReadFrom(stream);
            Value = ContentEntry.ReadFrom(stream);
        }

        /// <summary>
        /// A null key throws. The value is passed to ContentEntry unchecked.
        /// </summary>
        public LeafNodeEntry(byte[] key, byte[] value)
        {
            if (key == null)
            {
                throw new ArgumentNullException(nameof(key), "The key cannot be null.");
            }

            // -1 is the offset given to entries built in memory rather than read from a page.
            PageOffset = -1;
            Key = new ContentEntry(key);
            Value = new ContentEntry(value);
        }

        /// <inheritdoc />
        public int RequiredLength => Key.RequiredLength + Value.RequiredLength;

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
            Value.WriteTo(stream);
        }
    }
}
