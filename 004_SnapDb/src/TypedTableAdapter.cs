using SnapDb.Model;
using SnapDb.Transactions;
using SnapDb.Utils;
using System;
using System.Collections.Generic;

namespace SnapDb
{
  /// <summary>
  /// Adapts table interface to typed key and values.
  /// </summary>
  internal class TypedTableAdapter<TKey, TValue> : ITable<TKey, TValue>, IEnumerableTable<TKey, TValue>
  {
    //fields
    private readonly Table _table;
    private readonly TypeConverter _typeConverter;
    //constructors
    internal TypedTableAdapter(Table table, TypeConverter typeConverter)
    {
      this._table = table;
      _typeConverter = typeConverter;
    }
    /// <summary>
    /// Gets or sets the <see cref="TValue"/> the specified key.
    /// </summary>
    /// <param name="key">The key.</param>
    public TValue this[TKey key]
    {
      get { return Get(key); }
      set { Put(key, value); }
    }

    /// <summary>
    /// Returns the number of entries in the table.
    /// </summary>
    public int Count => _table.Count;

    internal Table Table => _table;

    /// <summary>
    /// Gets the <see cref="TValue"/> for the specified key.
    /// </summary>
    /// <param name="key">The key to get.</param>
    /// <param name="value">The value of the key.</param>
    /// <returns><c>true</c> if key was found and <paramref name="value"/> contains value for the key, <c>false</c> otherwise.</returns>
    public bool TryGet(TKey key, out TValue value)
    {
      // Lookups match on the converted key bytes, so distinct keys with equal byte encodings
      // address the same entry.
      var entry = _table.Get(_typeConverter.GetBytes(key));
      // A null entry means the key is absent.
      if (entry != null)
      {
        value = _typeConverter.GetValue<TValue>(entry.Value);
        return true;
      }
      else
      {
        // On a miss the out value is default(TValue), for example null or 0.
        value = default(TValue);
        return false;
      }
    }

    /// <summary>
    /// Gets the <see cref="TValue"/> for the specified key.
    /// </summary>
    /// <param name="key">The key to get.</param>
    public TValue Get(TKey key)
    {
      // A missing key returns default(TValue), which cannot be told apart from a stored default
      // value. Use TryGet to distinguish them.
      TValue value;
      TryGet(key, out value);
      return value;
    }

    /// <summary>
    /// Sets the <see cref="TValue"/> for the specified <typeparamref name="TKey"/>. Overwrites any existing value.
    /// </summary>
    /// <param name="key">The key to set.</param>
    /// <param name="value">The value to set.</param>
    public void Put(TKey key, TValue value)
    {
      // Both key and value are converted before the call, so a conversion failure leaves the table
      // unchanged.
      _table.Put(_typeConverter.GetBytes(key), _typeConverter.GetBytes(value));
    }

    /// <summary>
    /// Removes the specified <typeparamref name="TKey"/> and associated value if it exists.
    /// </summary>
    /// <param name="key">The key to remove.</param>
    /// <returns>Value of <c>true</c> if the key was removed or <c>false</c> if the key was not found.</returns>
    public bool Remove(TKey key)
    {
      // Table.Remove returns the removed entry, or null when the key was not present.
      return _table.Remove(_typeConverter.GetBytes(key)) != null;
    }

    /// <summary>
    /// Gets the <see cref="TValue"/> and removes the <see cref="TKey"/>.
    /// </summary>
    /// <param name="key">The key to get and remove.</param>
    /// <returns>The value of the key.</returns>
    public TValue GetAndRemove(TKey key)
    {
      var entry = _table.Remove(_typeConverter.GetBytes(key));
      // Returns default(TValue) when the key was not present, the same as Get.
      return entry != null ? _typeConverter.GetValue<TValue>(entry.Value) : default(TValue);
    }

    /// <summary>
    /// Creates a C# enumerator for the table.
    /// </summary>
    /// <returns>Returns <see cref="IEnumerator{T}"/>.</returns>
    public IEnumerator<Row<TKey, TValue>> GetEnumerator()
    {
      return CreateEnumerable().GetEnumerator();
    }
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }

    /// <summary>
    /// Writes changes to storage.
    /// </summary>
    public void Commit()
    {
      _table.Commit();
    }

    /// <summary>
    /// Discards any changes since the last commit.
    /// </summary>
    public void Rollback()
    {
      _table.Rollback();
    }

    /// <summary>
    /// Closes the connection.
    /// </summary>
    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Promotes the table to write table when write operation begins.
    /// </summary>
    public void PromoteToWrite()
    {
      _table.PromoteToWrite();
    }

    internal TableEnumerable<TKey, TValue> CreateEnumerable()
    {
      // The table is fetched through the delegate when enumeration starts, and default enumeration
      // options are used.
      return new TableEnumerable<TKey, TValue>(_typeConverter, default(EnumerationOptions), () => _table);
    }

    /// <summary>
    /// Closes the connection.
    /// </summary>
    /// <param name="disposing">True to clean up all managed resources.</param>
    protected virtual void Dispose(bool disposing)
    {
      if (disposing)
      {
        // This adapter owns the table passed to its constructor and closes it here.
        _table.Dispose();
      }
    }
  }
}
