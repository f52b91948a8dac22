/*
 * Stand-in of the cloud service: /admin, the stand-in's own control surface for what the real
 * service learns from outside (payment providers, moderators, operators) and for the mail it would
 * send. Not part of the client's API; tests and the example use it to set things up.
 * - PUT /admin/users/{userId}                             body: {username, email, password}: an account
 *   brought over from another deployment of the service, under the id it had there (what the
 *   service's own migration does before a client copies the user's data, jobs.md N2)
 * - PUT /admin/publicbans/{userId}
 * - POST /admin/users/{userId}/funding/patreon            body: PatreonFundingEvent
 * - POST /admin/users/{userId}/exitMessages               body: ExitMessage (needs a free slot from
 *   the user's ExitMessageEntitlements)
 * - PUT /admin/universes/{universeId}                     body: Universe
 * - PUT /admin/saml2/providers                            body: SamlIdentityProvider
 * - GET /admin/outbox[?to=address]                        mails sent (recovery codes, notices)
 * - PUT /admin/vardefs, /admin/mutebans/{userId}, /admin/spectatorbans/{userId}: in
 *   VariablesEndpoints.cs and HubEndpoints.cs
 */
using BellaRia.Base;
using static CloudServer.Auth;

namespace CloudServer;

public sealed record BroughtAccount(string? Username, string? Email, string? Password);

public static class AdminEndpoints
{
	public static void MapAdminEndpoints(this WebApplication app)
	{
		var admin = app.MapGroup("/admin");

		admin.MapPut("/users/{userId}", async (HttpContext c, string userId) =>
		{
			var req = await c.Read<BroughtAccount>();
			if (IdUtil.GetOwnerType(userId) != OwnerType.User || string.IsNullOrWhiteSpace(req?.Username) || req.Password == null)
				return Err(400, "Send a username and password for a user id");
			return c.Locked(s =>
			{
				if (s.Accounts.ContainsKey(userId) || s.FindByName(req.Username) != null || s.FindByEmail(req.Email) != null)
					return Err(409, "The id, username or email is taken");
				var a = new Account { Id = userId, Username = req.Username, Email = req.Email ?? "" };
				State.SetPassword(a, req.Password);
				s.Accounts[userId] = a;
				return Results.NoContent();
			});
		});

		admin.MapPut("/publicbans/{userId}", (HttpContext c, string userId) =>
		{
			var s = c.St();
			lock (s.Gate)
			{
				if (s.Accounts.ContainsKey(userId))
					s.PublicBans.Add(userId);
			}
			return c.Notice("UserPublicBanned", userId); // 404 for an unknown user; the notice of jobs.md B5
		});

		admin.MapPost("/users/{userId}/funding/patreon", async (HttpContext c, string userId) =>
		{
			var e = await c.Read<PatreonFundingEvent>();
			if (e == null)
				return Err(400, "Send a patreon funding event");
			if (e.EventTimestamp == default)
				e.EventTimestamp = DateTime.UtcNow;
			return c.Locked(s =>
			{
				if (!s.Accounts.TryGetValue(userId, out var a))
					return Err(404, "No such user");
				a.Funding.Add(e);
				return Results.NoContent();
			});
		});

		admin.MapPost("/users/{userId}/exitMessages", async (HttpContext c, string userId) =>
		{
			var message = await c.Read<ExitMessage>();
			if (string.IsNullOrWhiteSpace(message?.Message))
				return Err(400, "Invalid exit message");
			return c.Locked(s =>
			{
				if (!s.Accounts.TryGetValue(userId, out var a))
					return Err(404, "No such user");
				if (a.ExitMessages.Count >= State.Entitlements<ExitMessageEntitlement>(a, lifetime: true).Sum(e => e.MessageCount))
					return Err(409, "No free exit message slot");
				message.MessageIndex = a.ExitMessages.Count;
				message.AddedByUserId ??= userId;
				a.ExitMessages.Add(message);
				return Ok(message);
			});
		});

		admin.MapPut("/universes/{universeId}", async (HttpContext c, string universeId) =>
		{
			var universe = await c.Read<Universe>();
			if (universe == null || (universe.Id ??= universeId) != universeId)
				return Err(400, "The universe's id must match the path");
			return c.Locked(s =>
			{
				if (universe.PrimaryGroupId != null && !s.Groups.ContainsKey(universe.PrimaryGroupId))
					return Err(404, "No such primary group");
				s.Universes[universeId] = universe;
				return Ok(universe);
			});
		});

		admin.MapPut("/saml2/providers", async (HttpContext c) =>
		{
			var provider = await c.Read<SamlIdentityProvider>();
			if (string.IsNullOrWhiteSpace(provider?.EntityId) || string.IsNullOrWhiteSpace(provider.Name))
				return Err(400, "A provider needs entityId and name");
			return c.Locked(s =>
			{
				var tied = s.Providers.GetValueOrDefault(provider.EntityId)?.UserId;
				s.Providers[provider.EntityId] = new ProviderRec { Provider = provider, UserId = tied };
				return Ok(provider);
			});
		});

		admin.MapGet("/outbox", (HttpContext c, string? to) =>
			c.Locked(s => Ok(s.Outbox.Where(m => to == null || string.Equals(m.To, to, StringComparison.OrdinalIgnoreCase)).ToList())));
	}
}
