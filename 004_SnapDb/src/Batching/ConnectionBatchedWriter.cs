using SnapDb.Schema;

namespace SnapDb.Batching;

/// <summary>
/// Batched writer of a connection's table by name: each write opens the table, commits and closes it.
/// </summary>
internal sealed class ConnectionBatchedWriter : IBatchedWriter
{
    private readonly SnapDbConnection _connection;
    private readonly string _tableName;

    public ConnectionBatchedWriter(SnapDbConnection connection, string tableName)
    {
        _connection = connection;
        _tableName = tableName;
    }

    public ITypedBatchedWriter<TKey, TValue> GetTypedWriter<TKey, TValue>()
    {
        return new TableConnectionBatchedWriter(() => _connection.InternalSchema.OpenTable(_tableName, TableOpenMode.OpenOrCreate, null!), _connection.TypeConverter, true)
            .GetTypedWriter<TKey, TValue>();
    }
}
