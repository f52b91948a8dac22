/*
 * Attribute that carries an enum default and builds a JsonDefaultingStringEnumConverter closed
 * over that enum, passing the default as its one constructor argument. Both the constructor and
 * CreateConverter require the default's runtime type to match, so it only applies to that exact
 * enum type.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BellaRia.Base;

public sealed class JsonStringEnumConverterAttribute : JsonConverterAttribute
{
    private readonly object _defaultValue;

    public JsonStringEnumConverterAttribute(Type enumType, object defaultValue)
    {
        // A boxed int such as 0 fails this check, since its type is Int32 and not the enum.
        if (defaultValue.GetType() != enumType)
        {
            throw new ArgumentException($"Default value must be of type: {enumType.Name}");
        }

        _defaultValue = defaultValue;
    }

    public override JsonConverter? CreateConverter(Type typeToConvert)
    {
        // Check to see this instance of the attribute is defined over the correct type
        if (_defaultValue.GetType() != typeToConvert)
        {
            throw new ArgumentException($"Can only create converter of type {_defaultValue.GetType().Name}");
        }

        return (JsonConverter)Activator.CreateInstance(
            typeof(JsonDefaultingStringEnumConverter<>).MakeGenericType(typeToConvert),
            _defaultValue)!;
    }
}
