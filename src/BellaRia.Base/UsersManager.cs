/*
 * Wraps the user-related REST calls: lookups by ID or name, public RSA keys, account deletion,
 * registration, recovery, and funding or exit-message lists. Every request goes through the
 * module's API client with authentication on. Names, tokens and keys placed in URLs are escaped
 * with Uri.EscapeDataString, while user IDs are inserted as given. GetPublicKey can answer from a
 * known contact session without a request, and GetRegisteredSession feeds a successful result into
 * the shared session state.
 */
using Elements.Core;
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;

namespace BellaRia.Base;

public class UsersManager : BellaRiaModule
{
    public UsersManager(BellaRiaInterface cloud) : base(cloud)
    {
    }

    /// <summary>
    /// Example: banAccessKey "a b" appends ?banAccessKey=a%20b; with null the path is just
    /// users/{userId}.
    /// </summary>
    public Task<CloudResult<User>> GetUser(string userId, string banAccessKey = null)
    {
        var query = "";
        if (banAccessKey != null)
            query = $"?banAccessKey={Uri.EscapeDataString(banAccessKey)}";
        return Api.GET<User>($"users/{userId}{query}", authenticate: true);
    }

    /// <summary>
    /// exactMatch=true asks for the one user with that name, while GetUsers omits it and expects a
    /// list.
    /// </summary>
    public Task<CloudResult<User>> GetUserByName(string username)
    {
        return Api.GET<User>($"users?name={Uri.EscapeDataString(username)}&exactMatch=true", authenticate: true);
    }

    public Task<CloudResult<User>> GetUserByNameLegacy(string username)
    {
        return Api.GET<User>($"users/{Uri.EscapeDataString(username)}?byUsername=true", authenticate: true);
    }

    public Task<CloudResult<List<User>>> GetUsers(string searchName)
    {
        return Api.GET<List<User>>($"users?name={Uri.EscapeDataString(searchName)}", authenticate: true);
    }

    /// <summary>
    /// A contact session already known locally supplies its key as a synthetic OK result with no
    /// request; otherwise the key is fetched for that user session.
    /// </summary>
    public Task<CloudResult<RSAParametersData>> GetPublicKey(string userId, string userSessionId)
    {
        var existing = Cloud.Contacts.GetContactSession(userId, userSessionId);
        if (existing != null)
            return Task.FromResult(new CloudResult<RSAParametersData>(existing.PublicRSAKey, System.Net.HttpStatusCode.OK, null));
        return Api.GET<RSAParametersData>($"users/{userId}/rsa/{userSessionId}", authenticate: true);
    }

    /// <summary>
    /// UserStatusManager calls this to publish its session's key.
    /// </summary>
    public Task<CloudResult> UpdatePublicKey(string userId, string userSessionId, RSAParametersData key)
    {
        return Api.PUT($"users/{userId}/rsa/{userSessionId}", key, authenticate: true);
    }

    /// <summary>
    /// Awaits GetUser with no ban access key and returns its result unchanged.
    /// </summary>
    public async Task<CloudResult<User>> GetUserCached(string userId)
    {
        return await GetUser(userId).ConfigureAwait(false);
    }

    /// <summary>
    /// The credentials go as the body with the TOTP code alongside; the cancel call below uses the
    /// same shape on another path.
    /// </summary>
    public Task<CloudResult> RequestAccountDeletion(LoginCredentials credentials, string totp)
    {
        return Api.POST(
            "users/requestAccountDeletion",
            credentials,
            null,
            totp,
            authenticate: true
        );
    }

    public Task<CloudResult> CancelAccountDeletion(LoginCredentials credentials, string totp)
    {
        return Api.POST(
            "users/cancelAccountDeletion",
            credentials,
            null,
            totp,
            authenticate: true
        );
    }

    /// <summary>
    /// Awaits Logout(false) before posting, so the request goes out after the previous session
    /// ends; the password travels wrapped in a PasswordLogin.
    /// </summary>
    public async Task<CloudResult<RegistrationStatus>> Register(string username, string email, string password, DateTimeOffset dateOfBirth, string promoCode = null)
    {
        await Cloud.Session.Logout(false).ConfigureAwait(false);
        return await Api.POST<RegistrationStatus>(
            "users",
            new RegistrationRequest()
            {
                Username = username,
                Email = email,
                DateOfBirth = dateOfBirth,
                Password = new PasswordLogin(password),
                PromoCode = promoCode
            },
            timeout: null,
            totp: null,
            authenticate: true,
            setup: null
        ).ConfigureAwait(false);
    }

    public async Task<CloudResult<RegistrationStatus>> GetRegistrationStatus(string userId, string token)
    {
        return await Api.GET<RegistrationStatus>(
            $"users/{userId}/registration?token={Uri.EscapeDataString(token)}",
            authenticate: true
        ).ConfigureAwait(false);
    }

    /// <summary>
    /// Only on success does it await the IP check and then hand the session result to the
    /// interface; a failed result is returned untouched.
    /// </summary>
    public async Task<CloudResult<UserSessionResult<User>>> GetRegisteredSession(string userId, string token)
    {
        var result = await Api.GET<UserSessionResult<User>>(
            $"users/{userId}/registration/session?token={Uri.EscapeDataString(token)}",
            authenticate: true
        ).ConfigureAwait(false);

        if (result.IsOK)
        {
            await Cloud.Security.EnsureIPAllowed().ConfigureAwait(false);
            Cloud.ProcessUserSessionResult(result.Entity);
        }

        return result;
    }

    /// <summary>
    /// Sends a User object that carries only the email.
    /// </summary>
    public Task<CloudResult> RequestRecoveryCode(string email)
    {
        return Api.POST(
            "users/requestlostpassword",
            new User() { Email = email },
            authenticate: true
        );
    }

    /// <summary>
    /// This method and GetExitMessages put CurrentUserID in the path, so they target the signed-in
    /// user.
    /// </summary>
    public Task<CloudResult<List<PatreonFundingEvent>>> GetPatreonFundingEvents()
    {
        return Api.GET<List<PatreonFundingEvent>>($"users/{CurrentUserID}/funding/patreon", authenticate: true);
    }

    public Task<CloudResult<List<ExitMessage>>> GetExitMessages()
    {
        return Api.GET<List<ExitMessage>>($"users/{CurrentUserID}/exitMessages", authenticate: true);
    }
}
