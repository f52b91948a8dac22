using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace BellaRia.Base.Tests;

/// <summary>Helpers for tests of the hub jobs: waiting while the clouds update, and two users who are contacts.</summary>
public static class Hub
{
	/// <summary>Calls Update() on the clouds until the condition holds; fails after five seconds.</summary>
	public static async Task Until(Func<bool> condition, params BellaRiaInterface[] clouds)
	{
		var deadline = DateTime.UtcNow.AddSeconds(5);
		while (!condition())
		{
			Assert.True(DateTime.UtcNow < deadline, "Timed out waiting for the hub");
			foreach (var cloud in clouds)
				cloud.Update();
			await Task.Delay(20);
		}
	}

	/// <summary>Two new users: a adds b, b accepts the request.</summary>
	public static async Task<(BellaRiaInterface A, BellaRiaInterface B)> Contacts(CloudFixture fixture)
	{
		var a = await fixture.NewUser();
		var b = await fixture.NewUser();
		Assert.True(await a.Contacts.AddContact(b.CurrentUserID, b.Session.CurrentUsername));
		await Until(() => b.Contacts.GetContact(a.CurrentUserID)?.IsContactRequest == true, a, b);
		Assert.True(await b.Contacts.AddContact(b.Contacts.GetContact(a.CurrentUserID)));
		await Until(() => a.Contacts.IsContact(b.CurrentUserID, true) && b.Contacts.IsContact(a.CurrentUserID, true), a, b);
		return (a, b);
	}

	public static ContactData Data(BellaRiaInterface cloud, string userId)
	{
		ContactData found = null;
		cloud.Contacts.ForeachContactData(d => found = d.UserId == userId ? d : found);
		return found;
	}
}

/// <summary>A present user whose status changes go out on the next update, in the session given by Join.</summary>
public sealed class TestStatusSource : IUserStatusSource
{
	bool changed;
	string sessionId;

	public void Join(string id)
	{
		sessionId = id;
		LastSessionChangeTimestamp = DateTime.UtcNow;
	}

	public bool UpdateSessions(UserStatus status, bool forceUpdate)
	{
		var hash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(sessionId?.ToLowerInvariant() + ":" + status.UserSessionId)));
		status.Sessions = sessionId == null ? [] : [new UserSessionMetadata { SessionHash = hash, BroadcastKey = "key-" + sessionId }];
		status.CurrentSessionIndex = sessionId == null ? -1 : 0;
		return true;
	}

	public void OnlineStatusChanged(OnlineStatus status) => changed = true;
	public bool BeginUpdate() => changed && !(changed = false);
	public DateTime LastSessionChangeTimestamp { get; private set; }
	public bool LoadingOnlineStatus => false;
	public string AppVersion => "test";
	public bool IsMobile => false;
	public UserSessionType SessionType => UserSessionType.GraphicalClient;
	public bool IsUserPresent => true;
	public DateTime LastPresenceTimestamp => DateTime.UtcNow;
	public OutputDevice? OutputDevice => null;
	public void SignIn() { }
	public Task SignOut() => Task.CompletedTask;
	public void FinishUpdate() { }
}
