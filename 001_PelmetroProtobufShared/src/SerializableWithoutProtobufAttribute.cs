/*
 * Class-only marker attribute with no members, so only its presence carries meaning.
 */
using System;

namespace Pelmetro.Protobuf.Shared
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class SerializableWithoutProtobufAttribute : Attribute
    {
    }
}
