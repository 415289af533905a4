/*
 * A fixed-layout page header holding a page type and creation and deletion transaction numbers. It
 * is copied to and from bytes as raw struct memory, so its Size comes from Marshal.SizeOf and the
 * bytes follow the machine's layout and byte order. A deletion number of zero is what MarkRestored
 * sets.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using SnapDb.Utils;

namespace SnapDb.Model
{
    internal struct PageHeader
    {
        /// <summary>
        /// The number of bytes read and written for a header.
        /// </summary>
        public static readonly int Size = Marshal.SizeOf(typeof(PageHeader));
        public PageType PageType;
        public long CreationTransactionNumber;
        public long DeletionTransactionNumber;

        public static PageHeader ReadFrom(Stream stream)
        {
            var bytes = stream.ReadBytes(Size);
            unsafe
            {
                fixed (byte* p = bytes)
                {
                    return *(PageHeader*) p;
                }
            }
        }

        /// <summary>
        /// Copies Size bytes starting at offset. Buffer.BlockCopy throws if the buffer is shorter
        /// than offset plus Size.
        /// </summary>
        public static PageHeader ReadFrom(byte[] buffer, int offset)
        {
            var bytes = new byte[Size];
            Buffer.BlockCopy(buffer, offset, bytes, 0, bytes.Length);
            unsafe
            {
                fixed (byte* p = bytes)
                {
                    return *(PageHeader*) p;
                }
            }
        }

        public void WriteTo(Stream stream)
        {
            var bytes = new byte[Size];
            unsafe
            {
                fixed (PageHeader* header = &this)
                {
                    // The struct's memory is pinned so its exact bytes can be copied out.
                    Marshal.Copy(new IntPtr(header), bytes, 0, bytes.Length);
                }
            }

            stream.Write(bytes, 0, bytes.Length);
        }

        public void MarkDeleted(long transactionNumber)
        {
            DeletionTransactionNumber = transactionNumber;
        }

        public void MarkRestored()
        {
            DeletionTransactionNumber = 0;
        }
    }
}
