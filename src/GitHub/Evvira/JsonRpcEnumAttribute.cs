using System;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;

namespace GitHub.Evvira;

/// <summary>
/// Gives an enum member the name it has on the wire.
/// </summary>
[AttributeUsage(AttributeTargets.Field)]
public sealed class JsonRpcEnumAttribute : Attribute
{
    public JsonRpcEnumAttribute(string name)
    {
        Name = name;
    }

    public string Name { get; }
}

/// <summary>
/// Reads and writes an enum by its JsonRpcEnum names; a member without the attribute keeps its
/// own name, and an unknown name reads as null.
/// </summary>
public class JsonRpcEnumConverter : JsonConverter
{
    public override bool CanConvert(Type objectType) => (Nullable.GetUnderlyingType(objectType) ?? objectType).IsEnum;

    public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
    {
        if (value == null)
        {
            writer.WriteNull();
            return;
        }

        var field = value.GetType().GetField(value.ToString());
        writer.WriteValue(field?.GetCustomAttribute<JsonRpcEnumAttribute>()?.Name ?? value.ToString());
    }

    public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
    {
        if (reader.TokenType != JsonToken.String)
        {
            return null;
        }

        var name = (string)reader.Value;
        var enumType = Nullable.GetUnderlyingType(objectType) ?? objectType;
        var field = enumType.GetFields(BindingFlags.Public | BindingFlags.Static)
            .FirstOrDefault(f => (f.GetCustomAttribute<JsonRpcEnumAttribute>()?.Name ?? f.Name) == name);
        return field?.GetValue(null);
    }
}
