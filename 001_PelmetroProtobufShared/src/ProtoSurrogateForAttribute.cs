/*
 * Class-only attribute holding one type, set once in the constructor and exposed read-only, that
 * the marked class stands in for.
 */
using System;

namespace Pelmetro.Protobuf.Shared
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ProtoSurrogateForAttribute : Attribute
    {
        public ProtoSurrogateForAttribute(Type surrogateForType)
        {
            SurrogateForType = surrogateForType;
        }

        public Type SurrogateForType { get; }
    }
}
