/*
 * Tests account security against the cloud: TOTP setup and removal, one-time keys that check
 * contacts, and a published session RSA key. The last test starts its own server on a free
 * loopback port with a client access key, then checks how that key and allowip gate REST calls and
 * the browser pages. All other tests use the shared fixture.
 */
using System.Net;
using System.Security.Cryptography;
using Microsoft.AspNetCore.SignalR.Client;
using OtpNet;
using Xunit;

namespace BellaRia.Base.Tests;

[Collection("cloud")]
public class SecurityTests
{
	readonly CloudFixture fixture;

	public SecurityTests(CloudFixture fixture)
	{
		this.fixture = fixture;
	}

	// A9: a wrong code does not activate; removal needs a code; afterwards a login needs none
	[Fact]
	public async Task TotpSetUpActivateAndRemove()
	{
		var name = CloudFixture.NewName();
		var cloud = await fixture.NewUser(name);
		var key = (await cloud.Security.InitializeTOTP()).Entity;
		Assert.Equal(cloud.CurrentUserID, key.UserId);
		Assert.NotEmpty(key.RecoveryCodes);
		var totp = new Totp(Base32Encoding.ToBytes(key.SecretKeyBase32));

		// A code computed for an hour ahead is not accepted, so activation is Forbidden and TOTP
		// stays off.
		Assert.Equal(HttpStatusCode.Forbidden, (await cloud.Security.ActivateTOTP(totp.ComputeTotp(DateTime.UtcNow.AddHours(1)))).State);
		Assert.True((await cloud.Security.ActivateTOTP(totp.ComputeTotp())).IsOK);
		// Removing TOTP without a code fails, and the content names TOTP as what is missing.
		Assert.Equal("TOTP", (await cloud.Security.DeactivateTOTP(null)).Content);
		Assert.True((await cloud.Security.DeactivateTOTP(totp.ComputeTotp())).IsOK);

		var other = fixture.NewCloud();
		// A fresh login with only the password now succeeds, which shows that TOTP is off.
		Assert.True((await other.Session.Login(name, new PasswordLogin(CloudFixture.Password), other.SecretMachineId, false, null)).IsOK);
	}

	// A10: a one-time key proves the owner's accepted contacts once
	[Fact]
	public async Task OneTimeKeyChecksContacts()
	{
		var cloud = await fixture.NewUser();
		var friend = await fixture.NewUser();
		var stranger = await fixture.NewUser();
		// Only friend becomes a contact; stranger does not.
		Assert.True(await cloud.Contacts.AddContact(friend.CurrentUserID, friend.Session.CurrentUsername));

		var key = (await cloud.Security.CreateKey(null, VerificationKeyUse.CheckContact, 60)).Entity;
		Assert.Equal((cloud.CurrentUserID, VerificationKeyUse.CheckContact), (key.OwnerId, key.Use));
		CheckContactData Data(string keyId, string contact) => new() { OwnerId = cloud.CurrentUserID, VerificationKey = keyId, Contacts = [contact] };

		Assert.True((await cloud.Security.CheckContact(Data(key.KeyId, friend.CurrentUserID))).Entity);
		// The key is used up by the first check, so the same check fails the second time.
		Assert.False((await cloud.Security.CheckContact(Data(key.KeyId, friend.CurrentUserID))).Entity);
		var second = (await cloud.Security.CreateKey(null, VerificationKeyUse.CheckContact)).Entity;
		// A fresh key still reports false for a user who is not a contact.
		Assert.False((await cloud.Security.CheckContact(Data(second.KeyId, stranger.CurrentUserID))).Entity);
	}

	// A11: the published key is fetched and verifies what the session signs
	[Fact]
	public async Task PublishAndFetchRsaKey()
	{
		var cloud = await fixture.NewUser();
		var reader = await fixture.NewUser();
		var sessionId = Guid.NewGuid().ToString();
		// The public key is stored for a user and a session id.
		Assert.True((await cloud.Users.UpdatePublicKey(cloud.CurrentUserID, sessionId, cloud.Security.PublicKey)).IsOK);

		var fetched = await reader.Users.GetPublicKey(cloud.CurrentUserID, sessionId);
		Assert.True(fetched.IsOK, fetched.Content);
		var hash = SHA256.HashData("status"u8);
		using var rsa = RSA.Create((RSAParameters)fetched.Entity);
		// The fetched parameters verify a hash that the session signed with SHA-256 and PKCS#1
		// v1.5 padding.
		Assert.True(rsa.VerifyHash(hash, cloud.Security.SignHash(hash), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
		// Another user cannot replace the key for that session.
		Assert.Equal(HttpStatusCode.Forbidden, (await reader.Users.UpdatePublicKey(cloud.CurrentUserID, sessionId, reader.Security.PublicKey)).State);
	}

	// K4: with a client access key the key goes on every request, and allowip opens the browser pages
	[Fact]
	public async Task AllowIpWithClientAccessKey()
	{
		// Port 0 picks a free port, and the actual address is read from Urls after start.
		await using var server = CloudServer.Program.Build(["--urls", "http://127.0.0.1:0", "--ClientAccessKey=secret-key"]);
		await server.StartAsync();
		var baseUrl = server.Urls.First().TrimEnd('/');
		var config = fixture.Config();
		config.ApiEndpoint = baseUrl;
		config.SignalREndpoint = baseUrl + "/hub";
		var page = $"{baseUrl}/saml2/Login?samlEntityId=urn:standin:idp&loginId={Guid.NewGuid():N}";
		using var browser = new HttpClient();

		// Without the key, even the health check is Forbidden.
		Assert.Equal(HttpStatusCode.Forbidden, (await fixture.NewCloud(config).Stats.HealthCheck()).State);
		config.SecretClientAccessKey = "secret-key";
		var cloud = fixture.NewCloud(config);
		Assert.True((await cloud.Stats.HealthCheck()).IsOK);
		// The key header is not added to requests for other hosts.
		Assert.False(cloud.Api.CreateRequest("https://assets.example.com/file", HttpMethod.Get).Headers.Contains("SecretClientAccessKey"));
		Assert.Equal(HttpStatusCode.Forbidden, (await browser.GetAsync(page)).StatusCode);
		await cloud.Security.EnsureIPAllowed();
		// After EnsureIPAllowed, a plain HttpClient on the same loopback address can open the page
		// without the key.
		Assert.Equal(HttpStatusCode.OK, (await browser.GetAsync(page)).StatusCode);

		var name = CloudFixture.NewName();
		Assert.True((await cloud.Users.Register(name, name + "@example.com", CloudFixture.Password, new DateTimeOffset(1990, 1, 1, 0, 0, 0, TimeSpan.Zero))).IsOK);
		Assert.True((await cloud.Session.Login(name, new PasswordLogin(CloudFixture.Password), cloud.SecretMachineId, false, null)).IsOK);
		Assert.Equal(HubConnectionState.Connected, cloud.HubConnection.State);
		await cloud.Session.Logout(true);
		// Stopping the server is limited to one second.
		using (var stop = new CancellationTokenSource(TimeSpan.FromSeconds(1)))
			await server.StopAsync(stop.Token);
	}
}
