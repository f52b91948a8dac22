/*
 * Stand-in of the cloud service that BellaRia.Base talks to (the service itself is not ours): a
 * minimal-API server that keeps everything in memory and listens on loopback only.
 * Start: dotnet run --project stubs/CloudServer -- --urls http://127.0.0.1:5080
 * The API answers under /api and at the root alike (ApiEndpoint http://127.0.0.1:5080/api); the
 * SAML2 pages are http://127.0.0.1:5080/saml2/Login|Logout, the status endpoint is /status.
 * Option (command line --ClientAccessKey=abc, or environment): ClientAccessKey; when set, every
 * API request (not the asset downloads under /db/ and /thumbnails/, which stand for the CDN) must
 * carry it in the SecretClientAccessKey header, and the SAML2 pages only answer an address that
 * called security/allowip.
 */
using System.Diagnostics;
using System.Net;

namespace CloudServer;

public static class Program
{
	public static void Main(string[] args) => Build(args).Run();

	/// <summary>Builds the stand-in with its areas mapped; the caller starts it (tests do so in process).</summary>
	public static WebApplication Build(string[] args)
	{
		var builder = WebApplication.CreateBuilder(args);
		var urls = builder.Configuration["urls"];
		if (string.IsNullOrWhiteSpace(urls))
			builder.WebHost.UseUrls(urls = "http://127.0.0.1:5080");
		foreach (var url in urls.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
		{
			var host = new Uri(url.Replace("*", "any").Replace("+", "any")).Host;
			if (host != "localhost" && !(IPAddress.TryParse(host.Trim('[', ']'), out var ip) && IPAddress.IsLoopback(ip)))
				throw new ArgumentException($"The stand-in listens on loopback only, not on {url}");
		}

		builder.Logging.AddFilter("Microsoft", LogLevel.Warning).AddFilter("Microsoft.Hosting.Lifetime", LogLevel.Information);
		builder.Services.AddSingleton<State>();
		builder.Services.ConfigureHttpJsonOptions(o => State.Configure(o.SerializerOptions));
		builder.Services.AddSignalR().AddMessagePackProtocol();

		var app = builder.Build();
		var state = app.Services.GetRequiredService<State>();
		state.ClientAccessKey = app.Configuration["ClientAccessKey"];

		app.UsePathBase("/api");
		app.UseRouting();
		app.Use(async (ctx, next) =>
		{
			var path = ctx.Request.Path.Value ?? "";
			var browserPage = path.StartsWith("/saml2/Log", StringComparison.OrdinalIgnoreCase);
			if (!string.IsNullOrEmpty(state.ClientAccessKey) && path != "/status" && !path.StartsWith("/admin") && !path.StartsWith("/db/") && !path.StartsWith("/thumbnails/"))
			{
				var ipAllowed = state.IsIpAllowed(ctx.Connection.RemoteIpAddress);
				if (browserPage ? !ipAllowed : ctx.Request.Headers["SecretClientAccessKey"] != state.ClientAccessKey)
				{
					await Auth.Err(403, browserPage ? "This address is not allowed, call security/allowip first" : "Invalid SecretClientAccessKey").ExecuteAsync(ctx);
					return;
				}
			}
			var watch = Stopwatch.StartNew();
			await next(ctx);
			state.RecordResponse(watch.ElapsedMilliseconds);
		});

		app.MapAccountEndpoints();
		app.MapAdminEndpoints();
		app.MapAssetEndpoints();
		app.MapContactsEndpoints();
		app.MapGroupsEndpoints();
		app.MapHubEndpoints();
		app.MapMessagesEndpoints();
		app.MapMigrationEndpoints();
		app.MapNetworkNodesEndpoints();
		app.MapRecordsEndpoints();
		app.MapSecurityEndpoints();
		app.MapSessionsEndpoints();
		app.MapStatsEndpoints();
		app.MapUsersEndpoints();
		app.MapVariablesEndpoints();
		app.MapFallback(() => Auth.Err(404, "No such endpoint"));
		return app;
	}
}
