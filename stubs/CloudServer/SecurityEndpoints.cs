/*
 * Stand-in of the cloud service: security endpoints (jobs.md A9, A10, K4; rows 25–30).
 * - TOTP: POST users/{me}/totp makes a new secret (not active yet, 409 while one is active);
 *   PATCH ?code= activates it when the code is right; DELETE needs a current code or a recovery
 *   code in the TOTP header (else 403 {"Message":"TOTP"}).
 * - One-time keys last expirationSeconds (default 1 hour); checkContact uses the key up and answers
 *   200 when the key is the owner's CheckContact key and every listed id is the owner's contact.
 * - security/allowip allows the caller's address for 10 minutes when the SecretClientAccessKey
 *   header matches the configured ClientAccessKey (403 otherwise); without a configured key every
 *   address is allowed.
 */
using System.Security.Cryptography;
using BellaRia.Base;
using OtpNet;
using static CloudServer.Auth;

namespace CloudServer;

public static class SecurityEndpoints
{
	public static void MapSecurityEndpoints(this WebApplication app)
	{
		app.MapPost("/users/{userId}/onetimekeys", (HttpContext c, string userId, string? keyUse, string? baseKeyId, int? expirationSeconds) =>
		{
			if (c.NotMe(userId) is { } denied)
				return denied;
			if (!Enum.TryParse<VerificationKeyUse>(keyUse, true, out var use) || use == VerificationKeyUse.NONE)
				return Err(400, "Invalid keyUse");
			if (expirationSeconds < 0)
				return Err(400, "Invalid expirationSeconds");
			var key = new OneTimeVerificationKey { OwnerId = userId, KeyId = OneTimeVerificationKey.GenerateId(baseKeyId ?? ""), Use = use };
			var s = c.St();
			lock (s.Gate)
				s.OneTimeKeys[key.KeyId] = (key, DateTime.UtcNow.AddSeconds(expirationSeconds is > 0 ? expirationSeconds.Value : 3600));
			return Ok(key);
		}).NeedsUser();

		app.MapPost("/users/{ownerId}/checkContact", async (HttpContext c, string ownerId) =>
		{
			var data = await c.Read<CheckContactData>();
			if (data?.VerificationKey == null || (data.OwnerId != null && data.OwnerId != ownerId))
				return Err(400, "Invalid body");
			return c.Locked(s =>
			{
				if (!s.OneTimeKeys.Remove(data.VerificationKey, out var k) || k.Key.OwnerId != ownerId
					|| k.Key.Use != VerificationKeyUse.CheckContact || k.Expire < DateTime.UtcNow)
					return Err(403, "Invalid verification key");
				var contacts = s.ContactsOf(ownerId).Where(c => c.ContactStatus == ContactStatus.Accepted).Select(c => c.ContactUserId).ToHashSet();
				var missing = (data.Contacts ?? []).Where(id => !contacts.Contains(id)).ToList();
				return missing.Count == 0 ? Results.Ok() : Err(404, "Not a contact: " + string.Join(", ", missing));
			});
		});

		app.MapPost("/users/{userId}/totp", (HttpContext c, string userId) => c.Locked(s =>
		{
			if (c.NotMe(userId) is { } denied)
				return denied;
			var a = c.Me();
			if (a.TotpActive)
				return Err(409, "TOTP is already active");
			a.TotpSecret = Base32Encoding.ToString(RandomNumberGenerator.GetBytes(20));
			a.RecoveryCodes = Enumerable.Range(0, 8).Select(_ => State.NewToken(5)).ToList();
			return Ok(new TOTP_Key { UserId = a.Id, SecretKeyBase32 = a.TotpSecret, RecoveryCodes = [.. a.RecoveryCodes] });
		})).NeedsUser();

		app.MapPatch("/users/{userId}/totp", (HttpContext c, string userId, string? code) => c.Locked(s =>
		{
			if (c.NotMe(userId) is { } denied)
				return denied;
			var a = c.Me();
			if (a.TotpActive)
				return Err(409, "TOTP is already active");
			if (a.TotpSecret == null)
				return Err(404, "No TOTP key was made, POST users/{id}/totp first");
			if (!CheckTotp(a.TotpSecret, code))
				return Err(403, "Invalid TOTP code");
			a.TotpActive = true;
			return Results.NoContent();
		})).NeedsUser();

		app.MapDelete("/users/{userId}/totp", (HttpContext c, string userId) => c.Locked(s =>
		{
			if (c.NotMe(userId) is { } denied)
				return denied;
			var a = c.Me();
			if (!a.TotpActive)
				return Err(404, "TOTP is not active");
			if (!PassesTotp(a, c.TotpHeader()))
				return Err(403, "TOTP");
			a.TotpActive = false;
			a.TotpSecret = null;
			a.RecoveryCodes.Clear();
			return Results.NoContent();
		})).NeedsUser();

		app.MapPost("/security/allowip", (HttpContext c) =>
		{
			var s = c.St();
			if (!string.IsNullOrEmpty(s.ClientAccessKey) && c.Request.Headers["SecretClientAccessKey"] != s.ClientAccessKey)
				return Err(403, "Invalid SecretClientAccessKey");
			s.AllowIp(c.Connection.RemoteIpAddress);
			return Results.NoContent();
		});
	}
}
