using System;
using System.Reflection;
using Pelmetro.Protobuf.Shared;
using Xunit;

public class AttributeTests
{
    private class Weather { }

    [ProtoSurrogateFor(typeof(Weather))]
    private class WeatherSurrogate { }

    [SerializableWithoutProtobuf]
    private class Plain { }

    private class DerivedPlain : Plain { }

    [Fact]
    public void SurrogateAttributeCarriesItsType()
    {
        var attribute = typeof(WeatherSurrogate).GetCustomAttribute<ProtoSurrogateForAttribute>();
        Assert.Equal(typeof(Weather), attribute.SurrogateForType);
        // Only the surrogate carries the attribute; the type it stands in for returns null.
        Assert.Null(typeof(Weather).GetCustomAttribute<ProtoSurrogateForAttribute>());
    }

    [Fact]
    public void SerializableWithoutProtobufMarksDerivedClasses()
    {
        Assert.True(Attribute.IsDefined(typeof(Plain), typeof(SerializableWithoutProtobufAttribute)));
        // DerivedPlain is unmarked; it passes only because IsDefined also checks the base class
        // Plain.
        Assert.True(Attribute.IsDefined(typeof(DerivedPlain), typeof(SerializableWithoutProtobufAttribute)));
        Assert.False(Attribute.IsDefined(typeof(Weather), typeof(SerializableWithoutProtobufAttribute)));
    }
}
