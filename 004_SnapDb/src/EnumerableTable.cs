using System;
using SnapDb.Transactions;

namespace SnapDb
{
    /// <summary>
    /// Every operator returns a fresh TableEnumerable built from a copy of the options, so the
    /// source query keeps its own settings.
    /// </summary>
    public static class EnumerableTable
    {
        /// <summary>
        /// Sets the enumeration order of the source to reverse order
        /// </summary>
        public static IEnumerableTable<TKey, TValue> Reverse<TKey, TValue>(this IEnumerableTable<TKey, TValue> source)
        {
            var tableEnumerable = GetTableEnumerable(source);
            var options = tableEnumerable.Options;
            // This toggles the current direction, so calling Reverse twice restores the original
            // order.
            options.UseDescendingOrder = !options.UseDescendingOrder;

            return new TableEnumerable<TKey, TValue>(tableEnumerable, options);
        }

        /// <summary>
        /// Sets the starting key value for the enumeration.
        /// </summary>
        public static IEnumerableTable<TKey, TValue> StartAt<TKey, TValue>(this IEnumerableTable<TKey, TValue> source, TKey key)
        {
            // The start key is inclusive by default.
            return StartAt(source, key, true);
        }

        /// <summary>
        /// Sets the starting key value for the enumeration.
        /// </summary>
        public static IEnumerableTable<TKey, TValue> StartAt<TKey, TValue>(this IEnumerableTable<TKey, TValue> source, TKey key, bool inclusive)
        {
            var tableEnumerable = GetTableEnumerable(source);
            var options = tableEnumerable.Options;
            options.StartKey = tableEnumerable.TypeConverter.GetBytes(key);
            options.IncludeStartKey = inclusive;

            return new TableEnumerable<TKey, TValue>(tableEnumerable, options);
        }

        /// <summary>
        /// Sets the ending key value for the enumeration.
        /// </summary>
        public static IEnumerableTable<TKey, TValue> EndAt<TKey, TValue>(this IEnumerableTable<TKey, TValue> source, TKey key)
        {
            // The end key is exclusive by default, while the start is inclusive, giving a
            // half-open range.
            return EndAt(source, key, false);
        }

        /// <summary>
        /// Sets the ending key value for the enumeration.
        /// </summary>
        public static IEnumerableTable<TKey, TValue> EndAt<TKey, TValue>(this IEnumerableTable<TKey, TValue> source, TKey key, bool inclusive)
        {
            var tableEnumerable = GetTableEnumerable(source);
            var options = tableEnumerable.Options;
            // Bounds are stored as serialized bytes and compared in byte order, the same way keys
            // are ordered on disk.
            options.EndKey = tableEnumerable.TypeConverter.GetBytes(key);
            options.IncludeEndKey = inclusive;

            return new TableEnumerable<TKey, TValue>(tableEnumerable, options);
        }

        private static TableEnumerable<TKey, TValue> GetTableEnumerable<TKey, TValue>(IEnumerableTable<TKey, TValue> source)
        {
            // A connection, transaction table or typed adapter is turned into a new enumerable; an
            // existing enumerable is used as it is.
            switch (source)
            {
                case TableEnumerable<TKey, TValue> tableEnumerable:
                    return tableEnumerable;

                case TransactionTable<TKey, TValue> transactionTable:
                    return transactionTable.CreateEnumerable();
                    
                case SnapDbTableConnection<TKey, TValue> standaloneTableConnection:
                    return standaloneTableConnection.CreateEnumerable();
                    
                case TypedTableAdapter<TKey, TValue> typedTable:
                    return typedTable.CreateEnumerable();
                    
                default:
                    throw new NotSupportedException("Source type is not supported by this Provider.");
            }


        }

    }
}
