using System.Diagnostics;

namespace SnapDb.Model
{
    [DebuggerDisplay("{State}: {TransactionNumber}")]
    internal struct PageTransaction
    {
        public TransactionState State;
        public long TransactionNumber;
        public int RowCount;
        private long _parity;

        public PageTransaction(long transactionNumber, int rowCount)
        {
            State = TransactionState.Started;
            TransactionNumber = transactionNumber;
            RowCount = rowCount;
            // The literal 1 stands in for the Started state and 2 in Commit for Committed, so
            // CheckParity accepts only those pairings; an entry that fails is reset to Unknown.
            _parity = (1 ^ transactionNumber) ^ rowCount;
        }

        public void CheckParity()
        {
            if ((((int) State ^ TransactionNumber) ^ RowCount) != _parity)
            {
                Clear();
            }
        }

        public void Clear()
        {
            State = TransactionState.Unknown;
            TransactionNumber = 0;
            RowCount = 0;
            _parity = 0;
        }

        public void Commit()
        {
            State = TransactionState.Committed;
            _parity = (2 ^ TransactionNumber) ^ RowCount;
        }
    }
}
