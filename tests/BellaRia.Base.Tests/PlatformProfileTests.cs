/*
 * Checks the URI and variable-name helpers of PlatformProfile, using a profile whose short name
 * has mixed case. Record URIs are built and parsed back into an owner, a record id or path, and an
 * optional linked flag taken from the query. Session URIs must hold a single S- segment. Favorite
 * variable names join the group owner with either a default path or an override.
 */
using Xunit;

namespace BellaRia.Base.Tests;

public class PlatformProfileTests
{
	private static readonly PlatformProfile Profile = new("Sample", "SaMp", "SMP");

	[Theory]
	[InlineData("", false)]
	[InlineData("?linked=true", true)]
	[InlineData("?linked=TRUE", true)]
	[InlineData("?linked=false", false)]
	public void RecordUri_RoundTripsWithLinkedFlag(string query, bool linked)
	{
		var uri = new Uri(Profile.GetRecordUri("U-owner", "R-123") + query);
		Assert.True(Profile.IsValidRecordUri(uri)); // scheme lower-cased from "SaMp"
		Assert.True(Profile.ExtractRecordID(uri, out var owner, out var record, out var isLinked));
		// linked is true for "true" in any case and false when it is absent or set to "false".
		Assert.Equal(("U-owner", "R-123", linked), (owner, record, isLinked));
		Assert.True(Profile.ExtractRecordPath(uri, out owner, out var path, out isLinked));
		Assert.Equal(("U-owner", "R-123", linked), (owner, path, isLinked));
	}

	[Theory]
	[InlineData("otherrec:///U-owner/R-123")]
	[InlineData("samprec:///U-owner")]
	[InlineData("samprec:///U-owner/a/R-123")]
	[InlineData("samprec:///U-owner/X-123")]
	public void ExtractRecordID_RejectsOtherShapes(string url)
	{
		// Refused shapes are another scheme, a missing record segment, an extra segment, and an id
		// without the R- prefix; on any refusal linked stays false.
		Assert.False(Profile.ExtractRecordID(new Uri(url), out _, out _, out var linked));
		Assert.False(linked);
	}

	[Fact]
	public void RecordPath_JoinsNestedSegments_AndUsesGroupAsOwner()
	{
		// The one-argument builders use the group id made from the profile name, G-Sample, as
		// owner.
		var uri = Profile.GetRecordPath("Folder/Sub/Item");
		Assert.True(Profile.ExtractRecordPath(uri, out var owner, out var path));
		Assert.Equal(("G-Sample", "Folder/Sub/Item"), (owner, path));
		// A nested path parses as a record path but not as a record id.
		Assert.False(Profile.ExtractRecordID(uri, out _, out _));
		Assert.True(Profile.ExtractRecordID(Profile.GetRecordUri("R-9"), out owner, out var id));
		Assert.Equal(("G-Sample", "R-9"), (owner, id));
		Assert.False(Profile.IsValidRecordUri(null));
	}

	[Theory]
	[InlineData("sampsession:///S-abc", true)]
	[InlineData("sampsession:///X-abc", false)]
	[InlineData("sampsession:///S-a/b", false)]
	[InlineData("samprec:///S-abc", false)]
	public void IsValidSessionUri(string url, bool expected)
	{
		Assert.Equal(expected, Profile.IsValidSessionUri(new Uri(url)));
		Assert.True(Profile.IsValidSessionUri(Profile.GetSessionUri("S-1234")));
	}

	[Fact]
	public void FavoriteVariable_UsesNonNullOverridesElseDefaultPath()
	{
		var profile = new PlatformProfile("Sample", "SaMp", "SMP");
		Assert.Equal("G-Sample.Favorites.Keyboard", profile.FavoriteVariable(FavoriteEntity.Keyboard));
		Assert.Equal(Enum.GetValues<FavoriteEntity>().Length, profile.PlatformVariables.Count());

		// Overrides are indexed by FavoriteEntity value: entry 0, Avatar, is null and keeps the
		// default, while entry 1, Keyboard, replaces Favorites.Keyboard with Home.
		profile.FavoriteVariableOverrides = new[] { null, "Home" };
		Assert.Equal("G-Sample.Favorites.Avatar", profile.FavoriteVariable(FavoriteEntity.Avatar));
		Assert.Equal("G-Sample.Home", profile.FavoriteVariable(FavoriteEntity.Keyboard));
		// PlatformVariables gives one name per enum value, in enum order, and follows the
		// overrides.
		Assert.Equal(Enum.GetValues<FavoriteEntity>().Select(profile.FavoriteVariable), profile.PlatformVariables);
	}
}
