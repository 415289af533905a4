using System;
using System.IO;
using SnapDb.Utils;

namespace SnapDb.Model;

/// <summary>
/// Length-prefixed bytes (length -1 for null). When paged out, Content holds the 8-byte address of
/// the first content page of the chain that holds the bytes.
/// </summary>
internal struct ContentEntry : IEntry
{
    public byte[]? Content;
    public bool IsPagedOut;

    public ContentEntry(byte[]? content) : this(content, false)
    {
    }

    public ContentEntry(byte[]? content, bool isPagedOut)
    {
        Content = content;
        IsPagedOut = isPagedOut;
    }

    public int RequiredLength => 5 + (Content?.Length ?? 0);

    public static ContentEntry ReadFrom(Stream stream)
    {
        var pagedOut = stream.ReadByte() == 1;
        var length = BitConverter.ToInt32(stream.ReadBytes(4));
        return new ContentEntry(length < 0 ? null : stream.ReadBytes(length), pagedOut);
    }

    public void WriteTo(Stream stream)
    {
        stream.WriteByte((byte)(IsPagedOut ? 1 : 0));
        stream.Write(BitConverter.GetBytes(Content?.Length ?? -1));
        if (Content != null)
        {
            stream.Write(Content);
        }
    }
}
