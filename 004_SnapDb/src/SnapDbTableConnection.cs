using SnapDb.Model;
using SnapDb.Schema;
using SnapDb.Storage;
using SnapDb.Utils;
using System;
using System.Collections.Generic;

namespace SnapDb
{
  /// <summary>
  /// Represents a table connection to a set of key-value pairs.
  /// </summary>
  public class SnapDbTableConnection<TKey, TValue> : ITableConnection<TKey, TValue>, IDisposable
  {
    private const string InMemoryTableName = "MEMORY";

    //fields
    private readonly TypedTableAdapter<TKey, TValue> _tableAdapter;
    private readonly TypeConverter _typeConverter;
    private readonly SnapDbOptions _options;
    private readonly Lazy<IStorage> _storage;
    //constructors

    /// <summary>
    /// Initializes a new instance of the <see cref="SnapDbTableConnection&lt;TKey, TValue&gt;"/> class with the given options.
    /// </summary>
    /// <param name="options">The options to use.</param>
    public SnapDbTableConnection(SnapDbOptions options)
    {
      // Cloned so later changes to the caller's options, and the Path override below, never leak
      // between the caller and this connection.
      _options = options.Clone();
      _typeConverter = new TypeConverter(_options);
      _storage = new Lazy<IStorage>(CreateStorage);

      // In memory mode the path doubles as the table name, so it must equal the name the in-memory
      // storage initializes. It has to be set before OpenTable below reads it.
      if (_options.StorageType == StorageType.Memory)
      {
        _options.Path = InMemoryTableName;
      }
      // The first OpenTable call forces the lazy storage, so CreateStorage and any
      // unsupported-type exception run inside this constructor.
      _tableAdapter = new TypedTableAdapter<TKey, TValue>(OpenTable(), _typeConverter);
    }

    /// <summary>
    /// Returns the number of entries in the table.
    /// </summary>
    public int Count => _tableAdapter.Table.Count;

    /// <summary>
    /// Gets or sets the <see cref="TValue"/> with the specified key.
    /// </summary>
    /// <param name="key">The key.</param>
    public TValue this[TKey key]
    {
      get { return Get(key); }
      set { Put(key, value); }
    }

    /// <summary>
    /// Returns a copy of <see cref="SnapDbOptions"/> used to create the instance.
    /// </summary>
    public SnapDbOptions Options => _options.Clone();

    internal Table Table => _tableAdapter.Table;

    /// <summary>
    /// Gets the <see cref="TValue"/> for the specified key.
    /// </summary>
    /// <param name="key">The key to get.</param>
    /// <param name="value">The value of the key.</param>
    /// <returns><c>true</c> if key was found and <paramref name="value"/> contains value for the key, <c>false</c> otherwise.</returns>
    public bool TryGet(TKey key, out TValue value)
    {
      return _tableAdapter.TryGet(key, out value);
    }

    /// <summary>
    /// Gets the <see cref="TValue"/> for the specified key.
    /// </summary>
    /// <param name="key">The key to get.</param>
    public TValue Get(TKey key)
    {
      return _tableAdapter.Get(key);
    }

    /// <summary>
    /// Sets the <see cref="TValue"/> for the specified <typeparamref name="TKey"/>. Overwrites any existing value.
    /// </summary>
    /// <param name="key">The key to set.</param>
    /// <param name="value">The value to set.</param>
    public void Put(TKey key, TValue value)
    {
      _tableAdapter.Put(key, value);
    }

    /// <summary>
    /// Removes the specified <typeparamref name="TKey"/> and associated value if it exists.
    /// </summary>
    /// <param name="key">The key to remove.</param>
    /// <returns>Value of <c>true</c> if the key was removed or <c>false</c> if the key was not found.</returns>
    public bool Remove(TKey key)
    {
      return _tableAdapter.Remove(key);
    }

    /// <summary>
    /// Creates a C# enumerator for the table.
    /// </summary>
    /// <returns>Returns <see cref="IEnumerator{T}"/>.</returns>
    public IEnumerator<Row<TKey, TValue>> GetEnumerator()
    {
      return _tableAdapter.GetEnumerator();
    }
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }

    /// <inheritdoc/>
    public IBulkLoadOperation<TKey, TValue> BeginBulkLoad()
    {
      // Opens its own table from the shared storage instead of reusing the adapter's table; once the
      // load commits, the adapter's table moves to the loaded tree.
      return new BulkLoadOperation<TKey, TValue>(OpenTable(), _typeConverter, _tableAdapter.Rollback);
    }

    /// <inheritdoc />
    public ITypedBatchedWriter<TKey, TValue> CreateBatchedWriter()
    {
      // The table is resolved through the delegate on each use, not captured once.
      return new SnapDb.Batching.TableConnectionBatchedWriter(() => _tableAdapter.Table, _typeConverter, false).GetTypedWriter<TKey, TValue>();
    }

    /// <summary>
    /// Writes changes to storage.
    /// </summary>
    public void Commit()
    {
      _tableAdapter.Commit();
    }

    /// <summary>
    /// Discards any changes since the last commit.
    /// </summary>
    public void Rollback()
    {
      _tableAdapter.Rollback();
    }

    /// <summary>
    /// Closes the connection.
    /// </summary>
    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    internal Transactions.TableEnumerable<TKey, TValue> CreateEnumerable()
    {
      return _tableAdapter.CreateEnumerable();
    }

    /// <summary>
    /// Closes the connection.
    /// </summary>
    /// <param name="disposing">True to clean up all managed resources.</param>
    protected virtual void Dispose(bool disposing)
    {
      if (disposing)
      {
        // The adapter owns the table, so disposing it closes the table.
        _tableAdapter.Dispose();
      }
    }

    private Table OpenTable()
    {
      var tableNameAndPath = _options.Path;
      // The same value serves as both table name and path.
      return _storage.Value.OpenTable(tableNameAndPath, tableNameAndPath, null);
    }
    private IStorage CreateStorage()
    {
      switch (_options.StorageType)
      {
        case StorageType.FileSystem:
          // OpenOrCreate keeps existing data on disk. The memory case below uses New, so every
          // in-memory connection starts empty.
          var fileSystemStorage = new FileSystemStorage(_options, TableStorageType.SingleTable);
          var tableNameAndPath = _options.Path;
          fileSystemStorage.InitializeTable(tableNameAndPath, tableNameAndPath, TableOpenMode.OpenOrCreate);
          return fileSystemStorage;

        case StorageType.Memory:
          var inMemoryStorage = new InMemoryStorage(_options);
          inMemoryStorage.InitializeTable(InMemoryTableName, InMemoryTableName, TableOpenMode.New);
          return inMemoryStorage;
      }
      // Reached for any StorageType other than FileSystem and Memory.
      throw new InvalidOperationException($"StorageType '{_options.StorageType}' is not supported.");
    }
  }
}
