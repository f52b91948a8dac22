/*
 * Exercises CloudVariableHelper, which parses, validates and converts cloud variable values and
 * checks variable paths and permission lists. Text is parsed against a declared type name, or
 * against the out parameter's type when that name is null or empty. TryConvertTo is reached by
 * reflection so the data rows can supply each target type. The tests also pin the string and uri
 * length limits, the permission words allowed per owner type, and the owner.subpath path shape.
 */
using Xunit;
using H = BellaRia.Base.CloudVariableHelper;

namespace BellaRia.Base.Tests;

public class CloudVariableHelperTests
{
	[Fact]
	public void ParseValue_ParsesDeclaredTypeOrTypeOfT()
	{
		Assert.True(H.ParseValue("-42", "int", out int i) && i == -42);
		Assert.True(H.ParseValue("1.5", "double", out double d) && d == 1.5);
		Assert.True(H.ParseValue("\"https://a.example/x\"", "uri", out Uri uri)); // quotes stripped
		Assert.Equal("https://a.example/x", uri.OriginalString);
		// A trailing Z must give a UTC DateTime, not local time.
		Assert.True(H.ParseValue("2024-05-01T10:00:00Z", "datetime", out DateTime dt) && dt.Kind == DateTimeKind.Utc);
		Assert.True(H.ParseValue("hello", null, out string s) && s == "hello");
		// An empty declared type falls back to T, so the enum name and the plain integer are
		// parsed by the out variable's type.
		Assert.True(H.ParseValue("Friday", "", out DayOfWeek day) && day == DayOfWeek.Friday);
		Assert.True(H.ParseValue("7", "", out i) && i == 7);
		// The declared type drives parsing, then the result must fit T without loss: 7 read as
		// long converts to int, but 7.5 read as double has no exact int form and is refused.
		Assert.True(H.ParseValue("7", "long", out i) && i == 7); // converted to T
		Assert.False(H.ParseValue("7.5", "double", out i));
	}

	[Theory]
	[InlineData("abc", "int")]
	[InlineData("99999999999", "int")]
	[InlineData("-1", "uint")]
	[InlineData("yes", "bool")]
	[InlineData("not a uri", "uri")]
	public void ParseValue_RefusesMalformedValue(string value, string type)
	{
		// Every malformed row must fail both the validity check and the typed parse. 99999999999
		// is beyond int's range and -1 is below uint's.
		Assert.False(H.IsValidValue(type, value));
		// The out type matches the declared type, so any failure comes from the value and not from
		// a type mismatch.
		Assert.False(type switch
		{
			"int" => H.ParseValue(value, type, out int _),
			"uint" => H.ParseValue(value, type, out uint _),
			"bool" => H.ParseValue(value, type, out bool _),
			_ => H.ParseValue(value, type, out Uri _),
		});
	}

	[Fact]
	public void ParseValue_UnsupportedTypeThrows()
	{
		// An unknown type name, or a null type with a T the helper cannot parse, throws instead of
		// returning false.
		Assert.Throws<Exception>(() => H.ParseValue("1", "nosuchtype", out int _));
		Assert.Throws<Exception>(() => H.ParseValue("1", null, out CloudVariableHelperTests _));
	}

	[Theory]
	[InlineData(2.0, typeof(int), true, 2)]
	[InlineData(2.5, typeof(int), false, null)]
	[InlineData(300, typeof(byte), false, null)]
	[InlineData(5L, typeof(int?), true, 5)]
	[InlineData("12", typeof(int), false, null)]
	[InlineData(1.5, typeof(string), true, "1.5")]
	[InlineData("https://a.example/", typeof(Uri), true, "https://a.example/")]
	[InlineData("rel/path", typeof(Uri), false, null)]
	[InlineData("friday", typeof(DayOfWeek), true, DayOfWeek.Friday)]
	[InlineData(5, typeof(DayOfWeek), true, DayOfWeek.Friday)]
	[InlineData("5", typeof(DayOfWeek), false, null)]
	[InlineData(42, typeof(DayOfWeek), false, null)]
	[InlineData(null, typeof(int?), true, null)]
	[InlineData(null, typeof(int), false, null)]
	public void TryConvertTo_OnlyLosslessConversions(object value, Type target, bool ok, object expected)
	{
		// Invoke writes the out argument back into args[1], which is how the converted value is
		// read after the reflective call.
		var args = new[] { value, null };
		// The rows set the rule. 2.0 becomes int but 2.5 does not, and 300 overflows byte. A
		// numeric string never becomes a number. An enum takes its name in any case, or a defined
		// number (5 is Friday), but not 42 or "5". A relative path is not a Uri, and null converts
		// only to a nullable target.
		Assert.Equal(ok, typeof(H).GetMethod(nameof(H.TryConvertTo))!.MakeGenericMethod(target).Invoke(null, args));
		if (ok)
			Assert.Equal(expected, args[1] is Uri u ? u.OriginalString : args[1]);
	}

	[Theory]
	[InlineData("string", 256, true)]
	[InlineData("string", 257, false)]
	[InlineData("string:8192", 8192, true)]
	[InlineData("string:8193", 1, false)]
	[InlineData("uri", 0, true)]
	[InlineData("uri", 600, false)]
	public void IsValidValue_EnforcesLengthLimits(string type, int length, bool expected)
	{
		// For uri the value gets an absolute prefix, so a length of 600 gives a 618-character uri,
		// and a length of 0 gives the empty string, which is accepted.
		var value = type == "uri" && length > 0 ? "https://a.example/" + new string('a', length) : new string('a', length);
		// A plain string allows up to 256 characters. A suffix such as string:8192 raises that
		// limit, but string:8193 is refused even for a one-character value, so the suffix itself
		// is capped.
		Assert.Equal(expected, H.IsValidValue(type, value));
	}

	[Theory]
	[InlineData(VariablePermissionType.Read, OwnerType.User, "anyone;variable_owner_only_contacts", true)]
	[InlineData(VariablePermissionType.Read, OwnerType.User, "anyone;bogus", false)]
	[InlineData(VariablePermissionType.Read, OwnerType.User, null, false)]
	[InlineData(VariablePermissionType.Write, OwnerType.User, "anyone", false)]
	[InlineData(VariablePermissionType.Write, OwnerType.User, "definition_owner_only;variable_owner", true)]
	[InlineData(VariablePermissionType.Write, OwnerType.Group, "anyone", true)]
	[InlineData(VariablePermissionType.Read, OwnerType.Group, "definition_owner_only_contacts", false)]
	[InlineData(VariablePermissionType.List, OwnerType.User, "anyone;definition_owner_unsafe", true)]
	[InlineData(VariablePermissionType.List, OwnerType.User, "variable_owner", false)]
	public void IsValidPermissionList(VariablePermissionType type, OwnerType owner, string permissions, bool expected)
	{
		// The list is split on semicolons. Every word must be known and allowed for that
		// permission type and owner type, and a null list is refused. A group-owned variable may
		// be written by anyone; a user-owned one may not.
		Assert.Equal(expected, H.IsValidPermissionList(type, owner, permissions));
	}

	[Theory]
	[InlineData("U-abc.Some_path-1", "U-abc", "Some_path-1")]
	[InlineData("G-grp.a.b", "G-grp", "a.b")]
	[InlineData("M-box.path", null, null)]
	[InlineData("U-abc", null, null)]
	[InlineData("U-abc.", null, null)]
	[InlineData("U-abc.a b", null, null)]
	[InlineData("U-abc.ä", null, null)]
	public void SplitPath(string path, string owner, string subpath)
	{
		// A valid path is an owner id, a dot and a non-empty subpath. Only the first dot splits,
		// so G-grp.a.b keeps a.b. The M- owner, a space and a non-ASCII letter are refused, and
		// IsValidPath must agree with SplitPath.
		Assert.Equal(owner != null, H.SplitPath(path, out var o, out var s));
		Assert.Equal((owner, subpath), (o, s));
		Assert.Equal(owner != null, H.IsValidPath(path));
		if (s != null)
			Assert.Equal((true, false), (H.IsValidSubpath(s), H.IsValidSubpath(s + new string('a', H.MAX_SUBPATH_LENGTH))));
	}
}
