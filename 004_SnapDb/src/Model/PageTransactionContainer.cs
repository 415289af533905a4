/*
 * Keeps the last two page transactions in two slots and copies them to and from bytes as raw
 * struct memory. The slot with the higher transaction number is current and the other is previous.
 * Start writes a new Started transaction into the slot that already has that number, otherwise
 * into the slot with the lower number. Commit marks the matching slot as committed. On read, each
 * slot's parity is checked, and a slot that fails is reset to Unknown with all numbers set to
 * zero.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using SnapDb.Utils;

namespace SnapDb.Model
{
    internal struct PageTransactionContainer
    {
        public static readonly int Size = Marshal.SizeOf(typeof(PageTransactionContainer));
        private PageTransaction FirstTransaction;
        private PageTransaction SecondTransaction;

        /// <summary>
        /// When both numbers are equal, FirstTransaction counts as current and SecondTransaction as
        /// previous.
        /// </summary>
        public PageTransaction CurrentTransaction => SecondTransaction.TransactionNumber >
                                                     FirstTransaction.TransactionNumber
            ? SecondTransaction
            : FirstTransaction;

        public PageTransaction PreviousTransaction => SecondTransaction.TransactionNumber >
                                                      FirstTransaction.TransactionNumber
            ? FirstTransaction
            : SecondTransaction;

        public static PageTransactionContainer ReadFrom(Stream stream)
        {
            var bytes = stream.ReadBytes(Size);

            unsafe
            {
                fixed (byte* p = bytes)
                {
                    var container = *(PageTransactionContainer*) p;

                    // Checking parity here turns a damaged or half-written slot into a cleared one
                    // before callers see it.
                    container.FirstTransaction.CheckParity();
                    container.SecondTransaction.CheckParity();
                    return container;
                }
            }
        }

        public void WriteTo(Stream stream)
        {
            var bytes = new byte[Size];
            unsafe
            {
                fixed (PageTransactionContainer* container = &this)
                {
                    Marshal.Copy(new IntPtr(container), bytes, 0, bytes.Length);
                }
            }

            stream.Write(bytes, 0, bytes.Length);
        }

        public void Start(long transactionNumber, int rowCount)
        {
            var trans = new PageTransaction(transactionNumber, rowCount);
            // Trace with slot numbers 3 and 7: Start(8) matches neither slot, and 7 is not below
            // 3, so the first slot is replaced, giving 8 and 7. Start(9) then replaces the slot
            // holding 7.
            if (FirstTransaction.TransactionNumber == transactionNumber)
            {
                FirstTransaction = trans;
            }
            else if (SecondTransaction.TransactionNumber == transactionNumber)
            {
                SecondTransaction = trans;
            }
            else if (SecondTransaction.TransactionNumber < FirstTransaction.TransactionNumber)
            {
                SecondTransaction = trans;
            }
            else
            {
                FirstTransaction = trans;
            }
        }

        public void Commit(long transactionNumber)
        {
            if (FirstTransaction.TransactionNumber == transactionNumber)
            {
                // PageTransaction.Commit sets the state and recomputes the parity, so the slot
                // passes later checks.
                FirstTransaction.Commit();
            }
            else if (SecondTransaction.TransactionNumber == transactionNumber)
            {
                SecondTransaction.Commit();
            }
            else
            {
                // This throws when neither slot holds the number, for example after a parity reset
                // cleared it.
                throw new SnapDbException("No transaction for number " + transactionNumber +
                                          " could be found");
            }
        }
    }
}
