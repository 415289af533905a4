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
            // The parity pairs the state with the number and row count, so CheckParity accepts only
            // Started here and Committed after Commit; an entry that fails is reset to Unknown.
            _parity = ((int) TransactionState.Started ^ transactionNumber) ^ rowCount;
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
            _parity = ((int) TransactionState.Committed ^ TransactionNumber) ^ RowCount;
        }
    }
}
