using System;
using SnapDb.Model;
using SnapDb.Utils;

namespace SnapDb.Batching;

/// <summary>
/// Writes through the table the delegate gives, one writer at a time, holding the write lock while
/// a value factory reads the rows. When it owns the tables, each write is committed and its table
/// closed; otherwise the table's owner commits.
/// </summary>
internal sealed class TableConnectionBatchedWriter : IBatchedWriter
{
    private readonly Func<Table> _table;
    private readonly TypeConverter _typeConverter;
    private readonly bool _ownsTable;

    public TableConnectionBatchedWriter(Func<Table> table, TypeConverter typeConverter, bool ownsTable)
    {
        _table = table;
        _typeConverter = typeConverter;
        _ownsTable = ownsTable;
    }

    public ITypedBatchedWriter<TKey, TValue> GetTypedWriter<TKey, TValue>()
    {
        return new TypedWriter<TKey, TValue>(this);
    }

    private TValue Write<TKey, TValue>(TKey key, Func<ITable<TKey, TValue>, TValue> valueFactory)
    {
        lock (this)
        {
            var table = _table();
            try
            {
                var adapter = new TypedTableAdapter<TKey, TValue>(table, _typeConverter);
                adapter.PromoteToWrite();
                var value = valueFactory(adapter);
                adapter.Put(key, value);
                if (_ownsTable)
                {
                    table.Commit();
                }

                return value;
            }
            finally
            {
                if (_ownsTable)
                {
                    table.Dispose();
                }
            }
        }
    }

    private sealed class TypedWriter<TKey, TValue> : ITypedBatchedWriter<TKey, TValue>
    {
        private readonly TableConnectionBatchedWriter _writer;

        public TypedWriter(TableConnectionBatchedWriter writer)
        {
            _writer = writer;
        }

        public void Put(TKey key, TValue value) => _writer.Write<TKey, TValue>(key, _ => value);

        public TValue Put(TKey key, Func<ITable<TKey, TValue>, TValue> valueFactory) => _writer.Write(key, valueFactory);
    }
}
