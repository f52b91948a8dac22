/*
 * Stand-in of the cloud service: who is calling, and the common answers. The client sends
 * `Authorization: <any scheme> <userId>:<sessionToken>`; sessions issued here are not machine-bound,
 * so the token is the one POST userSessions gave out. The TOTP code comes in the `TOTP` header.
 * Errors are `{"Message": "..."}` with 400/401/403/404/409; success is 200 or 204.
 */
using System.Text.Json;
using BellaRia.Base;
using OtpNet;

namespace CloudServer;

public static class Auth
{
	public static IResult Err(int status, string message) =>
		Results.Json(new CloudMessage { Message = message }, State.Json, statusCode: status);

	public static IResult Ok(object value) => Results.Json(value, State.Json);

	/// <summary>The JSON body as T, or null when it is missing or malformed.</summary>
	public static async Task<T?> Read<T>(this HttpContext c) where T : class
	{
		try { return await JsonSerializer.DeserializeAsync<T>(c.Request.Body, State.Json); }
		catch (Exception e) when (e is JsonException or NotSupportedException) { return null; }
	}

	public static State St(this HttpContext c) => c.RequestServices.GetRequiredService<State>();

	/// <summary>Answers with f run under the state's lock.</summary>
	public static IResult Locked(this HttpContext c, Func<State, IResult> f)
	{
		var s = c.St();
		lock (s.Gate)
			return f(s);
	}

	/// <summary>The live session named by the Authorization header, or null.</summary>
	public static SessionRec? CallerSession(this HttpContext c)
	{
		var header = c.Request.Headers.Authorization.ToString();
		var value = header.Contains(' ') ? header[(header.IndexOf(' ') + 1)..] : header;
		var colon = value.IndexOf(':');
		if (colon < 0)
			return null;
		var state = c.St();
		lock (state.Gate)
		{
			var s = state.LiveSession(value[(colon + 1)..].Trim());
			return s != null && s.UserId == value[..colon].Trim() ? s : null;
		}
	}

	/// <summary>The signed-in account, or null when the request carries no valid session.</summary>
	public static Account? Caller(this HttpContext c)
	{
		var s = c.CallerSession();
		if (s == null)
			return null;
		var state = c.St();
		lock (state.Gate)
			return state.Accounts.GetValueOrDefault(s.UserId);
	}

	/// <summary>Answers 401 unless the request carries a valid session; the handler then reads c.Me().</summary>
	public static TBuilder NeedsUser<TBuilder>(this TBuilder b) where TBuilder : IEndpointConventionBuilder =>
		b.AddEndpointFilter(async (fc, next) =>
		{
			var me = fc.HttpContext.Caller();
			if (me == null)
				return Err(401, "Not signed in or session expired");
			fc.HttpContext.Items["me"] = me;
			return await next(fc);
		});

	public static Account Me(this HttpContext c) => (Account)c.Items["me"]!;

	/// <summary>403 unless the path's user id is the caller's.</summary>
	public static IResult? NotMe(this HttpContext c, string userId) =>
		c.Me().Id == userId ? null : Err(403, "Only the account's own session may do this");

	public static string? TotpHeader(this HttpContext c)
	{
		var v = c.Request.Headers["TOTP"].ToString();
		return string.IsNullOrWhiteSpace(v) ? null : v.Trim();
	}

	public static bool CheckTotp(string secretBase32, string? code) =>
		code != null && new Totp(Base32Encoding.ToBytes(secretBase32)).VerifyTotp(code, out _, VerificationWindow.RfcSpecifiedNetworkDelay);

	/// <summary>With TOTP active: a current code, or a recovery code (used up). Call under the lock.</summary>
	public static bool PassesTotp(Account a, string? code)
	{
		if (!a.TotpActive)
			return true;
		if (CheckTotp(a.TotpSecret!, code))
			return true;
		return code != null && a.RecoveryCodes.Remove(code);
	}
}
