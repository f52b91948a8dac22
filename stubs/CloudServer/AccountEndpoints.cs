/*
 * Stand-in of the cloud service: account and session endpoints (jobs.md A1–A5, A7, A8; rows 1–8,
 * 10–15). Rules of the stand-in:
 * - Registration (POST users) finishes at once: the answer carries the new user id, the
 *   registration token and state Done. The token is what GET users/{id}/registration[/session]
 *   ask for.
 * - Login by user id, e-mail or username with a password, or with a live session token of that
 *   user. With TOTP active, a password login needs a current code (or a recovery code) in the TOTP
 *   header, else 403 {"Message":"TOTP"}. A PasswordLogin with recoveryCode (from
 *   users/requestlostpassword, sent to the outbox) sets its password as the new one.
 * - Sessions last 1 day, 30 days with rememberMe; PATCH userSessions extends the caller's session,
 *   or with updateToken=true issues a new one (the old one lives until it is logged out).
 *   DELETE userSessions/{me} ends the user's sessions, only those of secretMachineId when it is
 *   not empty, and not the caller's with keepCurrent=true.
 * - SAML2: GET /saml2/Login signs in the user given by the query parameter userId, or else the
 *   account tied to the provider (created on first use, username "saml-…"), and keeps the session
 *   under externalLogins/{loginId} for the client's poll.
 */
using System.Net;
using System.Text.Json;
using BellaRia.Base;
using static CloudServer.Auth;

namespace CloudServer;

/// <summary>What a login asks for, whichever body form it came in.</summary>
public sealed record LoginRequest(string? OwnerId, string? Email, string? Username, LoginAuthentication? Authentication, string? SecretMachineId, bool RememberMe)
{
	public static LoginRequest From(LoginCredentials c) =>
		new(c.OwnerId, c.Email, c.Username, c.Authentication, c.SecretMachineId, c.RememberMe);

	/// <summary>The legacy login body: ownerId/email/username, password, secretMachineId, rememberMe, totp.</summary>
	public static LoginRequest FromLegacy(JsonElement e)
	{
		string? Str(string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
		return new(Str("ownerId"), Str("email"), Str("username"), new PasswordLogin(Str("password")!), Str("secretMachineId"),
			e.TryGetProperty("rememberMe", out var r) && r.ValueKind == JsonValueKind.True);
	}
}

public static class AccountEndpoints
{
	/// <summary>Checks a login under the lock; on success `account` is set and null is returned.</summary>
	public static IResult? Verify(State s, LoginRequest l, string? totp, out Account? account)
	{
		account = l.OwnerId != null ? s.Accounts.GetValueOrDefault(l.OwnerId) : l.Email != null ? s.FindByEmail(l.Email) : s.FindByName(l.Username);
		if (account == null)
			return Err(403, "Invalid credentials");
		switch (l.Authentication)
		{
			case SessionTokenLogin t:
				// the session was issued after any TOTP check
				return s.LiveSession(t.SessionToken ?? "")?.UserId == account.Id ? null : Err(403, "Invalid credentials");
			case PasswordLogin p when !string.IsNullOrEmpty(p.RecoveryCode):
				if (account.LostPasswordCode != p.RecoveryCode || account.LostPasswordExpiry < DateTime.UtcNow)
					return Err(403, "Invalid recovery code");
				if (p.Password == null || !p.IsValidForRegistration)
					return Err(400, "The new password does not meet the requirements");
				if (!PassesTotp(account, totp))
					return Err(403, "TOTP");
				State.SetPassword(account, p.Password);
				account.LostPasswordCode = null;
				return null;
			case PasswordLogin p:
				if (!State.CheckPassword(account, p.Password))
					return Err(403, "Invalid credentials");
				return PassesTotp(account, totp) ? null : Err(403, "TOTP");
			default:
				return Err(400, "No password or session token given");
		}
	}

	public static void MapAccountEndpoints(this WebApplication app)
	{
		app.MapPost("/userSessions", async (HttpContext c) =>
		{
			JsonElement body;
			try { body = (await JsonDocument.ParseAsync(c.Request.Body)).RootElement; }
			catch (JsonException) { return Err(400, "Invalid body"); }
			if (body.ValueKind != JsonValueKind.Object)
				return Err(400, "Invalid body");
			var legacy = body.TryGetProperty("password", out _);
			var credentials = legacy ? null : body.Deserialize<LoginCredentials>(State.Json);
			if (!legacy && credentials == null)
				return Err(400, "Invalid body");
			var login = legacy ? LoginRequest.FromLegacy(body) : LoginRequest.From(credentials!);
			var totp = c.TotpHeader() ?? (legacy && body.TryGetProperty("totp", out var t) ? t.GetString() : null);
			return c.Locked(s =>
			{
				if (Verify(s, login, totp, out var account) is { } error)
					return error;
				var session = s.ToSession(s.NewSession(account!.Id, login.SecretMachineId, login.RememberMe, SessionLoginType.Password));
				return legacy ? Ok(session) : Ok(new UserSessionResult<UserSession> { Entity = session });
			});
		});

		app.MapPatch("/userSessions", (HttpContext c, bool? updateToken, string? secretMachineId) => c.Locked(s =>
		{
			var current = c.CallerSession()!;
			if (updateToken != true)
			{
				current.Expire = DateTime.UtcNow + current.Lifetime;
				return Ok(s.ToSession(current));
			}
			var fresh = s.NewSession(current.UserId, secretMachineId ?? current.SecretMachineId, current.RememberMe, current.LoginType);
			return Ok(s.ToSession(fresh));
		})).NeedsUser();

		app.MapDelete("/userSessions/{userId}/{token}", (HttpContext c, string userId, string token) =>
			c.Locked(s => s.Sessions.TryGetValue(token, out var x) && x.UserId == userId && s.Sessions.Remove(token)
				? Results.NoContent() : Err(404, "No such session")));

		app.MapDelete("/userSessions/{userId}", (HttpContext c, string userId, bool? keepCurrent, string? secretMachineId) =>
		{
			if (c.NotMe(userId) is { } denied)
				return denied;
			var s = c.St();
			var current = c.CallerSession()?.Token;
			lock (s.Gate)
			{
				foreach (var x in s.Sessions.Values.Where(x => x.UserId == userId).ToList())
					if (!(keepCurrent == true && x.Token == current) && (string.IsNullOrEmpty(secretMachineId) || x.SecretMachineId == secretMachineId))
						s.Sessions.Remove(x.Token);
			}
			return Results.NoContent();
		}).NeedsUser();

		app.MapGet("/externalLogins/{key}", (HttpContext c, string key) =>
			c.Locked(s => s.ExternalLogins.TryGetValue(key, out var token) && s.LiveSession(token) is { } x
				? Ok(s.ToSession(x)) : Err(404, "Not signed in yet")));

		app.MapDelete("/externalLogins/{key}", (HttpContext c, string key) =>
			c.Locked(s => s.ExternalLogins.Remove(key) ? Results.NoContent() : Err(404, "No such external login")));

		app.MapGet("/saml2/providers", (HttpContext c, string? universeId) =>
			c.Locked(s => Ok(s.Providers.Values.Select(p => p.Provider)
				.Where(p => p.RestrictToUniverseIds is not { Count: > 0 } || (universeId != null && p.RestrictToUniverseIds.Contains(universeId)))
				.ToList())));

		app.MapGet("/saml2/Login", (HttpContext c, string? samlEntityId, string? loginId, string? secretMachineId, string? userId) =>
		{
			if (string.IsNullOrEmpty(loginId))
				return Err(400, "loginId is missing");
			return c.Locked(s =>
			{
				if (samlEntityId == null || !s.Providers.TryGetValue(samlEntityId, out var provider))
					return Err(404, "Unknown identity provider");
				if (s.ExternalLogins.ContainsKey(loginId))
					return Err(409, "This loginId is already used");
				userId ??= provider.UserId;
				if (userId == null)
				{
					var username = "saml-" + State.NewToken(4);
					var tied = new Account { Id = "U-" + State.NewToken(8), Username = username, Email = username + "@saml.invalid" };
					s.Accounts[tied.Id] = tied;
					userId = provider.UserId = tied.Id;
				}
				if (!s.Accounts.TryGetValue(userId, out var account))
					return Err(404, "No such user");
				var session = s.NewSession(account.Id, secretMachineId, false, SessionLoginType.SAML2);
				s.ExternalLogins[loginId] = session.Token;
				return Results.Content($"<html><body><p>Signed in as {WebUtility.HtmlEncode(account.Username)} ({account.Id}) through {WebUtility.HtmlEncode(provider.Provider.Name)}. You can close this page.</p></body></html>", "text/html");
			});
		});

		app.MapGet("/saml2/Logout", (HttpContext c, string? userId, string? sessionToken) =>
		{
			var s = c.St();
			lock (s.Gate)
			{
				if (sessionToken == null || !s.Sessions.TryGetValue(sessionToken, out var x) || x.UserId != userId)
					return Err(404, "No such session");
				s.Sessions.Remove(sessionToken);
				foreach (var key in s.ExternalLogins.Where(p => p.Value == sessionToken).Select(p => p.Key).ToList())
					s.ExternalLogins.Remove(key);
			}
			return Results.Content("<html><body><p>Signed out. You can close this page.</p></body></html>", "text/html");
		});

		app.MapPost("/users", async (HttpContext c) =>
		{
			var req = await c.Read<RegistrationRequest>();
			if (req == null)
				return Err(400, "Invalid body");
			req.Preprocess();
			if (string.IsNullOrWhiteSpace(req.Username) || req.Username.Length > 32 || req.Username.StartsWith("U-"))
				return Err(400, "Invalid username");
			if (!req.IsEmailValid)
				return Err(400, "Invalid email");
			if (req.Password?.Password == null || !req.Password.IsValidForRegistration)
				return Err(400, "The password does not meet the requirements");
			if (!req.IsDateOfBirthValid)
				return Err(400, "Invalid date of birth");
			return c.Locked(s =>
			{
				if (s.FindByName(req.Username) != null)
					return Err(409, "Username is already taken");
				if (s.FindByEmail(req.Email) != null)
					return Err(409, "Email is already registered");
				var a = new Account { Id = "U-" + State.NewToken(8), Username = req.Username, Email = req.Email, DateOfBirth = req.DateOfBirth, PromoCode = req.PromoCode };
				State.SetPassword(a, req.Password.Password);
				s.Accounts[a.Id] = a;
				Console.WriteLine($"registered {a.Id} ({a.Username}), registration token {a.RegistrationToken}");
				return Ok(new RegistrationStatus { Id = a.Id, Token = a.RegistrationToken, State = RegistrationState.Done });
			});
		});

		app.MapGet("/users/{userId}/registration", (HttpContext c, string userId, string? token) =>
			c.Locked(s => Registered(s, userId, token, out var a) ?? Ok(new RegistrationStatus { Id = a!.Id, Token = a.RegistrationToken, State = RegistrationState.Done })));

		app.MapGet("/users/{userId}/registration/session", (HttpContext c, string userId, string? token) =>
			c.Locked(s => Registered(s, userId, token, out var a) ?? Ok(new UserSessionResult<User> { Entity = s.ToUser(a!, true) })));

		app.MapPost("/users/requestlostpassword", async (HttpContext c) =>
		{
			var user = await c.Read<User>();
			if (user?.Email == null || !ValidationHelper.IsValidEmail(user.Email))
				return Err(400, "Invalid email");
			var s = c.St();
			lock (s.Gate)
			{
				// An unknown address gets the same answer, so it does not tell which addresses exist.
				if (s.FindByEmail(user.Email) is { } a)
				{
					a.LostPasswordCode = State.NewToken(4);
					a.LostPasswordExpiry = DateTime.UtcNow.AddHours(1);
					s.Mail(a.Email, "Password recovery code", a.LostPasswordCode);
				}
			}
			return Results.NoContent();
		});

		app.MapPost("/users/requestAccountDeletion", (Delegate)((HttpContext c) => Deletion(c, true)));
		app.MapPost("/users/cancelAccountDeletion", (Delegate)((HttpContext c) => Deletion(c, false)));
	}

	static IResult? Registered(State s, string userId, string? token, out Account? account)
	{
		account = s.Accounts.GetValueOrDefault(userId);
		if (account == null)
			return Err(404, "No such registration");
		return token == account.RegistrationToken ? null : Err(403, "Invalid registration token");
	}

	static async Task<IResult> Deletion(HttpContext c, bool request)
	{
		var credentials = await c.Read<LoginCredentials>();
		if (credentials == null)
			return Err(400, "Invalid body");
		var s = c.St();
		lock (s.Gate)
		{
			if (Verify(s, LoginRequest.From(credentials), c.TotpHeader(), out var a) is { } error)
				return error;
			if (a!.DeletionRequested == request)
				return Err(409, request ? "Deletion is already requested" : "No deletion is requested");
			a.DeletionRequested = request;
			s.Mail(a.Email, request ? "Account deletion requested" : "Account deletion cancelled", a.Id);
			return Results.NoContent();
		}
	}
}
