/*
 * Stand-in of the cloud service: status, statistics and the small areas (jobs.md B4 credits, B5,
 * E4, K1, K2, L1, M1; rows 48–51, 55–61 and the server status endpoint). Everything is computed
 * from the kept state:
 * - GET /status: lastUpdate = time of the last answered request, responseTimeMilliseconds = how
 *   long it took.
 * - onlineStats: registered users, users with a live session, machines whose instanceOnline
 *   heartbeat is under 5 minutes old. cloudStats: the stand-in runs no background jobs, so only the
 *   capture time is set (the job counters stay null, migration figures 0).
 * - fundingStats and credits: from the funding events kept per user (current = valid now).
 */
using System.Text.Json;
using BellaRia.Base;
using static CloudServer.Auth;

namespace CloudServer;

public static class StatsEndpoints
{
	static readonly TimeSpan HeartbeatWindow = TimeSpan.FromMinutes(5);

	static FundingNumbers Numbers(List<(string User, FundingEvent Event)> events)
	{
		var usd = events.Where(e => e.Event.Currency is null or "USD" or "usd").ToList();
		var n = new FundingNumbers
		{
			TotalAmountUSD = usd.Sum(e => e.Event.Amount),
			AverageAmountUSD = usd.Count == 0 ? 0 : usd.Sum(e => e.Event.Amount) / usd.Count,
			TotalUniqueSupporters = events.Select(e => e.User).Distinct().Count(),
		};
		foreach (var g in events.GroupBy(e => (e.Event.Currency ?? "USD").ToUpperInvariant()))
			n.TotalAmountPerCurrency[g.Key] = g.Sum(e => e.Event.Amount);
		return n;
	}

	static FundingStats Stats(List<(string User, FundingEvent Event)> events) => new()
	{
		AllTiers = Numbers(events),
		PerTier = events.GroupBy(e => e.Event.TierName ?? "").ToDictionary(g => g.Key, g => Numbers(g.ToList())),
	};

	static ServiceFundingStats Service(List<(string User, FundingEvent Event)> events) => new()
	{
		Current = Stats(events.Where(e => e.Event.IsValid).ToList()),
		Historical = Stats(events),
	};

	public static void MapStatsEndpoints(this WebApplication app)
	{
		// Raw GET by the client's SafeHttpClient, which needs a Content-Length.
		app.MapGet("/status", (HttpContext c) => Results.Bytes(JsonSerializer.SerializeToUtf8Bytes(c.St().ServerStatistics(), State.Json), "application/json"));

		app.MapGet("/testing/healthcheck", () => Results.Text("Healthy"));
		app.MapGet("/testing/ping", () => Results.Text("pong"));

		app.MapPost("/stats/instanceOnline/{machineId}", (HttpContext c, string machineId) =>
		{
			var s = c.St();
			lock (s.Gate)
				s.InstanceHeartbeats[machineId] = DateTime.UtcNow;
			return Results.NoContent();
		});

		app.MapGet("/stats/onlineStats", (HttpContext c) =>
		{
			var s = c.St();
			var now = DateTime.UtcNow;
			lock (s.Gate)
				return Ok(new OnlineStats
				{
					CaptureTimestamp = now,
					RegisteredUsers = s.Accounts.Count,
					PresentUsers = s.Sessions.Values.Where(x => x.Expire > now).Select(x => x.UserId).Distinct().Count(),
					InstanceCount = s.InstanceHeartbeats.Values.Count(t => now - t < HeartbeatWindow),
				});
		});

		app.MapGet("/stats/cloudStats", () => Ok(new CloudStats { CaptureTimestamp = DateTime.UtcNow }));

		app.MapGet("/stats/fundingStats", (HttpContext c) => c.Locked(s =>
		{
			var all = s.Accounts.Values.SelectMany(a => a.Funding.Select(f => (a.Id, f))).ToList();
			return Ok(new GlobalFundingStats
			{
				LastUpdated = all.Count == 0 ? DateTime.UtcNow : all.Max(e => e.f.EventTimestamp),
				Aggregate = Service(all),
				Patreon = Service(all.Where(e => e.f is PatreonFundingEvent).ToList()),
				Stripe = Service(all.Where(e => e.f is StripeFundingEvent).ToList()),
			});
		}));

		app.MapGet("/supporters/credits/{type}", (HttpContext c, string type) =>
		{
			if (!Enum.TryParse<CreditType>(type, true, out var creditType))
				return Err(404, "No such credit type");
			return c.Locked(s => Ok(s.Accounts.Values
				.Select(a => (Account: a, Best: State.Entitlements<CreditsEntitlement>(a).Select(e => (CreditType?)e.CreditType).Max()))
				.Where(x => x.Best == creditType)
				.OrderBy(x => x.Account.Username, StringComparer.OrdinalIgnoreCase)
				.Select(x => new CreditUser { DisplayName = x.Account.Username, Username = x.Account.Username, UserId = x.Account.Id, CreditType = creditType })
				.ToList()));
		});

		app.MapGet("/publicbans/{id}", (HttpContext c, string id) =>
			c.Locked(s => Results.Text(s.PublicBans.Contains(id) ? "true" : "false")));

		app.MapGet("/owners/{ownerId}/badges/{badgeId}", (HttpContext c, string ownerId, string badgeId) =>
			c.Locked(s => s.Badges.TryGetValue((ownerId, badgeId), out var b) ? Ok(b) : Err(404, "No such badge")));

		app.MapPut("/owners/{ownerId}/badges/{badgeId}", async (HttpContext c, string ownerId, string badgeId) =>
		{
			var badge = await c.Read<BadgeDefinition>();
			if (badge == null || (badge.Id ??= badgeId) != badgeId || (badge.OwnerId ??= ownerId) != ownerId)
				return Err(400, "The badge's id and owner must match the path");
			var s = c.St();
			var me = c.Me().Id;
			lock (s.Gate)
			{
				if (!s.ActsFor(me, ownerId, admin: true))
					return Err(403, "Only the owner (or the group's admin) updates a badge");
				s.Badges[(ownerId, badgeId)] = badge;
				return Ok(badge);
			}
		}).NeedsUser();

		app.MapPost("/visits", async (HttpContext c) =>
		{
			var visit = await c.Read<Visit>();
			if (visit == null || !visit.IsValid)
				return Err(400, "Invalid visit");
			if ((visit.UserId ??= c.Me().Id) != c.Me().Id)
				return Err(403, "A visit is logged by its own user");
			var s = c.St();
			lock (s.Gate)
				s.Visits.Add(visit);
			return Results.NoContent();
		}).NeedsUser();

		app.MapGet("/universes/{universeId}", (HttpContext c, string universeId) =>
			c.Locked(s => s.Universes.TryGetValue(universeId, out var u) ? Ok(u) : Err(404, "No such universe")));
	}
}
