/*
 * Tests the users client: lookups by id and by name, prefix search, not-found results, and a
 * user's funding events, exit messages and credits. Users are created with names built from a
 * fresh prefix, so a search by that prefix sees only this test's users. Funding data is planted
 * through admin calls before the user's own client reads it back.
 */
using System.Net;
using Xunit;

namespace BellaRia.Base.Tests;

[Collection("cloud")]
public class UsersTests
{
	readonly CloudFixture fixture;

	public UsersTests(CloudFixture fixture)
	{
		this.fixture = fixture;
	}

	// B1: by id, by exact name (both forms) and by a part of the name; only the own session sees the e-mail
	[Fact]
	public async Task LookUpAndSearchUsers()
	{
		var prefix = CloudFixture.NewName("find");
		var cloud = await fixture.NewUser(prefix + "-a");
		var other = await fixture.NewUser(prefix + "-b");

		var byId = (await cloud.Users.GetUser(other.CurrentUserID)).Entity;
		Assert.Equal((prefix + "-b", null), (byId.Username, byId.Email));
		Assert.Equal(prefix + "-a@example.com", (await cloud.Users.GetUser(cloud.CurrentUserID)).Entity.Email);
		Assert.Equal(other.CurrentUserID, (await cloud.Users.GetUserByName(prefix + "-b")).Entity.Id);
		Assert.Equal(other.CurrentUserID, (await cloud.Users.GetUserByNameLegacy(prefix + "-b")).Entity.Id);
		var found = await cloud.Users.GetUsers(prefix);
		// The search is expected to return "-a" and then "-b", in that order.
		Assert.Equal([cloud.CurrentUserID, other.CurrentUserID], found.Entity.Select(u => u.Id));
	}

	[Fact]
	public async Task UnknownUserIsNotFound()
	{
		// No user is logged in here.
		var cloud = fixture.NewCloud();
		Assert.Equal(HttpStatusCode.NotFound, (await cloud.Users.GetUser("U-nobody")).State);
		Assert.Equal(HttpStatusCode.NotFound, (await cloud.Users.GetUserByName(CloudFixture.NewName())).State);
		// A search with no match returns an empty list, not an error.
		Assert.Empty((await cloud.Users.GetUsers(CloudFixture.NewName())).Entity);
	}

	// B4: a funding event with its entitlements gives an exit message slot and a credit
	[Fact]
	public async Task FundingEventsExitMessagesAndCredits()
	{
		var cloud = await fixture.NewUser();
		var me = cloud.CurrentUserID;
		// One funding event carries two entitlements: one exit message slot and a Spoken credit.
		await fixture.Admin(HttpMethod.Post, $"users/{me}/funding/patreon", new PatreonFundingEvent
		{
			Amount = 5, Currency = "USD", TierName = "Supporter", ValidityEnd = DateTime.UtcNow.AddDays(30),
			Entitlements = [new ExitMessageEntitlement { MessageCount = 1 }, new CreditsEntitlement { CreditType = CreditType.Spoken }],
		});
		await fixture.Admin(HttpMethod.Post, $"users/{me}/exitMessages", new ExitMessage { Message = "See you" });

		var funding = (await cloud.Users.GetPatreonFundingEvents()).Entity.Single();
		// Amount is compared as the decimal 5m, and both entitlements must come back.
		Assert.Equal((5m, "Supporter", 2), (funding.Amount, funding.TierName, funding.Entitlements.Count));
		Assert.Equal("See you", (await cloud.Users.GetExitMessages()).Entity.Single().Message);
		Assert.Contains((await cloud.Stats.GetUserCredits(CreditType.Spoken)).Entity, c => c.UserId == me && c.CreditType == CreditType.Spoken);
		// The entitlement gives only a Spoken credit; the Basic list has none for this user.
		Assert.DoesNotContain((await cloud.Stats.GetUserCredits(CreditType.Basic)).Entity, c => c.UserId == me);
	}
}
