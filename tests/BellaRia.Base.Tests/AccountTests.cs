/*
 * Integration tests of the account calls of BellaRiaInterface, each run against the server held by
 * the shared CloudFixture of the "cloud" collection. Most tests register a user under a fresh name
 * with NewUser, then open a second, signed-out client with NewCloud, so each test's accounts and
 * sessions stay its own. Results are checked in three ways: through the client's state, through
 * the returned status and content, and through the fixture's views of the server. IsLive tells
 * whether a session token still works, and Outbox lists the mails sent to an address.
 */
using System.Net;
using OtpNet;
using Xunit;

namespace BellaRia.Base.Tests;

[Collection("cloud")]
public class AccountTests
{
	readonly CloudFixture fixture;

	public AccountTests(CloudFixture fixture)
	{
		this.fixture = fixture;
	}

	/// <summary>
	/// Signs in with the client's own SecretMachineId and false as the fourth argument. totp stays
	/// null unless a code is given, which only the TOTP test does.
	/// </summary>
	static Task<CloudResult<UserSessionResult<UserSession>>> Login(BellaRiaInterface cloud, string credential, LoginAuthentication auth, string totp = null) =>
		cloud.Session.Login(credential, auth, cloud.SecretMachineId, false, totp);

	[Fact]
	public async Task RegisterLoginAndLogout()
	{
		var name = CloudFixture.NewName();
		var cloud = await fixture.NewUser(name);
		Assert.Equal(name, cloud.Session.CurrentUsername);
		// User ids begin with "U-", and the storage is owned by that id right after registration.
		Assert.StartsWith("U-", cloud.CurrentUserID);
		Assert.Equal(cloud.CurrentUserID, cloud.Storage.CurrentStorage.OwnerId);
		Assert.True(cloud.Contacts.ContactListLoaded);

		// Logout clears both the cached user and the session on the client.
		await cloud.Session.Logout(true);
		Assert.Null(cloud.Session.CurrentUser);
		Assert.Null(cloud.Session.CurrentSession);
	}

	// A1: the credential is read as a user id, an e-mail address or a username
	[Theory]
	[InlineData("id")]
	[InlineData("email")]
	[InlineData("username")]
	public async Task LoginByEachCredentialKind(string kind)
	{
		var name = CloudFixture.NewName();
		var first = await fixture.NewUser(name);
		// The e-mail login only succeeds if NewUser registered this address, the same one Outbox
		// is read under in the other tests.
		var credential = kind switch { "id" => first.CurrentUserID, "email" => name + "@example.com", _ => name };
		var cloud = fixture.NewCloud();
		var result = await Login(cloud, credential, new PasswordLogin(CloudFixture.Password));
		Assert.True(result.IsOK, result.Content);
		Assert.Equal(first.CurrentUserID, cloud.CurrentUserID);
		Assert.Equal(name, cloud.Session.CurrentUsername);
	}

	[Theory]
	[InlineData(true, "Wrong-Passw0rd")]
	[InlineData(false, CloudFixture.Password)]
	public async Task LoginIsRefusedForAWrongPasswordOrUnknownUser(bool registered, string password)
	{
		var name = CloudFixture.NewName();
		if (registered)
			await fixture.NewUser(name);
		var cloud = fixture.NewCloud();
		var result = await Login(cloud, name, new PasswordLogin(password));
		// A wrong password and an unknown name give the same 403 and content, so the answer does
		// not show whether the name exists.
		Assert.Equal((HttpStatusCode.Forbidden, "Invalid credentials"), (result.State, result.Content));
		Assert.Null(cloud.Session.CurrentSession);
	}

	// A1 + A9: with TOTP active a login fails with the reason "TOTP", then succeeds with a code
	[Fact]
	public async Task LoginWithTotpNeedsTheCode()
	{
		var name = CloudFixture.NewName();
		var owner = await fixture.NewUser(name);
		// InitializeTOTP hands back the secret, OtpNet's Totp computes the current code from it,
		// and activation takes such a code.
		var key = (await owner.Security.InitializeTOTP()).Entity;
		var totp = new Totp(key.SecretKey);
		Assert.True((await owner.Security.ActivateTOTP(totp.ComputeTotp())).IsOK);

		var cloud = fixture.NewCloud();
		// Without a code the refusal content is "TOTP" and no session is made; the same client
		// then retries with a code.
		var refused = await Login(cloud, name, new PasswordLogin(CloudFixture.Password));
		Assert.Equal("TOTP", refused.Content);
		Assert.Null(cloud.Session.CurrentSession);
		var result = await Login(cloud, name, new PasswordLogin(CloudFixture.Password), totp.ComputeTotp());
		Assert.True(result.IsOK, result.Content);
		Assert.Equal(owner.CurrentUserID, cloud.CurrentUserID);
	}

	// A2: the browser stand-in is an `xdg-open` first on PATH, which .NET runs for UseShellExecute
	[Fact]
	public async Task Saml2LoginAndLogoutThroughTheBrowser()
	{
		var dir = Directory.CreateTempSubdirectory("browser");
		var script = Path.Combine(dir.FullName, "xdg-open");
		File.WriteAllText(script, "#!/bin/sh\nexec curl -s -o /dev/null \"$1\"\n");
		if (!OperatingSystem.IsWindows())
			File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
		var path = Environment.GetEnvironmentVariable("PATH");
		Environment.SetEnvironmentVariable("PATH", dir.FullName + ":" + path);
		try
		{
			var cloud = fixture.NewCloud();
			// With a 1 s token the call is expected to give false rather than throw, and the 30 s
			// call after it is expected to complete.
			using (var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(1)))
				Assert.False(await cloud.Session.LoginSaml2("urn:standin:idp", cloud.SecretMachineId, cancel.Token));
			using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
			Assert.True(await cloud.Session.LoginSaml2("urn:standin:idp", cloud.SecretMachineId, timeout.Token));
			var session = cloud.Session.CurrentSession;
			Assert.Equal(SessionLoginType.SAML2, session.OriginalLoginType);
			Assert.StartsWith("saml-", cloud.Session.CurrentUsername);

			await cloud.Session.Logout(true);
			// Eventually re-checks, so the token may stay live for a while after Logout returns.
			Assert.True(await CloudAdmin.Eventually(() => !fixture.IsLive(session.SessionToken)));
		}
		finally
		{
			Environment.SetEnvironmentVariable("PATH", path);
			dir.Delete(true);
		}
	}

	// A3
	[Fact]
	public async Task LogoutOtherDevicesThenLogout()
	{
		var name = CloudFixture.NewName();
		var cloud = await fixture.NewUser(name);
		var other = fixture.NewCloud();
		// The second device signs in with true as the fourth argument, unlike the Login helper.
		Assert.True((await other.Session.Login(name, new PasswordLogin(CloudFixture.Password), other.SecretMachineId, true, null)).IsOK);

		// LogoutAll ends the other device's session, which then gets 401, while this client's own
		// session keeps working.
		Assert.True((await cloud.Session.LogoutAll(true, "")).IsOK);
		Assert.Equal(HttpStatusCode.Unauthorized, (await other.Storage.UpdateCurrentUserStorage()).State);
		Assert.True((await cloud.Storage.UpdateCurrentUserStorage()).IsOK);

		var token = cloud.Session.CurrentSession.SessionToken;
		await cloud.Session.Logout(true);
		Assert.Null(cloud.Session.CurrentSession);
		Assert.False(fixture.IsLive(token));
	}

	// A4: the old session of this machine is logged out, the fresh token signs in
	[Fact]
	public async Task ExtendSessionAndRefreshToken()
	{
		var cloud = await fixture.NewUser();
		var old = cloud.Session.CurrentSession.SessionToken;
		// ExtendSession(false) keeps the token. With true and the machine id it issues a new one,
		// the old one stops working, and the new one signs in a second client through
		// SessionTokenLogin.
		Assert.True((await cloud.Session.ExtendSession(false)).IsOK);
		Assert.Equal(old, cloud.Session.CurrentSession.SessionToken);

		Assert.True((await cloud.Session.ExtendSession(true, cloud.SecretMachineId)).IsOK);
		var fresh = cloud.Session.CurrentSession.SessionToken;
		Assert.NotEqual(old, fresh);
		Assert.True((await cloud.Storage.UpdateCurrentUserStorage()).IsOK);
		Assert.False(fixture.IsLive(old));
		var other = fixture.NewCloud();
		Assert.True((await Login(other, cloud.CurrentUserID, new SessionTokenLogin(fresh))).IsOK);
	}

	// A5
	[Fact]
	public async Task RegisterAndFinishRegistration()
	{
		var name = CloudFixture.NewName();
		var cloud = fixture.NewCloud();
		// The answer carries an id and a token, and status and session are fetched with that pair.
		// The state is already Done right after Register, and a token that does not match gets
		// 403.
		var registration = await cloud.Users.Register(name, name + "@example.com", CloudFixture.Password, new DateTimeOffset(1990, 5, 1, 0, 0, 0, TimeSpan.Zero));
		Assert.True(registration.IsOK, registration.Content);
		var (id, token) = (registration.Entity.Id, registration.Entity.Token);

		var status = await cloud.Users.GetRegistrationStatus(id, token);
		Assert.Equal((id, RegistrationState.Done), (status.Entity.Id, status.Entity.State));
		var session = await cloud.Users.GetRegisteredSession(id, token);
		Assert.Equal((id, name), (session.Entity.Entity.Id, session.Entity.Entity.Username));
		Assert.Equal(HttpStatusCode.Forbidden, (await cloud.Users.GetRegisteredSession(id, "wrong")).State);
	}

	[Theory]
	[InlineData("taken", HttpStatusCode.Conflict)]
	[InlineData("bad-email", HttpStatusCode.BadRequest)]
	[InlineData("weak-password", HttpStatusCode.BadRequest)]
	public async Task RegistrationIsRefused(string fault, HttpStatusCode expected)
	{
		// Each case changes one input: an existing name gives 409, while an address without '@' or
		// the password "abc" gives 400. The e-mail uses a second NewName, so in the "taken" case
		// only the name collides.
		var name = CloudFixture.NewName();
		if (fault == "taken")
			await fixture.NewUser(name);
		var email = fault == "bad-email" ? "no-address" : CloudFixture.NewName() + "@example.com";
		var password = fault == "weak-password" ? "abc" : CloudFixture.Password;
		var result = await fixture.NewCloud().Users.Register(name, email, password, new DateTimeOffset(1990, 5, 1, 0, 0, 0, TimeSpan.Zero));
		Assert.Equal(expected, result.State);
	}

	// A6: a change made elsewhere reaches CurrentUser through the scheduled update
	[Fact]
	public async Task RefreshOwnUser()
	{
		var name = CloudFixture.NewName();
		var cloud = await fixture.NewUser(name);
		var other = fixture.NewCloud();
		await Login(other, name, new PasswordLogin(CloudFixture.Password));
		// The change goes through a raw PUT on the other client, so this client can only learn of
		// it from the server.
		Assert.True((await other.Api.PUT($"users/{other.CurrentUserID}/profile", new UserProfile { Tagline = "changed elsewhere" })).IsOK);

		var updated = new TaskCompletionSource<User>();
		// The handler is attached before the update is scheduled and Update runs, so the event
		// cannot be missed; the wait is capped at 10 s.
		cloud.Session.UserUpdated += u => updated.TrySetResult(u);
		cloud.Session.ScheduleUpdateCurrentUserInfo();
		cloud.Update();
		var user = await updated.Task.WaitAsync(TimeSpan.FromSeconds(10));
		Assert.Equal("changed elsewhere", user.Profile.Tagline);
		// The user passed to the event is the same object CurrentUser now holds.
		Assert.Same(user, cloud.CurrentUser);
	}

	// A7: the mailed code sets a new password at login
	[Fact]
	public async Task LostPasswordCodeSetsANewPassword()
	{
		var name = CloudFixture.NewName();
		await fixture.NewUser(name);
		var cloud = fixture.NewCloud();
		Assert.True((await cloud.Users.RequestRecoveryCode(name + "@example.com")).IsOK);
		// The last mail to the address carries the recovery code as its whole body.
		var code = (await fixture.Outbox(name + "@example.com")).Last().Body;

		// A password login with RecoveryCode set signs in and makes the given password the new
		// one, after which the old password is refused.
		var result = await Login(cloud, name, new PasswordLogin("N3w-Passw0rd!") { RecoveryCode = code });
		Assert.True(result.IsOK, result.Content);
		Assert.False((await Login(fixture.NewCloud(), name, new PasswordLogin(CloudFixture.Password))).IsOK);
	}

	// A8
	[Fact]
	public async Task RequestAndCancelAccountDeletion()
	{
		var name = CloudFixture.NewName();
		var cloud = await fixture.NewUser(name);
		LoginCredentials With(string password) => LoginCredentials.FromCredentialAuto(name, new PasswordLogin(password));

		Assert.Equal(HttpStatusCode.Forbidden, (await cloud.Users.RequestAccountDeletion(With("Wrong-Passw0rd"), null)).State);
		Assert.True((await cloud.Users.RequestAccountDeletion(With(CloudFixture.Password), null)).IsOK);
		Assert.True((await cloud.Users.CancelAccountDeletion(With(CloudFixture.Password), null)).IsOK);
		// Cancelling a second time gives 409.
		Assert.Equal(HttpStatusCode.Conflict, (await cloud.Users.CancelAccountDeletion(With(CloudFixture.Password), null)).State);
		// Exactly two mails arrive, in this order, and the refused request and the refused cancel
		// send none.
		Assert.Equal(["Account deletion requested", "Account deletion cancelled"], (await fixture.Outbox(name + "@example.com")).Select(m => m.Subject));
	}
}
