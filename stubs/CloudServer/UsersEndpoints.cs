/*
 * Stand-in of the cloud service: users and profile endpoints (jobs.md A11, B1, B2, B4; rows 16–24).
 * Reading a user needs no session; the e-mail address is only shown to the user's own session.
 * Funding events and exit messages are what the stand-in was told through /admin (AdminEndpoints.cs).
 */
using BellaRia.Base;
using static CloudServer.Auth;

namespace CloudServer;

/// <summary>
/// Maps the user routes onto the in-memory State: lookups by name or id pass ToUser a self flag, so
/// only the caller's own account shows its e-mail, and a given banAccessKey must be an unexpired
/// AccessBans one-time key of that account. The routes for RSA keys, funding, exit messages and
/// profile return any refusal c.NotMe gives, and change data only under s.Gate.
/// </summary>
public static class UsersEndpoints
{
	public static void MapUsersEndpoints(this WebApplication app)
	{
		app.MapGet("/users", (HttpContext c, string? name, bool? exactMatch) =>
		{
			if (string.IsNullOrWhiteSpace(name))
				return Err(400, "name is missing");
			var me = c.Caller()?.Id;
			return c.Locked(s =>
			{
				if (exactMatch == true)
					return s.FindByName(name) is { } a ? Ok(s.ToUser(a, a.Id == me)) : Err(404, "No such user");
				return Ok(s.Accounts.Values.Where(a => a.Username.Contains(name.Trim(), StringComparison.OrdinalIgnoreCase))
					.OrderBy(a => a.Username, StringComparer.OrdinalIgnoreCase).Select(a => s.ToUser(a, a.Id == me)).ToList());
			});
		});

		app.MapGet("/users/{userId}", (HttpContext c, string userId, bool? byUsername, string? banAccessKey) =>
		{
			var me = c.Caller()?.Id;
			return c.Locked(s =>
			{
				var a = byUsername == true ? s.FindByName(userId) : s.Accounts.GetValueOrDefault(userId);
				if (a == null)
					return Err(404, "No such user");
				if (banAccessKey != null && !(s.OneTimeKeys.TryGetValue(banAccessKey, out var k) && k.Key.OwnerId == a.Id
					&& k.Key.Use == VerificationKeyUse.AccessBans && k.Expire > DateTime.UtcNow))
					return Err(403, "Invalid ban access key");
				return Ok(s.ToUser(a, a.Id == me));
			});
		});

		app.MapGet("/users/{userId}/rsa/{userSessionId}", (HttpContext c, string userId, string userSessionId) =>
			c.Locked(s => s.Accounts.GetValueOrDefault(userId)?.RsaKeys.GetValueOrDefault(userSessionId) is { } key ? Ok(key) : Err(404, "No such key")));

		app.MapPut("/users/{userId}/rsa/{userSessionId}", async (HttpContext c, string userId, string userSessionId) =>
		{
			if (c.NotMe(userId) is { } denied)
				return denied;
			var key = await c.Read<RSAParametersData>();
			if (key?.Modulus is not { Length: > 0 } || key.Exponent is not { Length: > 0 })
				return Err(400, "A public key needs Modulus and Exponent");
			var s = c.St();
			lock (s.Gate)
				c.Me().RsaKeys[userSessionId] = key;
			return Results.NoContent();
		}).NeedsUser();

		app.MapGet("/users/{userId}/funding/patreon", (HttpContext c, string userId) =>
			c.Locked(s => c.NotMe(userId) ?? Ok(c.Me().Funding.OfType<PatreonFundingEvent>().ToList()))).NeedsUser();

		app.MapGet("/users/{userId}/exitMessages", (HttpContext c, string userId) =>
			c.Locked(s => c.NotMe(userId) ?? Ok(c.Me().ExitMessages.ToList()))).NeedsUser();

		app.MapPut("/users/{userId}/profile", async (HttpContext c, string userId) =>
		{
			if (c.NotMe(userId) is { } denied)
				return denied;
			var profile = await c.Read<UserProfile>();
			if (profile == null)
				return Err(400, "Invalid body");
			profile.Pronouns = UserProfile.ValidateAndNormalizePronouns(profile.Pronouns, out var error);
			if (error != null)
				return Err(400, error);
			if (profile.DisplayBadges?.Count > UserProfile.MAX_DISPLAY_BADGES)
				return Err(400, $"At most {UserProfile.MAX_DISPLAY_BADGES} badges can be displayed");
			if (profile.IconUrl != null && !Uri.IsWellFormedUriString(profile.IconUrl, UriKind.Absolute))
				return Err(400, "iconUrl is not an absolute URL");
			var s = c.St();
			lock (s.Gate)
				c.Me().Profile = profile;
			return Results.NoContent();
		}).NeedsUser();
	}
}
