/*
 * Runs contact and presence scenarios against the in-process cloud service shared by the cloud
 * collection. Most tests start from Hub.Contacts, which registers two users and makes them mutual
 * contacts. A user then gets a TestStatusSource so its status changes go out, and Hub.Until pumps
 * Update on the named clients until the other side sees the change. The last two tests drive the
 * status logic directly: one feeds updates into a client's hub controller, the other compares
 * UserStatus values for dominance and expiry.
 */
using Xunit;

namespace BellaRia.Base.Tests;

[Collection("cloud")]
public class ContactsTests
{
	readonly CloudFixture fixture;

	public ContactsTests(CloudFixture fixture)
	{
		this.fixture = fixture;
	}

	[Fact]
	public async Task ContactListIsLoadedAtLoginAndTracked()
	{
		var (a, b) = await Hub.Contacts(fixture);
		// Status changes go out through the status source, so b gets one before its status is set
		// to Online.
		b.Status.StatusSource = new TestStatusSource();
		b.Status.OnlineStatus = OnlineStatus.Online;
		await Hub.Until(() => Hub.Data(a, b.CurrentUserID).CurrentStatus.OnlineStatus == OnlineStatus.Online, a, b);
		// A second client for user a signs in fresh, so its contact list can only come from what
		// login loads. ContactAdded must fire exactly once, for b.
		var again = fixture.NewCloud();
		var added = new List<string>();
		again.Contacts.ContactAdded += d => added.Add(d.UserId);
		Assert.True((await again.Session.Login(a.Session.CurrentUsername, new PasswordLogin(CloudFixture.Password), again.SecretMachineId, false, null)).IsOK);
		Assert.True(again.Contacts.ContactListLoaded);
		Assert.Equal(new[] { b.CurrentUserID }, added);
		Assert.True(again.Contacts.IsContact(b.CurrentUserID, mutuallyAccepted: true));
		// The new client must also pick up the status b already had, without b changing anything,
		// just by pumping its own Update.
		await Hub.Until(() => Hub.Data(again, b.CurrentUserID).CurrentStatus.OnlineStatus == OnlineStatus.Online, again);
		b.Status.OnlineStatus = OnlineStatus.Away;
		await Hub.Until(() => Hub.Data(again, b.CurrentUserID).CurrentStatus.OnlineStatus == OnlineStatus.Away, again, b);
		var listed = await again.Contacts.GetContacts();
		Assert.Equal((b.CurrentUserID, ContactStatus.Accepted, true), (listed.Entity.Single().ContactUserId, listed.Entity[0].ContactStatus, listed.Entity[0].IsAccepted));

		// A third user's request to a must reach both of a's signed-in clients, so each of them
		// counts one pending request.
		var c = await fixture.NewUser();
		await c.Contacts.AddContact(a.CurrentUserID, a.Session.CurrentUsername);
		await Hub.Until(() => again.Contacts.ContactRequestCount == 1 && a.Contacts.ContactRequestCount == 1, a, again);
	}

	[Fact]
	public async Task AddAcceptRemoveAndIgnoreReachBothSides()
	{
		var (a, b) = await Hub.Contacts(fixture);
		Assert.Equal(0, b.Contacts.ContactRequestCount);

		// Removing the contact from a's side leaves b's entry in place but no longer accepted,
		// which is what the next wait checks.
		await a.Contacts.RemoveContact(a.Contacts.GetContact(b.CurrentUserID));
		await Hub.Until(() => !b.Contacts.GetContact(a.CurrentUserID).IsAccepted, a, b);
		Assert.False(a.Contacts.IsContact(b.CurrentUserID));
		Assert.False(b.Contacts.IsContact(a.CurrentUserID, mutuallyAccepted: true));

		var c = await fixture.NewUser();
		await c.Contacts.AddContact(b.CurrentUserID, b.Session.CurrentUsername);
		await Hub.Until(() => b.Contacts.ContactRequestCount == 1, b, c);
		// Ignoring hides c's request on b's side without accepting it, and c's own entry stays
		// unaccepted.
		await b.Contacts.IgnoreRequest(b.Contacts.GetContact(c.CurrentUserID));
		await Hub.Until(() => b.Contacts.ContactRequestCount == 0, b, c);
		Assert.True(b.Contacts.GetContact(c.CurrentUserID).ShouldBeHidden);
		Assert.False(c.Contacts.GetContact(b.CurrentUserID).IsAccepted);
		// Adding oneself as a contact returns false.
		Assert.False(await c.Contacts.AddContact(c.CurrentUserID, "self"));
	}

	[Fact]
	public async Task StatusAndSessionOfAContactAreSeen()
	{
		var (a, b) = await Hub.Contacts(fixture);
		var source = new TestStatusSource();
		a.Status.StatusSource = source;
		a.Status.OnlineStatus = OnlineStatus.Online;
		var sessionId = "S-" + Guid.NewGuid();
		// The session is hosted first, so the service knows it when a's status names it through
		// the source's Join.
		Assert.True((await a.Sessions.UpdateSessions(new SessionUpdate { HostedSessions = [new SessionInfo(sessionId) { Name = "contact world" }] })).IsOK);
		source.Join(sessionId);
		// Join stamps a new session-change time and the next status update carries the session,
		// which b must resolve to its SessionInfo.
		await Hub.Until(() => Hub.Data(b, a.CurrentUserID).CurrentSessionInfo?.SessionId == sessionId, a, b);
		Assert.Equal(OnlineStatus.Online, Hub.Data(b, a.CurrentUserID).CurrentStatus.OnlineStatus);

		// Joining null empties the session list, so b's view must drop the session info.
		source.Join(null);
		await Hub.Until(() => Hub.Data(b, a.CurrentUserID).CurrentSessionInfo == null, a, b);
	}

	[Fact]
	public async Task OwnStatusGoesOutOnlineAwayAndInvisible()
	{
		var (a, b) = await Hub.Contacts(fixture);
		a.Status.StatusSource = new TestStatusSource();
		// Invisible is published to contacts as Offline.
		foreach (var (set, seen) in new[] { (OnlineStatus.Online, OnlineStatus.Online), (OnlineStatus.Away, OnlineStatus.Away), (OnlineStatus.Invisible, OnlineStatus.Offline) })
		{
			a.Status.OnlineStatus = set;
			await Hub.Until(() => Hub.Data(b, a.CurrentUserID).CurrentStatus.OnlineStatus == seen, a, b);
		}

		// a stranger who adds b learns nothing of b's status until b accepts
		var c = await fixture.NewUser();
		await c.Contacts.AddContact(b.CurrentUserID, b.Session.CurrentUsername);
		await Hub.Until(() => b.Contacts.GetContact(c.CurrentUserID) != null, b, c);
		b.Status.StatusSource = new TestStatusSource();
		b.Status.OnlineStatus = OnlineStatus.Online;
		await Hub.Until(() => Hub.Data(a, b.CurrentUserID).CurrentStatus.OnlineStatus == OnlineStatus.Online, a, b, c);
		// Even when b sends its status straight to c, a pending requester, c must still see b as
		// Offline after a short wait.
		await b.HubStatusController.SendStatusToUser(c.CurrentUserID);
		await Task.Delay(300);
		Assert.Equal(OnlineStatus.Offline, Hub.Data(c, b.CurrentUserID).CurrentStatus.OnlineStatus);
	}

	[Fact]
	public async Task ContactKeepsTheNewestLiveStatusOfEachUserSessionAndShowsTheDominantOne()
	{
		// No sign-in is needed here: statuses are pushed straight into the hub controller for a
		// contact added by hand.
		var cloud = fixture.NewCloud();
		var hub = cloud.HubStatusController;
		await hub.ContactAddedOrUpdated(new Contact { OwnerId = "U-me", ContactUserId = "U-friend", ContactStatus = ContactStatus.Accepted });
		var now = DateTime.UtcNow;
		UserStatus S(string session, OnlineStatus status, double minutesAgo) =>
			new() { UserId = "U-friend", UserSessionId = session, OnlineStatus = status, LastStatusChange = now.AddMinutes(-minutesAgo) };
		var data = Hub.Data(cloud, "U-friend");

		await hub.ReceiveStatusUpdate(S("phone", OnlineStatus.Away, 1));
		await hub.ReceiveStatusUpdate(S("phone", OnlineStatus.Busy, 2));
		// Within a session the newest change wins, so phone's one-minute-old Away beats its older
		// Busy. Desk's Sociable is six minutes old and already expired, so the phone status shows.
		await hub.ReceiveStatusUpdate(S("desk", OnlineStatus.Sociable, 6));
		// Updates for users who are not contacts are dropped, so no data is kept for U-stranger.
		await hub.ReceiveStatusUpdate(new UserStatus { UserId = "U-stranger", UserSessionId = "x", OnlineStatus = OnlineStatus.Online, LastStatusChange = now });
		Assert.Equal(OnlineStatus.Away, data.CurrentStatus.OnlineStatus);
		Assert.Null(Hub.Data(cloud, "U-stranger"));

		// At half a second short of five minutes old, desk's Online is live and dominant. Once it
		// expires, the phone's Away shows again and the desk entry is removed.
		await hub.ReceiveStatusUpdate(S("desk", OnlineStatus.Online, 5 - 0.5 / 60));
		Assert.Equal(OnlineStatus.Online, data.CurrentStatus.OnlineStatus);
		await Hub.Until(() => data.CurrentStatus.OnlineStatus == OnlineStatus.Away, cloud);
		Assert.Null(data.GetStatus("desk"));
	}

	[Fact]
	public void StatusDominanceAndExpiry()
	{
		var now = DateTime.UtcNow;
		// Builds a status with an age, a presence flag and an optional single current session; a
		// null status means none was set.
		UserStatus S(OnlineStatus? status, bool present = false, bool session = false, double minutesAgo = 0) => new()
		{
			OnlineStatus = status, IsPresent = present, LastStatusChange = now.AddMinutes(-minutesAgo),
			Sessions = session ? [new UserSessionMetadata()] : [], CurrentSessionIndex = session ? 0 : -1,
		};
		// Any status dominates null, and a live status beats one expired at 5.1 minutes. Online
		// beats Busy even with presence and a session, and Invisible beats no status. For equal
		// statuses, presence beats a session, and a session beats a newer status without one.
		// Offline beats an older Invisible, and nothing dominates itself.
		Assert.True(S(null).IsDominantOver(null));
		Assert.True(S(OnlineStatus.Away).IsDominantOver(S(OnlineStatus.Sociable, minutesAgo: 5.1)));
		Assert.True(S(OnlineStatus.Online).IsDominantOver(S(OnlineStatus.Busy, present: true, session: true)));
		Assert.True(S(OnlineStatus.Invisible).IsDominantOver(S(null, present: true)));
		Assert.True(S(OnlineStatus.Away, present: true).IsDominantOver(S(OnlineStatus.Away, session: true)));
		Assert.True(S(OnlineStatus.Away, session: true, minutesAgo: 1).IsDominantOver(S(OnlineStatus.Away)));
		Assert.True(S(OnlineStatus.Offline).IsDominantOver(S(OnlineStatus.Invisible, minutesAgo: 1)));
		var same = S(OnlineStatus.Online);
		Assert.False(same.IsDominantOver(same));
		Assert.False(S(OnlineStatus.Online, minutesAgo: 4.9).IsExpired);
		Assert.True(S(OnlineStatus.Online, minutesAgo: 5.1).IsExpired);
		// A local-kind timestamp 4.9 minutes old must not be expired either, whatever the
		// machine's time zone.
		Assert.False(new UserStatus { LastStatusChange = DateTime.Now.AddMinutes(-4.9) }.IsExpired);
	}
}
