// Stands in for the maker's library (Elements.Core): vector, quaternion and matrix value types
// and the one text form they all share.
using System.Globalization;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Elements.Core;

/// <summary>Marks the value types that have the shared text form (see TypeHelper.TryGetAlias).</summary>
internal interface IValueText;

internal delegate bool ComponentParser<T>(ReadOnlySpan<char> text, out T value);

/// <summary>
/// The text form of all component structs: components separated by ';', optionally in square
/// brackets, with numbers in the given culture (invariant when written), e.g. "[1;2.5;-3]".
/// Matrices are written as rows, "[[1;0];[0;1]]"; the row brackets are optional when parsing.
/// Every struct using it holds nothing but its components, all of type T (directly or as
/// nested component structs), so it can be read as a span of T.
/// </summary>
internal static class ValueText
{
	/// <summary>Splits the text into its component tokens, or returns null when brackets are misplaced.</summary>
	public static List<string>? Split(string? s)
	{
		if (s is null)
			return null;
		var tokens = new List<string>();
		int depth = 0, start = 0;
		bool closed = false; // the current token ended at a ']'
		for (int i = 0; i <= s.Length; i++)
		{
			char c = i < s.Length ? s[i] : ';';
			if (c == '[')
			{
				if (closed || s.AsSpan(start, i - start).Trim().Length > 0)
					return null;
				depth++;
			}
			else if (c == ']' || c == ';')
			{
				if (c == ']' && --depth < 0)
					return null;
				if (!closed)
					tokens.Add(s.Substring(start, i - start).Trim());
				closed = c == ']';
			}
			else if (!closed || char.IsWhiteSpace(c))
			{
				continue;
			}
			else
			{
				return null;
			}
			start = i + 1;
		}
		return depth == 0 ? tokens : null;
	}

	public static bool TryParse<TSelf, T>(List<string>? tokens, ComponentParser<T> parse, out TSelf result)
		where TSelf : unmanaged where T : unmanaged
	{
		result = default;
		Span<T> components = MemoryMarshal.CreateSpan(ref Unsafe.As<TSelf, T>(ref result), Unsafe.SizeOf<TSelf>() / Unsafe.SizeOf<T>());
		if (tokens is null || tokens.Count != components.Length)
			return false;
		for (int i = 0; i < components.Length; i++)
		{
			if (!parse(tokens[i], out components[i]))
			{
				result = default;
				return false;
			}
		}
		return true;
	}

	public static ComponentParser<T> Number<T>(NumberStyles style, IFormatProvider? provider) where T : INumberBase<T>
		=> (ReadOnlySpan<char> text, out T value) => T.TryParse(text, style, provider, out value!);

	public static bool TryParse<TSelf, T>(string? s, NumberStyles style, IFormatProvider? provider, out TSelf result)
		where TSelf : unmanaged where T : unmanaged, INumberBase<T>
		=> TryParse(Split(s), Number<T>(style, provider), out result);

	public static bool TryParseBools<TSelf>(string? s, out TSelf result) where TSelf : unmanaged
		=> TryParse(Split(s), (ReadOnlySpan<char> text, out bool value) => bool.TryParse(text, out value), out result);

	/// <summary>Writes the components in invariant culture; rowLength &gt; 0 groups them into rows.</summary>
	public static string Format<TSelf, T>(TSelf value, int rowLength = 0) where TSelf : unmanaged where T : unmanaged
	{
		int count = Unsafe.SizeOf<TSelf>() / Unsafe.SizeOf<T>();
		rowLength = rowLength > 0 ? rowLength : count;
		ReadOnlySpan<T> components = MemoryMarshal.CreateReadOnlySpan(ref Unsafe.As<TSelf, T>(ref value), count);
		var rows = new List<string>();
		for (int i = 0; i < count; i += rowLength)
		{
			var row = new string[rowLength];
			for (int j = 0; j < rowLength; j++)
				row[j] = Convert.ToString(components[i + j], CultureInfo.InvariantCulture)!;
			rows.Add("[" + string.Join(";", row) + "]");
		}
		return rows.Count == 1 ? rows[0] : "[" + string.Join(";", rows) + "]";
	}
}

#pragma warning disable CS0169 // The components are read and written through ValueText only.

/// <summary>
/// In this stub, these vector, quaternion and matrix structs keep their components private. Apart
/// from parsing and text, they have no constructors, operators or methods. The library's versions
/// of these types expose their components and support vector and matrix math.
/// </summary>
public struct float2 : IValueText
{
	float x, y;
	public static bool TryParse(string? s, NumberStyles style, IFormatProvider? provider, out float2 result) => ValueText.TryParse<float2, float>(s, style, provider, out result);
	public override readonly string ToString() => ValueText.Format<float2, float>(this);
}

public struct float3 : IValueText
{
	float x, y, z;
	public static bool TryParse(string? s, NumberStyles style, IFormatProvider? provider, out float3 result) => ValueText.TryParse<float3, float>(s, style, provider, out result);
	public override readonly string ToString() => ValueText.Format<float3, float>(this);
}

public struct float4 : IValueText
{
	float x, y, z, w;
	public static bool TryParse(string? s, NumberStyles style, IFormatProvider? provider, out float4 result) => ValueText.TryParse<float4, float>(s, style, provider, out result);
	public override readonly string ToString() => ValueText.Format<float4, float>(this);
}

public struct double2 : IValueText
{
	double x, y;
	public static bool TryParse(string? s, NumberStyles style, IFormatProvider? provider, out double2 result) => ValueText.TryParse<double2, double>(s, style, provider, out result);
	public override readonly string ToString() => ValueText.Format<double2, double>(this);
}

public struct double3 : IValueText
{
	double x, y, z;
	public static bool TryParse(string? s, NumberStyles style, IFormatProvider? provider, out double3 result) => ValueText.TryParse<double3, double>(s, style, provider, out result);
	public override readonly string ToString() => ValueText.Format<double3, double>(this);
}

public struct double4 : IValueText
{
	double x, y, z, w;
	public static bool TryParse(string? s, NumberStyles style, IFormatProvider? provider, out double4 result) => ValueText.TryParse<double4, double>(s, style, provider, out result);
	public override readonly string ToString() => ValueText.Format<double4, double>(this);
}

public struct int2 : IValueText
{
	int x, y;
	public static bool TryParse(string? s, NumberStyles style, IFormatProvider? provider, out int2 result) => ValueText.TryParse<int2, int>(s, style, provider, out result);
	public override readonly string ToString() => ValueText.Format<int2, int>(this);
}

public struct int3 : IValueText
{
	int x, y, z;
	public static bool TryParse(string? s, NumberStyles style, IFormatProvider? provider, out int3 result) => ValueText.TryParse<int3, int>(s, style, provider, out result);
	public override readonly string ToString() => ValueText.Format<int3, int>(this);
}

public struct int4 : IValueText
{
	int x, y, z, w;
	public static bool TryParse(string? s, NumberStyles style, IFormatProvider? provider, out int4 result) => ValueText.TryParse<int4, int>(s, style, provider, out result);
	public override readonly string ToString() => ValueText.Format<int4, int>(this);
}

public struct uint2 : IValueText
{
	uint x, y;
	public static bool TryParse(string? s, NumberStyles style, IFormatProvider? provider, out uint2 result) => ValueText.TryParse<uint2, uint>(s, style, provider, out result);
	public override readonly string ToString() => ValueText.Format<uint2, uint>(this);
}

public struct uint3 : IValueText
{
	uint x, y, z;
	public static bool TryParse(string? s, NumberStyles style, IFormatProvider? provider, out uint3 result) => ValueText.TryParse<uint3, uint>(s, style, provider, out result);
	public override readonly string ToString() => ValueText.Format<uint3, uint>(this);
}

public struct uint4 : IValueText
{
	uint x, y, z, w;
	public static bool TryParse(string? s, NumberStyles style, IFormatProvider? provider, out uint4 result) => ValueText.TryParse<uint4, uint>(s, style, provider, out result);
	public override readonly string ToString() => ValueText.Format<uint4, uint>(this);
}

public struct long2 : IValueText
{
	long x, y;
	public static bool TryParse(string? s, NumberStyles style, IFormatProvider? provider, out long2 result) => ValueText.TryParse<long2, long>(s, style, provider, out result);
	public override readonly string ToString() => ValueText.Format<long2, long>(this);
}

public struct long3 : IValueText
{
	long x, y, z;
	public static bool TryParse(string? s, NumberStyles style, IFormatProvider? provider, out long3 result) => ValueText.TryParse<long3, long>(s, style, provider, out result);
	public override readonly string ToString() => ValueText.Format<long3, long>(this);
}

public struct long4 : IValueText
{
	long x, y, z, w;
	public static bool TryParse(string? s, NumberStyles style, IFormatProvider? provider, out long4 result) => ValueText.TryParse<long4, long>(s, style, provider, out result);
	public override readonly string ToString() => ValueText.Format<long4, long>(this);
}

public struct ulong2 : IValueText
{
	ulong x, y;
	public static bool TryParse(string? s, NumberStyles style, IFormatProvider? provider, out ulong2 result) => ValueText.TryParse<ulong2, ulong>(s, style, provider, out result);
	public override readonly string ToString() => ValueText.Format<ulong2, ulong>(this);
}

public struct ulong3 : IValueText
{
	ulong x, y, z;
	public static bool TryParse(string? s, NumberStyles style, IFormatProvider? provider, out ulong3 result) => ValueText.TryParse<ulong3, ulong>(s, style, provider, out result);
	public override readonly string ToString() => ValueText.Format<ulong3, ulong>(this);
}

public struct ulong4 : IValueText
{
	ulong x, y, z, w;
	public static bool TryParse(string? s, NumberStyles style, IFormatProvider? provider, out ulong4 result) => ValueText.TryParse<ulong4, ulong>(s, style, provider, out result);
	public override readonly string ToString() => ValueText.Format<ulong4, ulong>(this);
}

public struct floatQ : IValueText
{
	float x, y, z, w;
	public static bool TryParse(string? s, NumberStyles style, IFormatProvider? provider, out floatQ result) => ValueText.TryParse<floatQ, float>(s, style, provider, out result);
	public override readonly string ToString() => ValueText.Format<floatQ, float>(this);
}

public struct doubleQ : IValueText
{
	double x, y, z, w;
	public static bool TryParse(string? s, NumberStyles style, IFormatProvider? provider, out doubleQ result) => ValueText.TryParse<doubleQ, double>(s, style, provider, out result);
	public override readonly string ToString() => ValueText.Format<doubleQ, double>(this);
}

public struct bool2 : IValueText
{
	bool x, y;
	public static bool TryParse(string? s, out bool2 result) => ValueText.TryParseBools(s, out result);
	public override readonly string ToString() => ValueText.Format<bool2, bool>(this);
}

public struct bool3 : IValueText
{
	bool x, y, z;
	public static bool TryParse(string? s, out bool3 result) => ValueText.TryParseBools(s, out result);
	public override readonly string ToString() => ValueText.Format<bool3, bool>(this);
}

public struct bool4 : IValueText
{
	bool x, y, z, w;
	public static bool TryParse(string? s, out bool4 result) => ValueText.TryParseBools(s, out result);
	public override readonly string ToString() => ValueText.Format<bool4, bool>(this);
}

public struct float2x2 : IValueText
{
	float2 r0, r1;
	public static bool TryParse(string? s, NumberStyles style, IFormatProvider? provider, out float2x2 result) => ValueText.TryParse<float2x2, float>(s, style, provider, out result);
	public override readonly string ToString() => ValueText.Format<float2x2, float>(this, 2);
}

public struct float3x3 : IValueText
{
	float3 r0, r1, r2;
	public static bool TryParse(string? s, NumberStyles style, IFormatProvider? provider, out float3x3 result) => ValueText.TryParse<float3x3, float>(s, style, provider, out result);
	public override readonly string ToString() => ValueText.Format<float3x3, float>(this, 3);
}

public struct float4x4 : IValueText
{
	float4 r0, r1, r2, r3;
	public static bool TryParse(string? s, NumberStyles style, IFormatProvider? provider, out float4x4 result) => ValueText.TryParse<float4x4, float>(s, style, provider, out result);
	public override readonly string ToString() => ValueText.Format<float4x4, float>(this, 4);
}

public struct double2x2 : IValueText
{
	double2 r0, r1;
	public static bool TryParse(string? s, NumberStyles style, IFormatProvider? provider, out double2x2 result) => ValueText.TryParse<double2x2, double>(s, style, provider, out result);
	public override readonly string ToString() => ValueText.Format<double2x2, double>(this, 2);
}

public struct double3x3 : IValueText
{
	double3 r0, r1, r2;
	public static bool TryParse(string? s, NumberStyles style, IFormatProvider? provider, out double3x3 result) => ValueText.TryParse<double3x3, double>(s, style, provider, out result);
	public override readonly string ToString() => ValueText.Format<double3x3, double>(this, 3);
}

public struct double4x4 : IValueText
{
	double4 r0, r1, r2, r3;
	public static bool TryParse(string? s, NumberStyles style, IFormatProvider? provider, out double4x4 result) => ValueText.TryParse<double4x4, double>(s, style, provider, out result);
	public override readonly string ToString() => ValueText.Format<double4x4, double>(this, 4);
}
#pragma warning restore CS0169
