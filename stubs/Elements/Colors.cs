// Stands in for the maker's library (Elements.Core): colour value types. Their text form is the
// shared component list of Values.cs, e.g. "[1;0.5;0;1]" (r;g;b;a).
using System.Globalization;
using System.Text.Json.Serialization;
using Renderite.Shared;

namespace Elements.Core;

/// <summary>A colour with float channels (0..1 for ordinary colours).</summary>
public struct color : IValueText
{
	float r, g, b, a;

	internal color(float r, float g, float b, float a)
	{
		this.r = r;
		this.g = g;
		this.b = b;
		this.a = a;
	}

	public static bool TryParse(string? s, NumberStyles style, IFormatProvider? provider, out color result) => ValueText.TryParse<color, float>(s, style, provider, out result);

	public override readonly string ToString() => ValueText.Format<color, float>(this);
}

/// <summary>
/// A colour together with the colour profile its channels are given in. The text form is the
/// channel list followed by the profile name, "[r;g;b;a;sRGB]"; the profile may be left out when
/// parsing.
/// </summary>
public struct colorX : IValueText
{
	color value;
	ColorProfile profile;

	private colorX(color value, ColorProfile profile)
	{
		this.value = value;
		this.profile = profile;
	}

	/// <summary>Reads "#RGB", "#RGBA", "#RRGGBB" or "#RRGGBBAA" (the '#' is optional).</summary>
	public static colorX FromHexCode(string hex, ColorProfile profile)
	{
		string digits = hex.Trim().TrimStart('#');
		if (digits.Length is 3 or 4)
			digits = string.Concat(digits.Select(d => new string(d, 2)));
		if (digits.Length == 6)
			digits += "FF";
		if (digits.Length != 8 || !uint.TryParse(digits, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out uint rgba))
			throw new FormatException($"Not a hex colour code: {hex}");
		float Channel(int shift) => ((rgba >> shift) & 0xFF) / 255f;
		return new colorX(new color(Channel(24), Channel(16), Channel(8), Channel(0)), profile);
	}

	public static bool TryParse(string? s, NumberStyles style, IFormatProvider? provider, out colorX result)
	{
		result = default;
		List<string>? tokens = ValueText.Split(s);
		ColorProfile profile = default;
		if (tokens?.Count == 5)
		{
			string name = tokens[4];
			if (name.Length == 0 || !char.IsLetter(name[0]) || !Enum.TryParse(name, out profile))
				return false;
			tokens.RemoveAt(4);
		}
		if (!ValueText.TryParse(tokens, ValueText.Number<float>(style, provider), out color value))
			return false;
		result = new colorX(value, profile);
		return true;
	}

	/// <summary>Takes the channels as they are, in the sRGB profile.</summary>
	public static explicit operator colorX(color c) => new(c, ColorProfile.sRGB);

	public override readonly string ToString() => ValueText.Format<color, float>(value).TrimEnd(']') + ";" + profile + "]";
}

/// <summary>A colour with 8-bit channels. In JSON it is an object with the fields r, g, b and a.</summary>
public struct color32
{
	[JsonInclude]
	public byte r;

	[JsonInclude]
	public byte g;

	[JsonInclude]
	public byte b;

	[JsonInclude]
	public byte a;

	public override readonly string ToString() => ValueText.Format<color32, byte>(this);
}
