/*
 * A two-slot versioned pointer. Each slot holds a transaction number, a page address and an XOR
 * parity of the two. A reader picks the slot with the highest transaction number not above its
 * own. A writer overwrites its own transaction's slot, otherwise the slot with the lower number,
 * so the other version stays readable for earlier transactions. Slots that fail the parity check
 * on read are zeroed.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using SnapDb.Utils;

namespace SnapDb.Model
{
    internal struct PagePointer
    {
        public static readonly int Size = Marshal.SizeOf(typeof(PagePointer));

        private SinglePagePointer FirstPointer;

        private SinglePagePointer SecondPointer;

        public PagePointer(long transactionNumber, long pageAddress)
        {
            FirstPointer = new SinglePagePointer(transactionNumber, pageAddress);
            // The second slot starts all zero, meaning transaction 0 and address 0.
            SecondPointer = new SinglePagePointer();
        }

        public static PagePointer ReadFrom(Stream stream)
        {
            var bytes = stream.ReadBytes(Size);

            unsafe
            {
                fixed (byte* p = bytes)
                {
                    var pointer = *(PagePointer*) p;

                    // Parity is checked after the raw copy, so a damaged slot reads as a cleared
                    // slot rather than a bad address.
                    pointer.FirstPointer.CheckParity();
                    pointer.SecondPointer.CheckParity();
                    return pointer;
                }
            }
        }

        public void WriteTo(Stream stream)
        {
            var bytes = new byte[Size];
            unsafe
            {
                fixed (PagePointer* pointer = &this)
                {
                    Marshal.Copy(new IntPtr(pointer), bytes, 0, bytes.Length);
                }
            }

            stream.Write(bytes, 0, bytes.Length);
        }

        public long GetCurrentAddress(long transactionNumber)
        {
            // Trace with slots (5:100) and (9:200): a reader at 7 sees only the first slot and
            // gets 100. A reader at 10 sees both and gets 200. A reader at 3 sees neither and the
            // method throws.
            var firstIsValid = FirstPointer.TransactionNumber <= transactionNumber;
            var secondIsValid = SecondPointer.TransactionNumber <= transactionNumber;
            if (firstIsValid && secondIsValid)
            {
                // When both transaction numbers are equal, the second slot wins.
                return FirstPointer.TransactionNumber > SecondPointer.TransactionNumber
                    ? FirstPointer.PageAddress
                    : SecondPointer.PageAddress;
            }

            if (firstIsValid)
            {
                return FirstPointer.PageAddress;
            }

            if (secondIsValid)
            {
                return SecondPointer.PageAddress;
            }

            throw new ConcurrentWriteException("No valid PagePointers");
        }

        /// <summary>
        /// Trace with slots (5:100) and (9:200): writing 12:300 finds no slot for transaction 12
        /// and the second slot is not older, so the first slot is replaced, giving (12:300) and
        /// (9:200). Writing again as 12 then overwrites that same slot.
        /// </summary>
        public void WriteNewAddress(long transactionNumber, long newAddress)
        {
            if (FirstPointer.TransactionNumber == transactionNumber)
            {
                FirstPointer = new SinglePagePointer(transactionNumber, newAddress);
            }
            else if (SecondPointer.TransactionNumber == transactionNumber)
            {
                SecondPointer = new SinglePagePointer(transactionNumber, newAddress);
            }
            else if (SecondPointer.TransactionNumber < FirstPointer.TransactionNumber)
            {
                SecondPointer = new SinglePagePointer(transactionNumber, newAddress);
            }
            else
            {
                FirstPointer = new SinglePagePointer(transactionNumber, newAddress);
            }
        }

        /// <summary>
        /// Clears the slot written by this transaction and returns true. Returns false when neither
        /// slot carries the number.
        /// </summary>
        public bool RemoveNewAddress(long transactionNumber)
        {
            if (FirstPointer.TransactionNumber == transactionNumber)
            {
                FirstPointer.Clear();
                return true;
            }

            if (SecondPointer.TransactionNumber == transactionNumber)
            {
                SecondPointer.Clear();
                return true;
            }

            return false;
        }

        public override string ToString()
        {
            return "(" + FirstPointer + "," + SecondPointer + ")";
        }

        private struct SinglePagePointer
        {
            public long TransactionNumber;
            public long PageAddress;
            /// <summary>
            /// XOR of the transaction number and the address, used to detect damaged slots.
            /// </summary>
            public long Parity;

            public SinglePagePointer(long transactionNumber, long pageAddress)
            {
                TransactionNumber = transactionNumber;
                PageAddress = pageAddress;
                Parity = transactionNumber ^ pageAddress;
            }

            public void Clear()
            {
                TransactionNumber = 0;
                PageAddress = 0;
                Parity = 0;
            }

            public void CheckParity()
            {
                if ((TransactionNumber ^ PageAddress) != Parity)
                {
                    // A cleared slot passes later parity checks, because 0 ^ 0 equals 0.
                    Clear();
                }
            }

            public override string ToString()
            {
                return TransactionNumber + ":" + PageAddress;
            }
        }
    }
}
