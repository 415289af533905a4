namespace SnapDb.Model;

/// <summary>
/// A row as bytes, with paged-out content already read back.
/// </summary>
internal sealed class TableEntry
{
    public TableEntry(byte[] key, byte[]? value)
    {
        Key = key;
        Value = value!;
    }

    public byte[] Key { get; }
    public byte[] Value { get; }
}
