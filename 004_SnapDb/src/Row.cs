using System;
using SnapDb.Model;
using SnapDb.Utils;

namespace SnapDb
{
    /// <summary>
    /// Maintains a reference to the Key Value pair and provides lazy access for deserializing the value.
    /// </summary>
    public class Row<TKey, TValue>
    {
        private readonly Lazy<TKey?> _keyAccessor;
        private readonly Lazy<TValue?> _valueAccessor;

        /// <summary>
        /// Nothing is deserialized until Key or Value is first read, so rows that are skipped never
        /// pay that cost.
        /// </summary>
        internal Row(TableEntry entry, TypeConverter typeConverter)
        {
            // Non-thread-safe Lazy: reading a row from more than one thread at once may
            // deserialize more than once.
            _keyAccessor = new Lazy<TKey?>(() => typeConverter.GetValue<TKey>(entry.Key), false);
            _valueAccessor = new Lazy<TValue?>(() => typeConverter.GetValue<TValue>(entry.Value), false);
        }

        public TKey? Key => _keyAccessor.Value;
        public TValue? Value => _valueAccessor.Value;
    }
}
