using Microsoft.AspNetCore.Builder;
using Xunit;

namespace BellaRia.Base.Tests;

/// <summary>
/// Starts the stand-in cloud service in process on a free loopback port, and builds clients and
/// signed-in users against it.
/// </summary>
public sealed class CloudFixture : IAsyncLifetime
{
	public static readonly IPlatformProfile Platform = new PlatformProfile("BellaRia", "Bella", "BR");

	public WebApplication Server { get; private set; }
	public string BaseUrl { get; private set; }

	public async Task InitializeAsync()
	{
		Server = CloudServer.Program.Build(["--urls", "http://127.0.0.1:0"]);
		await Server.StartAsync();
		BaseUrl = Server.Urls.First().TrimEnd('/');
	}

	public async Task DisposeAsync()
	{
		// Hub connections of clients still signed in would hold a graceful stop for 30 seconds.
		using (var stop = new CancellationTokenSource(TimeSpan.FromSeconds(1)))
			await Server.StopAsync(stop.Token);
		await Server.DisposeAsync();
	}

	public BellaRiaConfig Config() => new()
	{
		ApiEndpoint = BaseUrl,
		SignalREndpoint = BaseUrl + "/hub",
		Saml2Endpoint = BaseUrl + "/saml2/",
		ServerStatusEndpoint = BaseUrl + "/status",
		Assets = new CloudflareAssetInterface { AssetsEndpoint = BaseUrl + "/db/", ThumbnailsEndpoint = BaseUrl + "/thumbnails/" },
	};

	public BellaRiaInterface NewCloud(BellaRiaConfig config = null) =>
		new(Platform, config ?? Config(), Guid.NewGuid().ToString(), Guid.NewGuid().ToString());

	public static string NewName(string prefix = "user") => prefix + "-" + Guid.NewGuid().ToString("N")[..10];

	public const string Password = "Passw0rd-Test";

	/// <summary>Registers a new user and returns a cloud signed in as that user.</summary>
	public async Task<BellaRiaInterface> NewUser(string name = null)
	{
		name ??= NewName();
		var cloud = NewCloud();
		var registration = await cloud.Users.Register(name, name + "@example.com", Password, new DateTimeOffset(1990, 1, 1, 0, 0, 0, TimeSpan.Zero));
		Assert.True(registration.IsOK, registration.Content);
		var login = await cloud.Session.Login(name, new PasswordLogin(Password), cloud.SecretMachineId, false, null);
		Assert.True(login.IsOK, login.Content);
		return cloud;
	}
}

[CollectionDefinition("cloud")]
public class CloudCollection : ICollectionFixture<CloudFixture>
{
}
