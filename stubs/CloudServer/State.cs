/*
 * Stand-in of the cloud service: everything it keeps, in memory. Every read or write of these
 * collections happens under `lock (state.Gate)`. The class is partial, so a later area adds its
 * own collections in its own file. The To… methods turn the kept records into the library's
 * models, so the JSON names are the ones the client reads.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using BellaRia.Base;

namespace CloudServer;

public sealed class Account
{
	public required string Id;
	public required string Username;
	public required string Email;
	public DateTimeOffset DateOfBirth;
	public byte[]? Salt, PasswordHash;
	public string RegistrationToken = State.NewToken();
	public string? TotpSecret;
	public bool TotpActive;
	public List<string> RecoveryCodes = [];
	public string? LostPasswordCode;
	public DateTime LostPasswordExpiry;
	public bool DeletionRequested;
	public string? PromoCode;
	public UserProfile? Profile;
	public List<FundingEvent> Funding = [];
	public List<ExitMessage> ExitMessages = [];
	public Dictionary<string, RSAParametersData> RsaKeys = [];
}

public sealed class SessionRec
{
	public required string UserId;
	public required string Token;
	public string? SecretMachineId;
	public bool RememberMe;
	public SessionLoginType LoginType;
	public DateTime Created = DateTime.UtcNow, Expire;
	public TimeSpan Lifetime => RememberMe ? TimeSpan.FromDays(30) : TimeSpan.FromDays(1);
}

public sealed class GroupRec
{
	public required Group Group;
	/// <summary>userId → the member's quota in bytes; -1 means the group's quota.</summary>
	public Dictionary<string, long> Members = [];
	/// <summary>Keyed by the target record's id, which is also the submission id of the DELETE path.</summary>
	public Dictionary<string, Submission> Submissions = [];
}

public sealed class ProviderRec
{
	public required SamlIdentityProvider Provider;
	/// <summary>The account this provider signs in when the login page gets no userId (created on first use).</summary>
	public string? UserId;
}

public sealed record OutboxMail(string To, string Subject, string Body, DateTime Sent);

public sealed partial class State
{
	public readonly object Gate = new();
	public string? ClientAccessKey;
	public long UserQuotaBytes = 1L << 30, GroupQuotaBytes = 1L << 30;

	public readonly Dictionary<string, Account> Accounts = [];
	public readonly Dictionary<string, SessionRec> Sessions = [];
	/// <summary>SAML2 loginId → session token, filled by the login page, read by externalLogins.</summary>
	public readonly Dictionary<string, string> ExternalLogins = [];
	public readonly Dictionary<string, ProviderRec> Providers = [];
	public readonly Dictionary<string, GroupRec> Groups = [];
	/// <summary>ownerId → bytes used; for a member inside a group the key is "groupId/userId".</summary>
	public readonly Dictionary<string, long> Usage = [];
	public readonly Dictionary<(string Owner, string Id), BadgeDefinition> Badges = [];
	public readonly List<Visit> Visits = [];
	public readonly Dictionary<string, Universe> Universes = [];
	public readonly HashSet<string> PublicBans = [];
	public readonly Dictionary<string, DateTime> InstanceHeartbeats = [];
	public readonly Dictionary<string, (OneTimeVerificationKey Key, DateTime Expire)> OneTimeKeys = [];
	public readonly List<OutboxMail> Outbox = [];
	readonly ConcurrentDictionary<string, DateTime> _allowedIps = [];
	long _lastResponseMs;
	DateTime _lastResponse = DateTime.UtcNow;

	public static readonly JsonSerializerOptions Json = Configure(new JsonSerializerOptions());

	public static JsonSerializerOptions Configure(JsonSerializerOptions o)
	{
		// Same names as the client's default System.Text.Json options; reading is lenient.
		o.PropertyNamingPolicy = null;
		o.DictionaryKeyPolicy = null;
		o.PropertyNameCaseInsensitive = true;
		o.AllowOutOfOrderMetadataProperties = true;
		o.NumberHandling = JsonNumberHandling.AllowReadingFromString;
		o.Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping;
		return o;
	}

	public State()
	{
		var provider = new SamlIdentityProvider
		{
			EntityId = "urn:standin:idp",
			MetadataUrl = "urn:standin:idp:metadata",
			Name = "Stand-in identity provider",
			Description = "Signs in without a real identity provider",
			UsernameClaims = ["username"],
			EmailClaims = ["email"],
			DateOfBirthClaims = ["dateOfBirth"],
		};
		Providers[provider.EntityId] = new ProviderRec { Provider = provider };
	}

	public static string NewToken(int bytes = 24) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();

	public static byte[] HashPassword(string password, byte[] salt) => SHA256.HashData([.. salt, .. Encoding.UTF8.GetBytes(password)]);

	public static void SetPassword(Account a, string password)
	{
		a.Salt = RandomNumberGenerator.GetBytes(16);
		a.PasswordHash = HashPassword(password, a.Salt);
	}

	public static bool CheckPassword(Account a, string? password) =>
		a.Salt != null && a.PasswordHash != null && password != null
		&& CryptographicOperations.FixedTimeEquals(HashPassword(password, a.Salt), a.PasswordHash);

	public Account? FindByName(string? username) =>
		username == null ? null : Accounts.Values.FirstOrDefault(a => string.Equals(a.Username, username.Trim(), StringComparison.OrdinalIgnoreCase));

	public Account? FindByEmail(string? email) =>
		email == null ? null : Accounts.Values.FirstOrDefault(a => string.Equals(a.Email, email.Trim(), StringComparison.OrdinalIgnoreCase));

	public void Mail(string to, string subject, string body)
	{
		Outbox.Add(new OutboxMail(to, subject, body, DateTime.UtcNow));
		Console.WriteLine($"[mail to {to}] {subject}: {body}");
	}

	public SessionRec NewSession(string userId, string? secretMachineId, bool rememberMe, SessionLoginType type)
	{
		var s = new SessionRec { UserId = userId, Token = NewToken(), SecretMachineId = secretMachineId, RememberMe = rememberMe, LoginType = type };
		s.Expire = s.Created + s.Lifetime;
		Sessions[s.Token] = s;
		return s;
	}

	public SessionRec? LiveSession(string token) =>
		Sessions.TryGetValue(token, out var s) && s.Expire > DateTime.UtcNow ? s : null;

	public void AddUsage(string ownerId, long bytes, string? memberUserId = null)
	{
		lock (Gate)
		{
			Usage[ownerId] = Usage.GetValueOrDefault(ownerId) + bytes;
			if (memberUserId != null)
				Usage[ownerId + "/" + memberUserId] = Usage.GetValueOrDefault(ownerId + "/" + memberUserId) + bytes;
		}
	}

	public void AllowIp(IPAddress? ip) { if (ip != null) _allowedIps[ip.ToString()] = DateTime.UtcNow.AddMinutes(10); }

	public bool IsIpAllowed(IPAddress? ip) => ip != null && _allowedIps.TryGetValue(ip.ToString(), out var until) && until > DateTime.UtcNow;

	public void RecordResponse(long ms) { _lastResponseMs = ms; _lastResponse = DateTime.UtcNow; }

	public ServerStatistics ServerStatistics() => new() { LastUpdate = _lastResponse, ResponseTimeMilliseconds = _lastResponseMs };

	/// <summary>Valid events count now; lifetime entitlements count even after their event ran out.</summary>
	public static IEnumerable<T> Entitlements<T>(Account a, bool lifetime = false) where T : Entitlement =>
		a.Funding.Where(f => lifetime || f.IsValid).SelectMany(f => f.Entitlements ?? []).OfType<T>();

	// ---- models the client reads ----

	public User ToUser(Account a, bool self) => new()
	{
		Id = a.Id,
		Username = a.Username,
		Email = self ? a.Email : null!,
		Profile = a.Profile!,
	};

	public UserSession ToSession(SessionRec s) => new()
	{
		UserId = s.UserId,
		SessionToken = s.Token,
		RememberMe = s.RememberMe,
		IsMachineBound = false,
		OriginalLoginType = s.LoginType,
		// a SAML2 session is logged out by opening {saml2Endpoint}Logout in the browser
		LogoutUrlClientSide = s.LoginType == SessionLoginType.SAML2,
	};

	public Storage UserStorage(Account a) => new()
	{
		OwnerId = a.Id,
		QuotaBytes = UserQuotaBytes + Entitlements<StorageSpaceEntitlement>(a).Where(e => e.Group == null).Sum(e => e.Bytes),
		UsedBytes = Usage.GetValueOrDefault(a.Id),
	};

	public Storage GroupStorage(GroupRec g) => new()
	{
		OwnerId = g.Group.GroupId,
		QuotaBytes = GroupQuotaBytes,
		UsedBytes = Usage.GetValueOrDefault(g.Group.GroupId),
	};

	public Storage MemberStorage(GroupRec g, string userId) => new()
	{
		OwnerId = g.Group.GroupId,
		QuotaBytes = g.Members[userId] < 0 ? GroupQuotaBytes : g.Members[userId],
		UsedBytes = Usage.GetValueOrDefault(g.Group.GroupId + "/" + userId),
	};
}
