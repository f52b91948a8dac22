/*
 * Tests the session client against the shared cloud fixture. Hosts publish sessions with
 * UpdateSessions and UpdateSessionMetadata, and other users list, filter and fetch them. The local
 * session cache is also driven directly to check update order, removal timestamps, expiry and
 * listing settings. Each test makes fresh users and gives names or ids a new GUID so that sessions
 * left behind by other tests never match its filters. Hub.Until waits until pushed changes reach a
 * client's cache before the test asserts on it.
 */
using Xunit;

namespace BellaRia.Base.Tests;

/// <summary>
/// Every test class in the "cloud" collection shares one CloudFixture, and xUnit does not run them
/// in parallel with each other.
/// </summary>
[Collection("cloud")]
public class SessionsTests
{
	readonly CloudFixture fixture;

	public SessionsTests(CloudFixture fixture)
	{
		this.fixture = fixture;
	}

	/// <summary>
	/// The id is "S-" plus a new GUID, and `present` adds that many present users; for example,
	/// present 2 gives users U-0 and U-1.
	/// </summary>
	static SessionInfo Session(string name, int present = 0) => new("S-" + Guid.NewGuid())
	{
		Name = name,
		SessionUsers = Enumerable.Range(0, present).Select(i => new SessionUser { UserID = "U-" + i, IsPresent = true }).ToList(),
	};

	/// <summary>
	/// The names are sorted so the result does not depend on server order. The expected arrays list
	/// " busy" before " quiet" for the same reason.
	/// </summary>
	static List<string> Names(CloudResult<List<SessionInfo>> result) => result.Entity.Select(s => s.Name).Order().ToList();

	[Fact]
	public async Task PublicSessionsAreListedWithFiltersAndKeptLive()
	{
		var host = await fixture.NewUser();
		var viewer = await fixture.NewUser();
		var tag = Guid.NewGuid().ToString("N");
		// Only busy has present users (two), so only busy passes the minActiveUsers filter below.
		SessionInfo busy = Session(tag + " busy", present: 2), quiet = Session(tag + " quiet");
		Assert.True((await host.Sessions.UpdateSessions(new SessionUpdate { HostedSessions = [busy, quiet] })).IsOK);

		Assert.Equal(new[] { busy.Name, quiet.Name }, Names(await viewer.Sessions.GetSessions(name: tag)));
		Assert.Equal(new[] { busy.Name }, Names(await viewer.Sessions.GetSessions(name: tag, minActiveUsers: 1)));
		// The host is a new user, so filtering by host alone should match exactly these two
		// sessions.
		Assert.Equal(new[] { busy.Name, quiet.Name }, Names(await viewer.Sessions.GetSessions(hostName: host.Session.CurrentUsername, hostId: host.CurrentUserID)));
		// Neither session sets a universe, so a universe filter leaves the listing empty.
		Assert.Empty((await viewer.Sessions.GetSessions(name: tag, universeId: "elsewhere")).Entity);

		// The test first waits for quiet to reach the viewer's cache. The next wait can then only
		// pass on the rename, not on the session first arriving.
		await Hub.Until(() => viewer.Sessions.TryGetInfo(quiet.SessionId) != null, viewer);
		quiet.Name = tag + " renamed";
		await host.Sessions.UpdateSessions(new SessionUpdate { HostedSessions = [quiet], RemovedSessions = [busy.SessionId] });
		await Hub.Until(() => viewer.Sessions.TryGetInfo(quiet.SessionId).Name == quiet.Name && viewer.Sessions.TryGetInfo(busy.SessionId) == null, viewer);
		// The viewer does not host quiet, so it cannot publish it.
		Assert.False((await viewer.Sessions.UpdateSessions(new SessionUpdate { HostedSessions = [quiet] })).IsOK);
	}

	[Fact]
	public async Task OneSessionAndItsUrls()
	{
		var host = await fixture.NewUser();
		var viewer = await fixture.NewUser();
		var session = Session("with urls");
		await host.Sessions.UpdateSessions(new SessionUpdate { HostedSessions = [session] });
		// The URL is built from the session id so it is unique to this session.
		var urls = new List<string> { "lnl://127.0.0.1:12000/" + session.SessionId };
		Assert.True((await host.Sessions.UpdateSessionMetadata(new CloudSessionMetadata { SessionId = session.SessionId, AccessLevel = SessionAccessLevel.Anyone, SessionURLs = urls })).IsOK);

		var uri = new Uri($"{CloudFixture.Platform.SessionScheme}:///{session.SessionId}");
		Assert.Equal("with urls", (await viewer.Sessions.GetSession(uri)).Entity.Name);
		Assert.Equal(urls, (await viewer.Sessions.GetSessionURLs(session.SessionId)).Entity);
		Assert.False((await viewer.Sessions.GetSession("S-missing")).IsOK);
	}

	[Fact]
	public async Task HostedSessionMetadataDecidesWhoSeesIt()
	{
		var (host, contact) = await Hub.Contacts(fixture);
		var stranger = await fixture.NewUser();
		var session = Session("metadata " + Guid.NewGuid());
		await host.Sessions.UpdateSessions(new SessionUpdate { HostedSessions = [session] });
		await Hub.Until(() => stranger.Sessions.TryGetInfo(session.SessionId) != null, stranger);

		// ActiveUsers comes from the metadata, so minActiveUsers: 3 matches even though the
		// session has no SessionUsers.
		var metadata = new CloudSessionMetadata { SessionId = session.SessionId, AccessLevel = SessionAccessLevel.Contacts, ActiveUsers = 3 };
		Assert.True((await host.Sessions.UpdateSessionMetadata(metadata)).IsOK);
		await Hub.Until(() => stranger.Sessions.TryGetInfo(session.SessionId) == null, stranger);
		Assert.False((await stranger.Sessions.GetSession(session.SessionId)).IsOK);
		Assert.Single((await contact.Sessions.GetSessions(name: session.Name, minActiveUsers: 3)).Entity);
		// Only the host may change the metadata; the contact's attempt fails.
		Assert.False((await contact.Sessions.UpdateSessionMetadata(metadata)).IsOK);

		// When hidden, the session drops out of the contact's listing but stays in the host's own.
		metadata.SessionHidden = true;
		await host.Sessions.UpdateSessionMetadata(metadata);
		Assert.Empty((await contact.Sessions.GetSessions(name: session.Name)).Entity);
		Assert.Single((await host.Sessions.GetSessions(name: session.Name)).Entity);
	}

	/// <summary>
	/// These listing settings restrict the cache to universe "U-verse" and reject any session named
	/// "unlisted".
	/// </summary>
	sealed class UniverseListing : ISessionListingSettings
	{
		public bool HasUniverse => true;
		public string UniverseId => "U-verse";
		public bool AcceptSession(SessionInfo info) => info.Name != "unlisted";
	}

	[Fact]
	public void CacheKeepsNewerDataAndFollowsListingSettingsAndExpiry()
	{
		// The cloud is not logged in; these calls only touch the local cache.
		var sessions = fixture.NewCloud().Sessions;
		var now = DateTime.UtcNow;
		sessions.UpdateSessionInfo(new SessionInfo("S-a") { Name = "new", LastUpdate = now });
		// "S-A" is treated as the same id as "S-a". It is one second older, so it does not replace
		// "new".
		sessions.UpdateSessionInfo(new SessionInfo("S-A") { Name = "old", LastUpdate = now.AddSeconds(-1) });
		Assert.Equal("new", sessions.TryGetInfo("s-a").Name);
		// The removal is older than the entry's LastUpdate, so it is ignored. The removal at +1
		// second is newer and takes effect.
		sessions.RemoveSession("S-a", now.AddSeconds(-1));
		Assert.NotNull(sessions.TryGetInfo("S-a"));
		sessions.RemoveSession("S-a", now.AddSeconds(1));
		Assert.Null(sessions.TryGetInfo("S-a"));

		// Entries updated 5.1 minutes ago are left out of listings and 4.9 minutes ago are kept,
		// so expiry falls between the two. S-a is already gone, so only S-fresh remains.
		sessions.UpdateSessionInfo(new SessionInfo("S-stale") { LastUpdate = now.AddMinutes(-5.1) });
		sessions.UpdateSessionInfo(new SessionInfo("S-fresh") { LastUpdate = now.AddMinutes(-4.9) });
		var listed = new List<SessionInfo>();
		sessions.GetSessions(listed);
		Assert.Equal(new[] { "S-fresh" }, listed.Select(s => s.SessionId));
		// A stale entry is replaced by a newer update for the same id. The entry then survives a
		// local removal stamped with that same time.
		sessions.UpdateSessionInfo(new SessionInfo("S-b") { LastUpdate = now.AddMinutes(-6) });
		sessions.UpdateSessionInfo(new SessionInfo("S-b") { LastUpdate = now });
		sessions.RemoveSession("S-b", now, isLocalRemoval: true);
		Assert.NotNull(sessions.TryGetInfo("S-b"));

		// Settings apply to updates made after they are set. Other universes and rejected names
		// are never cached.
		sessions.ListingSettings = new UniverseListing();
		sessions.UpdateSessionInfo(new SessionInfo("S-other") { UniverseId = "U-other", LastUpdate = now });
		sessions.UpdateSessionInfo(new SessionInfo("S-unlisted") { UniverseId = "U-verse", Name = "unlisted", LastUpdate = now });
		sessions.UpdateSessionInfo(new SessionInfo("S-mine") { UniverseId = "U-verse", LastUpdate = now });
		Assert.Equal((false, false, true), (sessions.TryGetInfo("S-other") != null, sessions.TryGetInfo("S-unlisted") != null, sessions.TryGetInfo("S-mine") != null));
	}
}
