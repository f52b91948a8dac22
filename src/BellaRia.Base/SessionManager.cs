/*
 * Tracks the signed-in user and session, builds the authorization header from the session token,
 * and runs login, periodic renewal and logout against the cloud API. Login (structured or legacy
 * dictionary form) and LoginSaml2 both end in ActivateSession. ActivateSession installs the RSA
 * crypto data, sets session and user, fetches user info and storage, then calls Cloud.Login.
 * Update is polled to run scheduled user-info refreshes and an hourly ExtendSession call, which
 * also requests a new token every twelve hours. Logout begins Cloud's logout, deletes the server
 * session when needed, clears local state and resets modules.
 */
using Elements.Core;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace BellaRia.Base;

public class SessionManager : BellaRiaModule
{
	public static readonly TimeSpan SESSION_EXTEND_INTERVAL = TimeSpan.FromHours(1);
	public static readonly TimeSpan TOKEN_UPDATE_INTERVAL = TimeSpan.FromHours(12);

	public event Action<UserSession> SessionChanged;
	public event Action<User> UserUpdated;
	// Use this instead of normal events for async support
	public event Action<List<Task>> OnFinalizeSession;

	/// <summary>
	/// Set when the session token changes or an extension is sent; Update compares it against
	/// SESSION_EXTEND_INTERVAL.
	/// </summary>
	DateTime _lastSessionUpdate;
	/// <summary>
	/// Set on activation and on each successful extension; decides whether the next extension asks
	/// for a new token.
	/// </summary>
	DateTime _lastTokenRefresh;
	bool _updateCurrentUserInfo;
	/// <summary>
	/// Guards the session setter and Update's timing check so they don't interleave.
	/// </summary>
	object _sessionLock = new();
	string _saml2Endpoint;
	bool _useLegacyLogin;

	public DateTime InitialSessionActivationTime { get; private set; }

	public User CurrentUser
	{
		get => _currentUser;
		set
		{
			// Assigning the same value again raises no UserUpdated event.
			if (value == _currentUser)
				return;
			_currentUser = value;
			UserUpdated?.Invoke(_currentUser);
		}
	}

	public string CurrentUsername => CurrentUser?.Username;

	public UserSession CurrentSession
	{
		get => _currentSession;
		private set
		{
			if (value == _currentSession)
				return;

			lock (_sessionLock)
			{
				// check if session have been changed
				if (_currentSession?.SessionToken != value?.SessionToken)
					_lastSessionUpdate = DateTime.UtcNow;

				_currentSession = value;
				if (value == null)
					_currentAuthenticationHeader = null;
				else
				{
					// For machine-bound sessions the header carries a token derived from the
					// session token plus this machine's secret id and UID, not the raw token.
					string token = value.SessionToken;
					if (value.IsMachineBound)
					{
						token = CryptoHelper.HashIDToToken(token, Cloud.SecretMachineId + Cloud.UID);
					}
					// The header value has the form "userId:token" under the platform's auth
					// scheme.
					_currentAuthenticationHeader = new AuthenticationHeaderValue(Platform.AuthScheme, $"{value.UserId}:{token}");
				}

				// A throwing handler is logged and swallowed, so the new session stays assigned.
				try
				{
					SessionChanged?.Invoke(_currentSession);
				}
				catch (Exception ex)
				{
					UniLog.Error($"Exception in SessionChanged. CurrentSession: {CurrentSession}.\n{ex}");
				}
			}
		}
	}

	internal AuthenticationHeaderValue AuthenticationHeader => _currentAuthenticationHeader;

	UserSession _currentSession;
	User _currentUser;
	AuthenticationHeaderValue _currentAuthenticationHeader;

	public SessionManager(BellaRiaInterface cloud, string saml2Endpoint, bool useLegacyLogin) : base(cloud)
	{
		_saml2Endpoint = saml2Endpoint;
		_useLegacyLogin = useLegacyLogin;
	}

	public void ScheduleUpdateCurrentUserInfo()
	{
		_updateCurrentUserInfo = true;
	}

	/// <summary>
	/// Updates internal var only if current user
	/// </summary>
	public async Task<CloudResult<User>> UpdateCurrentUserInfo()
	{
		// The fetched user is applied only when the call succeeded, a current user exists and its
		// id still matches, so a reply arriving after logout or a user switch changes nothing.
		if (CurrentUserID == null) throw new Exception("No current user!");
		var infoResult = await Cloud.Users.GetUser(CurrentUserID).ConfigureAwait(false);
		var info = infoResult.Entity;
		if (infoResult.IsOK && CurrentUser != null)
		{
			if (CurrentUserID == info.Id)
			{
				CurrentUser = info;
			}
		}
		return infoResult;
	}

	public async Task<CloudResult<UserSessionResult<UserSession>>> Login(
		string credential,
		LoginAuthentication authentication,
		string secretMachineId,
		bool rememberMe,
		string totp)
	{
		// An existing session is logged out as non-manual before a new login starts.
		if (CurrentSession != null)
			await Logout(false);

		var credentials = LoginCredentials.FromCredentialAuto(credential, authentication);
		credentials.SecretMachineId = secretMachineId;
		credentials.RememberMe = rememberMe;
		credentials.MachineBound = true;

		// Key generation runs in parallel with the login request and is awaited only on success.
		var cryptoDataTask = SecurityManager.GenerateCryptoData();

		CloudResult<UserSessionResult<UserSession>> result;
		if (_useLegacyLogin)
		{
			// The legacy path requires a PasswordLogin; other authentication kinds fail the cast.
			var headers = GenerateLegacyLogin(credential, ((PasswordLogin)authentication).Password, secretMachineId, rememberMe, totp);
			var legacy = await Api.POST<UserSession>("userSessions", headers, totp: totp).ConfigureAwait(false);
			// Wraps the bare session in the same result shape the non-legacy path returns.
			result = new CloudResult<UserSessionResult<UserSession>>(new UserSessionResult<UserSession> { Entity = legacy.Entity }, legacy);
		}
		else
		{
			result = await Api.POST<UserSessionResult<UserSession>>("userSessions", credentials, totp: totp).ConfigureAwait(false);
		}

		if (result.IsOK)
		{
			Cloud.ProcessUserSessionResult(result.Entity);
			var session = result.Entity.Entity;
			var cryptoData = await cryptoDataTask.ConfigureAwait(false);
			await ActivateSession(session, cryptoData).ConfigureAwait(false);
		}
		else if (result.Content != "TOTP")
		{
			UniLog.Warning("Error logging in: " + result.State + "\n" + result.Content);
		}
		if (!result.IsOK)
			_ = cryptoDataTask.ContinueWith(t => t.Result.provider.Dispose(), TaskContinuationOptions.OnlyOnRanToCompletion);
		return result;
	}

	Dictionary<string, object> GenerateLegacyLogin(string credential, string password, string secretMachineId, bool rememberMe = false, string totp = null)
	{
		if (CurrentSession != null)
			throw new InvalidOperationException("Cannot use legacy login when already logged in");

		var data = new Dictionary<string, object>();
		// Example: "U-…" is sent as ownerId, a valid email as email, anything else as username.
		if (credential.StartsWith("U-"))
		{
			data.Add("ownerId", credential);
		}
		else if (ValidationHelper.IsValidEmail(credential))
		{
			data.Add("email", credential);
		}
		else
		{
			data.Add("username", credential);
		}
		data.Add("password", password);
		data.Add("secretMachineId", secretMachineId);
		data.Add("rememberMe", rememberMe);
		data.Add("uniqueDeviceID", Cloud.UID);
		if (!string.IsNullOrEmpty(totp))
			data.Add("totp", totp);
		return data;
	}

	public async Task ActivateSession(UserSession session, CryptoData cryptoData)
	{
		// Both timestamps restart, so the first extension comes an hour after activation and the
		// first token refresh twelve hours after.
		InitialSessionActivationTime = DateTime.UtcNow;
		_lastTokenRefresh = DateTime.UtcNow;

		// Crypto data is installed before the session is set, so the public key is already in
		// place when SessionChanged fires.
		Cloud.Security.ActivateSession(cryptoData);
		CurrentSession = session;
		// This user has only the id until UpdateCurrentUserInfo fills it in; being non-null is
		// what lets that update apply.
		CurrentUser = new User { Id = CurrentSession.UserId };

		// Get initial session data
		await Task.WhenAll(UpdateCurrentUserInfo(), Cloud.Storage.UpdateCurrentUserStorage()).ConfigureAwait(false);

		await Cloud.Login().ConfigureAwait(false);
	}

	public async Task FinalizeSession()
	{
		// Each subscriber adds its own task to the list, and all of them are awaited together; an
		// empty list finishes at once.
		List<Task> tasks = new();
		OnFinalizeSession?.Invoke(tasks);
		if (tasks.Count > 0)
			await Task.WhenAll(tasks).ConfigureAwait(false);
	}

	public async Task Logout(bool isManual)
	{
		// Finalize the session
		await Cloud.BeginLogout(isManual).ConfigureAwait(false);

		Task legacyLogoutTask = null;

		if (CurrentSession != null)
		{
			// Delete the session if remeber is disabled ot manual logout
			if (!CurrentSession.RememberMe || isManual || CurrentSession.LogoutUrl != null || CurrentSession.LogoutUrlClientSide)
			{
				// These values are captured because CurrentSession is cleared below before the
				// background task may run.
				var userId = CurrentSession.UserId;
				var sessionToken = CurrentSession.SessionToken;
				var session = CurrentSession;
				legacyLogoutTask = Task.Run(async () =>
				{
					// SAML2 sessions with client-side logout open the browser logout page; all
					// others delete the session on the server.
					if (session.OriginalLoginType == SessionLoginType.SAML2 && session.LogoutUrlClientSide)
					{
						await LogoutSaml2(session).ConfigureAwait(false);
					}
					else
					{
						await Api.DELETE($"userSessions/{userId}/{sessionToken}").ConfigureAwait(false);
					}
				});
			}
		}

		// Reset current session to none
		CurrentSession = null;
		// Local state is cleared and modules are reset before the deletion is awaited, and
		// CompleteLogout runs only after the deletion finishes.
		CurrentUser = null;
		Cloud.ResetModules();

		if (legacyLogoutTask != null)
			await legacyLogoutTask.ConfigureAwait(false);

		Cloud.CompleteLogout(isManual);
	}

	internal void Update()
	{
		if (_updateCurrentUserInfo)
		{
			// The flag is cleared only once a user id exists, so a scheduled refresh waits until
			// someone is logged in.
			if (CurrentUserID != null)
			{
				_updateCurrentUserInfo = false;
				Task.Run(UpdateCurrentUserInfo);
			}
		}

		lock (_sessionLock)
		{
			if (CurrentSession != null)
			{
				// Example: with activation at 09:00, the first Update after 10:00 sends an
				// extension with updateToken false; from 21:00 on, updateToken is true.
				if (DateTime.UtcNow - _lastSessionUpdate >= SESSION_EXTEND_INTERVAL)
				{
					// Update token only every couple hours
					var updateToken = false;
					if (DateTime.UtcNow - _lastTokenRefresh >= TOKEN_UPDATE_INTERVAL)
					{
						updateToken = true;
					}

					// Extend session lifetimes

					// Not waiting on this to finish as we always throtle new login attempts
					Task.Run(async () => { return await ExtendSession(updateToken, Cloud.SecretMachineId).ConfigureAwait(false); });

					// The timestamp moves forward at once, so a failed extension isn't retried
					// until another hour passes.
					_lastSessionUpdate = DateTime.UtcNow;
				}
			}
		}
	}

	public Task<CloudResult> LogoutAll(bool keepCurrent, string secretMachineId)
	{
		return Api.DELETE($"userSessions/{CurrentUserID}?keepCurrent={keepCurrent}&secretMachineId={Uri.EscapeDataString(secretMachineId)}");
	}

	public Task<CloudResult<UserSession>> GetExternalLogin(string key)
	{
		return Api.GET<UserSession>($"externalLogins/" + key);
	}

	public Task<CloudResult> DeleteExternalLogin(string key)
	{
		return Api.DELETE($"externalLogins/" + key);
	}

	public async Task<CloudResult> ExtendSession(bool updateToken = true, string secretMachineId = null)
	{
		// A null machine id (the default) means this machine.
		var result = await Api.PATCH<UserSession>($"userSessions?updateToken={updateToken}&secretMachineId={Uri.EscapeDataString(secretMachineId ?? Cloud.SecretMachineId)}");
		// On success the returned session replaces the current one and rebuilds the header. The
		// hub then reconnects and listeners are told. Finally, other sessions for this machine are
		// deleted while the current one is kept.
		if (result.IsOK && result.Entity != null)
		{
			_lastTokenRefresh = DateTime.UtcNow;
			UniLog.Log($"Extended & updated session token.");
			CurrentSession = result.Entity;
			await Cloud.ConnectToHub("SessionTokenRefresh for " + CurrentSession.UserId).ConfigureAwait(false);
			await Cloud.OnSessionTokenRefresh().ConfigureAwait(false);
			UniLog.Log("Logging out existing sessions for this machine");

			await LogoutAll(true, Cloud.SecretMachineId).ConfigureAwait(false);
		}
		else if (!result.IsOK)
			UniLog.Log($"Failed to extend & update session token: {result?.ToString()}");
		return result;
	}

	public async Task<bool> LoginSaml2(string samlEntityId, string secretMachineId, CancellationToken cancellationToken)
	{
		await Cloud.Security.EnsureIPAllowed().ConfigureAwait(false);

		// A random login id ties the browser sign-in to the polling below.
		var loginId = CryptoHelper.GenerateReadableCryptoToken(32);

		var cryptoDataTask = SecurityManager.GenerateCryptoData();

		// Shell execute opens the SAML login URL in the system's default handler.
		Process.Start(new ProcessStartInfo(_saml2Endpoint + $"Login?samlEntityId={Uri.EscapeDataString(samlEntityId)}&loginId={Uri.EscapeDataString(loginId)}&secretMachineId={Uri.EscapeDataString(secretMachineId)}") { UseShellExecute = true });
		var start = DateTime.UtcNow;
		try
		{
			while (!cancellationToken.IsCancellationRequested)
			{
				// WhenAny over a single delay waits 2.5 seconds without throwing when the token is
				// cancelled.
				await Task.WhenAny(Task.Delay(TimeSpan.FromSeconds(2.5), cancellationToken)).ConfigureAwait(false);
				if (cancellationToken.IsCancellationRequested)
					return false;

				var result = await GetExternalLogin(loginId).ConfigureAwait(false);
				// NotFound means the browser login hasn't completed; only this state is subject to
				// the two-minute limit, while other non-OK states keep polling.
				if (result.State == HttpStatusCode.NotFound)
				{
					// 2 minutes should be enought generally
					if ((DateTime.UtcNow - start).TotalMinutes > 2)
						return false;
				}
				if (result.State == HttpStatusCode.OK && result.Entity != null)
				{
					var cryptoData = await cryptoDataTask.ConfigureAwait(false);
					await ActivateSession(result.Entity, cryptoData).ConfigureAwait(false);
					return true;
				}
			}
		}
		finally
		{
			// The external login record is deleted on every exit path, including success, timeout,
			// cancellation and exceptions.
			await DeleteExternalLogin(loginId).ConfigureAwait(false);
		}
		return false;
	}

	async Task LogoutSaml2(UserSession session)
	{
		// These checks repeat Logout's condition, so a direct call with any other session throws.
		if (session.OriginalLoginType != SessionLoginType.SAML2)
			throw new InvalidOperationException("Session is not SAML 2.0");

		if (!session.LogoutUrlClientSide)
			throw new InvalidOperationException("LogoutURL is not clientside!");

		await Cloud.Security.EnsureIPAllowed().ConfigureAwait(false);
		Process.Start(new ProcessStartInfo(_saml2Endpoint + $"Logout?userId={session.UserId}&sessionToken={Uri.EscapeDataString(session.SessionToken)}") { UseShellExecute = true });
	}
}
