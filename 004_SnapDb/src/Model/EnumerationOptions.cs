/*
 * Holds enumeration settings: a sort direction, plus start and end keys that each carry a flag
 * saying whether the key itself is included.
 */
namespace SnapDb.Model
{
    internal struct EnumerationOptions
    {
        public static readonly EnumerationOptions Default;

        static EnumerationOptions()
        {
        }

        public bool UseDescendingOrder;

        public byte[] StartKey;

        public bool IncludeStartKey;

        public byte[] EndKey;

        public bool IncludeEndKey;
    }
}
