using System;
using System.Buffers.Binary;
using System.Text;
using System.Text.Json;

namespace SnapDb.Utils;

/// <summary>
/// Turns keys and values into bytes: the options' custom serializer when set, otherwise big-endian
/// numbers (so byte order follows numeric order for non-negative values), UTF-8 strings, and JSON.
/// </summary>
internal sealed class TypeConverter
{
    private readonly SnapDbOptions _options;

    public TypeConverter(SnapDbOptions options)
    {
        _options = options;
    }

    public byte[] GetBytes<T>(T value)
    {
        if (value is null)
        {
            // A null value becomes null bytes. GetValue maps null bytes back to default.
            return null!;
        }

        if (_options.CustomSerializer is { } serializer)
        {
            // A custom serializer replaces every built-in encoding, keys included.
            return serializer(value);
        }

        var bytes = new byte[8];
        switch (value)
        {
            // The array is returned as is, not copied.
            case byte[] array: return array;
            case string text: return Encoding.UTF8.GetBytes(text);
            case bool flag: return new[] { (byte)(flag ? 1 : 0) };
            case Guid guid: return guid.ToByteArray();
            case int number:
                BinaryPrimitives.WriteInt32BigEndian(bytes, number);
                // Four bytes, high byte first: 1 gives 00 00 00 01. -1 gives FF FF FF FF and so
                // sorts after all non-negative values.
                return bytes[..4];
            case long number:
                BinaryPrimitives.WriteInt64BigEndian(bytes, number);
                return bytes;
            case double number:
                BinaryPrimitives.WriteDoubleBigEndian(bytes, number);
                // For negative doubles, byte order does not follow numeric order.
                return bytes;
            case DateTime time:
                // ToBinary keeps the DateTime's Kind along with its ticks.
                BinaryPrimitives.WriteInt64BigEndian(bytes, time.ToBinary());
                return bytes;
            default: return JsonSerializer.SerializeToUtf8Bytes(value);
        }
    }

    public T GetValue<T>(byte[] bytes)
    {
        if (bytes is null)
        {
            return default!;
        }

        if (_options.CustomDeserializer is { } deserializer)
        {
            // The deserializer receives the requested type and must return an object castable to
            // it.
            return (T)deserializer(bytes, typeof(T));
        }

        var type = typeof(T);
        object? value =
            type == typeof(byte[]) ? bytes :
            type == typeof(string) ? Encoding.UTF8.GetString(bytes) :
            type == typeof(bool) ? bytes[0] != 0 :
            type == typeof(Guid) ? new Guid(bytes) :
            type == typeof(int) ? BinaryPrimitives.ReadInt32BigEndian(bytes) :
            type == typeof(long) ? BinaryPrimitives.ReadInt64BigEndian(bytes) :
            type == typeof(double) ? BinaryPrimitives.ReadDoubleBigEndian(bytes) :
            type == typeof(DateTime) ? DateTime.FromBinary(BinaryPrimitives.ReadInt64BigEndian(bytes)) :
            JsonSerializer.Deserialize<T>(bytes);
        return (T)value!;
    }
}
