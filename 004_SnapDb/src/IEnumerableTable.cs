using System.Collections.Generic;

namespace SnapDb;

/// <summary>
/// Rows in key byte order; EnumerableTable's Reverse, StartAt and EndAt shape the enumeration.
/// </summary>
public interface IEnumerableTable<TKey, TValue> : IEnumerable<Row<TKey, TValue>>
{
}
