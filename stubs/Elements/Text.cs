// Stands in for the maker's library (Elements.Core): formatting, type names, localisation keys
// and version numbers.
using System.Globalization;

namespace Elements.Core;

public static class UnitFormatting
{
	private static readonly string[] byteUnits = ["B", "KB", "MB", "GB", "TB", "PB", "EB"];

	/// <summary>
	/// Formats a byte count with 1024-based units, e.g. 1536 -> "1.50 KB". Counts below 1 KB are
	/// written as whole bytes.
	/// </summary>
	public static string FormatBytes(double bytes, int decimalPlaces = 2)
	{
		int unit = 0;
		double value = bytes;
		while (Math.Abs(value) >= 1024 && unit < byteUnits.Length - 1)
		{
			value /= 1024;
			unit++;
		}
		string number = value.ToString(unit == 0 ? "0" : "F" + Math.Max(0, decimalPlaces), CultureInfo.InvariantCulture);
		return number + " " + byteUnits[unit];
	}
}

public static class TypeHelper
{
	private static readonly Dictionary<Type, string> aliases = new()
	{
		[typeof(bool)] = "bool",
		[typeof(byte)] = "byte",
		[typeof(sbyte)] = "sbyte",
		[typeof(short)] = "short",
		[typeof(ushort)] = "ushort",
		[typeof(int)] = "int",
		[typeof(uint)] = "uint",
		[typeof(long)] = "long",
		[typeof(ulong)] = "ulong",
		[typeof(float)] = "float",
		[typeof(double)] = "double",
		[typeof(decimal)] = "decimal",
		[typeof(char)] = "char",
		[typeof(string)] = "string",
		[typeof(object)] = "object",
		[typeof(DateTime)] = "DateTime",
		[typeof(TimeSpan)] = "TimeSpan",
		[typeof(Uri)] = "Uri",
	};

	/// <summary>
	/// The short name of a type: the C# keyword of a built-in type, the type name of DateTime,
	/// TimeSpan, Uri and of the vector, matrix and colour structs (e.g. "float3", "colorX"), or
	/// null for any other type.
	/// </summary>
	public static string? TryGetAlias(Type type)
	{
		if (aliases.TryGetValue(type, out var alias))
			return alias;
		return typeof(IValueText).IsAssignableFrom(type) ? type.Name : null;
	}
}

/// <summary>A text to show to the user, given as a key into the localisation tables.</summary>
public readonly struct LocaleString
{
	private readonly string? key;

	internal LocaleString(string key) => this.key = key;

	public override string ToString() => key ?? "";
}

public static class LocaleHelper
{
	public static LocaleString AsLocaleKey(string key) => new(key);
}

/// <summary>
/// A dotted version number such as "2025.3.12.1". In JSON it is written as that string.
/// </summary>
[Newtonsoft.Json.JsonConverter(typeof(VersionNumberNewtonsoftConverter))]
[System.Text.Json.Serialization.JsonConverter(typeof(VersionNumberJsonConverter))]
public readonly struct VersionNumber
{
	private readonly Version? version;

	internal VersionNumber(Version version) => this.version = version;

	public override string ToString() => (version ?? new Version(0, 0)).ToString();

	internal static VersionNumber Parse(string? text)
		=> Version.TryParse(text, out var version) ? new VersionNumber(version) : throw new FormatException($"Not a version number: {text}");
}

internal sealed class VersionNumberJsonConverter : System.Text.Json.Serialization.JsonConverter<VersionNumber>
{
	public override VersionNumber Read(ref System.Text.Json.Utf8JsonReader reader, Type typeToConvert, System.Text.Json.JsonSerializerOptions options)
	{
		try
		{
			return VersionNumber.Parse(reader.GetString());
		}
		catch (FormatException ex)
		{
			throw new System.Text.Json.JsonException(ex.Message, ex);
		}
	}

	public override void Write(System.Text.Json.Utf8JsonWriter writer, VersionNumber value, System.Text.Json.JsonSerializerOptions options)
		=> writer.WriteStringValue(value.ToString());
}

internal sealed class VersionNumberNewtonsoftConverter : Newtonsoft.Json.JsonConverter<VersionNumber>
{
	public override VersionNumber ReadJson(Newtonsoft.Json.JsonReader reader, Type objectType, VersionNumber existingValue, bool hasExistingValue, Newtonsoft.Json.JsonSerializer serializer)
	{
		try
		{
			return VersionNumber.Parse(reader.Value?.ToString());
		}
		catch (FormatException ex)
		{
			throw new Newtonsoft.Json.JsonSerializationException(ex.Message, ex);
		}
	}

	public override void WriteJson(Newtonsoft.Json.JsonWriter writer, VersionNumber value, Newtonsoft.Json.JsonSerializer serializer)
		=> writer.WriteValue(value.ToString());
}
