using System.IO;

namespace SnapDb.Model;

/// <summary>
/// The bytes of one page at its file address, with what this transaction does to it.
/// </summary>
internal sealed class PageStream : MemoryStream
{
    public PageStream(long address, byte[] buffer) : base(buffer, 0, buffer.Length, true, true)
    {
        Address = address;
    }

    public long Address { get; }
    public PageAction PageAction { get; set; }
    public byte[] Buffer => GetBuffer();
}
