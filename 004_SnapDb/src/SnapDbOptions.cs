using System;
using SnapDb.Transactions;

namespace SnapDb
{
    public class SnapDbOptions
    {
        internal SnapDbOptions Clone()
        {
            // Shallow copy: the serializer delegates and the transaction number provider are
            // shared with the original.
            return (SnapDbOptions) this.MemberwiseClone();
        }

        public string Path { get; set; }
        public StorageType StorageType { get; set; }
        internal ITransactionNumberProvider TransactionNumberProvider { get; set; } = new DefaultTransactionNumberProvider();

        /// <summary>
        /// Allows you to declare your own serializer for the entire connection.
        /// </summary>
        public Func<object, byte[]>? CustomSerializer { get; set; }

        /// <summary>
        /// Allows you to declare your own deserializer for the entire connection.
        /// </summary>
        public Func<byte[], Type, object>? CustomDeserializer { get; set; }

    }
}
