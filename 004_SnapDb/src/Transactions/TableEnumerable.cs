using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using SnapDb.Model;
using SnapDb.Utils;

namespace SnapDb.Transactions;

/// <summary>
/// A query over a table: the table is fetched when enumeration starts, with these options.
/// </summary>
internal sealed class TableEnumerable<TKey, TValue> : IEnumerableTable<TKey, TValue>
{
    /// <summary>
    /// A factory rather than a table, so each enumeration fetches the table anew.
    /// </summary>
    private readonly Func<Table> _table;

    public TableEnumerable(TypeConverter typeConverter, EnumerationOptions options, Func<Table> table)
    {
        TypeConverter = typeConverter;
        Options = options;
        _table = table;
    }

    /// <summary>
    /// Shares the source's table factory and converter and takes only new options.
    /// </summary>
    public TableEnumerable(TableEnumerable<TKey, TValue> source, EnumerationOptions options)
        : this(source.TypeConverter, options, source._table)
    {
    }

    public TypeConverter TypeConverter { get; }
    public EnumerationOptions Options { get; }

    public IEnumerator<Row<TKey, TValue>> GetEnumerator()
    {
        // Copied to a local so the lambda does not hold on to this object.
        var typeConverter = TypeConverter;
        // Rows are converted lazily, one at a time, as the caller enumerates.
        return _table().GetAll(Options).Select(x => new Row<TKey, TValue>(x, typeConverter)).GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }
}
