/*
 * Checks the PlatformProfile migration extensions that rewrite URLs and strings from one profile's
 * names to another's. The two profiles differ in their name, short form and upper form. MigrateURL
 * may swap only the source profile's schemes, MigrateString maps only whole values, and
 * MigrateSubStrings replaces every occurrence inside text.
 */
using Xunit;

namespace BellaRia.Base.Tests;

public class MigrationHelperTests
{
	private static readonly PlatformProfile From = new("Alpha", "Alp", "ALP");
	private static readonly PlatformProfile To = new("Beta", "Bet", "BET");

	[Theory]
	[InlineData("alprec:///U-a/R-1", "betrec:///U-a/R-1")]
	[InlineData("alpdb:///abc.webp", "betdb:///abc.webp")]
	[InlineData("alpsession:///S-1", "betsession:///S-1")]
	[InlineData("alpusersession:///U-a", "betusersession:///U-a")]
	[InlineData("https://alprec.example/alpdb", "https://alprec.example/alpdb")]
	[InlineData("betrec:///U-a/R-1", "betrec:///U-a/R-1")]
	public void MigrateURL_SwapsOnlyTheSourceSchemes(string url, string expected)
	{
		// Only schemes built from the lower-cased short form plus rec, db, session or usersession
		// change; the same words in an https host or path stay, and a URL already in target form
		// is left as is.
		Assert.Equal(expected, new Uri(url).MigrateURL(From, To).OriginalString);
		if (!url.Contains("usersession")) // the string overload has no user-session case
			Assert.Equal(expected, url.MigrateURL(From, To));
	}

	[Theory]
	[InlineData("Alpha", "Beta")]
	[InlineData("ALP", "BET")]
	[InlineData("G-Alpha-Team", "G-Beta-Team")]
	[InlineData("U-Alpha-DevBot", "U-Beta-DevBot")]
	[InlineData("alprec", "betrec")]
	[InlineData("G-Alpha.Favorites", "G-Alpha.Favorites")] // whole values only
	[InlineData(null, null)]
	public void MigrateString_MapsWholeIdentifiers(string input, string expected)
	{
		// Whole values cover the name, the upper form, G- and U- ids that wrap the name, and
		// scheme names; a null input gives null.
		Assert.Equal(expected, input.MigrateString(From, To));
	}

	[Theory]
	[InlineData("Welcome to Alpha", "Welcome to Beta")] // longest first, so not "Betha"
	[InlineData("U-Alpha-DevBot in G-Alpha-Compute", "U-Beta-DevBot in G-Beta-Compute")]
	[InlineData("Alp and ALP", "Bet and BET")]
	[InlineData("nothing here", "nothing here")]
	public void MigrateSubStrings_ReplacesLongestFirst(string input, string expected)
	{
		// "Alp and ALP" shows that each form is matched with its own case and mapped to the
		// matching target form.
		Assert.Equal(expected, input.MigrateSubStrings(From, To));
	}
}
