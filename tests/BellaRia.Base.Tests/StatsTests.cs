/*
 * Covers the stats, visits, apps and badges clients against the shared cloud fixture. It checks
 * that server status is polled and judged, that health, ping and instance heartbeats work, and
 * that visits are recorded and validated. It also loads a configured universe with its SAML
 * providers and checks that badges are read back and updated only by their owner. Some tests use
 * admin calls or the fixture's recorded state to set up or check the service side.
 */
using System.Net;
using Xunit;

namespace BellaRia.Base.Tests;

[Collection("cloud")]
public class StatsTests
{
	readonly CloudFixture fixture;

	public StatsTests(CloudFixture fixture)
	{
		this.fixture = fixture;
	}

	// K1: the update loop reads the status endpoint and judges the service good
	[Fact]
	public async Task ServerStatus()
	{
		var cloud = fixture.NewCloud();
		// A new client reports NoInternet until Update has fetched the status.
		Assert.Equal(BellaRia.Base.ServerStatus.NoInternet, cloud.Stats.ServerStatus);
		cloud.Stats.Update();
		// Eventually polls until a fetch has been recorded. Only after that is the Good status
		// meaningful.
		Assert.True(await CloudAdmin.Eventually(() => cloud.Stats.LastServerStateFetch != default));
		Assert.Equal(BellaRia.Base.ServerStatus.Good, cloud.Stats.ServerStatus);
		Assert.True(DateTime.UtcNow - cloud.Stats.LastServerUpdate < TimeSpan.FromMinutes(1));

		var config = fixture.Config();
		// Nothing listens on loopback port 1, so the status fetch cannot succeed.
		config.ServerStatusEndpoint = "http://127.0.0.1:1/status";
		var unreachable = fixture.NewCloud(config);
		unreachable.Stats.Update();
		// The test waits a fixed second instead of polling, then expects the status to be
		// unchanged.
		await Task.Delay(1000);
		Assert.Equal(BellaRia.Base.ServerStatus.NoInternet, unreachable.Stats.ServerStatus);
	}

	// K2: the heartbeat counts an instance, the online stats count the users
	[Fact]
	public async Task StatsHealthCheckPingAndHeartbeat()
	{
		var cloud = await fixture.NewUser();
		Assert.True((await cloud.Stats.HealthCheck()).IsOK);
		Assert.True((await cloud.Stats.Ping()).IsOK);
		var before = await cloud.Stats.GetOnlineStats();
		Assert.True((await cloud.Stats.NotifyOnlineInstance(Guid.NewGuid().ToString())).IsOK);
		var after = await cloud.Stats.GetOnlineStats();
		// The test expects exactly one more instance. This holds as long as no other test in the
		// collection sends a heartbeat between the two reads.
		Assert.Equal(before.InstanceCount + 1, after.InstanceCount);
		Assert.True(after.RegisteredUsers >= 1 && after.PresentUsers >= 1);
		Assert.NotEqual(default, (await cloud.Stats.GetCloudStats()).CaptureTimestamp);
		// With ?. a null result and a null Aggregate both fail the same check.
		Assert.NotNull((await cloud.Stats.GetFundingStats())?.Aggregate);
	}

	// E4
	[Fact]
	public async Task LogVisit()
	{
		var cloud = await fixture.NewUser();
		var start = DateTime.UtcNow.AddMinutes(-10);
		// Duration is 300 seconds, matching the five minutes from Start to End.
		var visit = new Visit { URL = "brrec:///G-x/R-world", Start = start, End = start.AddMinutes(5), Duration = 300 };
		Assert.True((await cloud.Visits.LogVisit(visit)).IsOK);
		var state = fixture.State();
		// The fixture's recorded visits are read under its Gate lock.
		lock (state.Gate)
			Assert.Contains(state.Visits, v => v.UserId == cloud.CurrentUserID && v.URL == visit.URL);
		// An End equal to Start is rejected with BadRequest.
		visit.End = start;
		Assert.Equal(HttpStatusCode.BadRequest, (await cloud.Visits.LogVisit(visit)).State);
	}

	// L1: the configured universe loads; a provider restricted to it is listed only for it
	[Fact]
	public async Task UniverseAndSamlProviders()
	{
		var universeId = CloudFixture.NewName("universe");
		await fixture.Admin(HttpMethod.Put, "universes/" + universeId, new Universe { Name = "Test universe" });
		// The provider is restricted to the new universe, so it should appear only when that
		// universe is asked for.
		await fixture.Admin(HttpMethod.Put, "saml2/providers", new SamlIdentityProvider { EntityId = "urn:" + universeId, Name = "Universe IdP", RestrictToUniverseIds = [universeId] });
		var config = fixture.Config();
		config.UniverseId = universeId;
		var cloud = fixture.NewCloud(config);

		await cloud.InitializeUniverse();
		Assert.Equal((universeId, "Test universe"), (cloud.Apps.Universe.Id, cloud.Apps.Universe.Name));
		Assert.Contains((await cloud.Apps.GetSamlProviders(universeId)).Entity, p => p.EntityId == "urn:" + universeId);
		// With no universe (null), the fixture's other provider is listed but the restricted one
		// is not.
		var open = (await cloud.Apps.GetSamlProviders(null)).Entity;
		Assert.Contains(open, p => p.EntityId == "urn:standin:idp");
		Assert.DoesNotContain(open, p => p.EntityId == "urn:" + universeId);
		Assert.Equal(HttpStatusCode.NotFound, (await cloud.Apps.GetUniverse("no-such-universe")).State);
	}

	// M1: a badge is read back from the service; only its owner updates it
	[Fact]
	public async Task Badges()
	{
		var cloud = await fixture.NewUser();
		var other = await fixture.NewUser();
		// The badge's owner is the user who creates it. Its name has a single value with no locale
		// given.
		var badge = new BadgeDefinition { Id = "B-first", OwnerId = cloud.CurrentUserID, Name = new MultiLanguageValue<string>("First") };
		Assert.True((await cloud.Badges.UpdateBadge(badge)).IsOK);

		var read = await other.Badges.GetBadge(cloud.CurrentUserID, "B-first");
		Assert.True(read.IsOK, read.Content);
		// The single name value is read back under the "en" locale.
		Assert.Equal("First", read.Entity.Name.ValuesByLocale["en"]);
		// Another user updating the same badge gets Forbidden.
		Assert.Equal(HttpStatusCode.Forbidden, (await other.Badges.UpdateBadge(badge)).State);
	}
}
