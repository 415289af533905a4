using System;
using System.IO;

namespace SnapDb.Utils;

/// <summary>
/// Byte helpers for pages: exact reads and byte-order comparison of keys (null compares as empty).
/// </summary>
internal static class StreamExtensions
{
    public static byte[] ReadBytes(this Stream stream, int count)
    {
        var bytes = new byte[count];
        stream.ReadExactly(bytes);
        return bytes;
    }

    public static int CompareTo(this byte[]? first, byte[]? second)
    {
        return first.AsSpan().SequenceCompareTo(second);
    }
}
