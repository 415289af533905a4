using SnapDb.Batching;
using SnapDb.Schema;
using SnapDb.Transactions;
using SnapDb.Utils;

namespace SnapDb
{
    public class SnapDbConnection : IConnection
    {
        private readonly SnapDbOptions _options;

        public SnapDbConnection(SnapDbOptions options)
        {
            // Copying the options means later changes to the caller's object do not affect this
            // connection.
            _options = options.Clone();
            TypeConverter = new TypeConverter(Options);
            InternalSchema = new DefaultSchema(this);
        }

        /// <summary>
        /// Returns a copy, so callers cannot change the live options; the copy is shallow, so the
        /// delegates are shared.
        /// </summary>
        public SnapDbOptions Options => _options.Clone();

        internal TypeConverter TypeConverter { get;  }

        public ISchema Schema => InternalSchema;
        internal IInternalSchema InternalSchema { get; }

        public ITransaction BeginTransaction()
        {
            return BeginTransactionInternal();
        }

        public IBulkLoadOperation<TKey, TValue> BeginBulkLoad<TKey, TValue>(string tableName)
        {
            // The table is created if it is missing, but BulkLoadOperation rejects it if it
            // already holds rows.
            return new BulkLoadOperation<TKey, TValue>(InternalSchema.OpenTable(tableName, TableOpenMode.OpenOrCreate, null), TypeConverter);
        }

        public IBatchedWriter CreateBatchedWriter(string tableName)
        {
            return new ConnectionBatchedWriter(this, tableName);
        }

        internal Transaction BeginTransactionInternal()
        {
            return new Transaction(this);
        }
    }
}
