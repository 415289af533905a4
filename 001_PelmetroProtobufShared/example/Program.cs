using System;
using System.Reflection;
using Pelmetro.Protobuf.Shared;

public class Forecast { }

[ProtoSurrogateFor(typeof(Forecast))]
public class ForecastSurrogate { }

[SerializableWithoutProtobuf]
public class Settings { }

public class UserSettings : Settings { }

public static class Program
{
    public static void Main()
    {
        var surrogate = typeof(ForecastSurrogate).GetCustomAttribute<ProtoSurrogateForAttribute>();
        Console.WriteLine("ForecastSurrogate stands in for " + surrogate.SurrogateForType.Name);
        // UserSettings has no attribute of its own; IsDefined also searches base classes here, so
        // the marker on Settings is found.
        Console.WriteLine("UserSettings serializable without protobuf: " + Attribute.IsDefined(typeof(UserSettings), typeof(SerializableWithoutProtobufAttribute)));
    }
}
