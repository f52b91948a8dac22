/*
 * The cloud: built from a platform profile, the config of one cloud and the machine ids. It owns the
 * proxy, the HTTP clients, the API client and every manager module, drives their updates, and runs
 * the session life cycle and the real-time hub connection.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Reflection;
using BellaRia.Base.Utility;
using Elements.Core;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;

namespace BellaRia.Base;

public class BellaRiaInterface
{
	public static bool DEBUG_REQUESTS = false;

	public static bool UseNewtonsoftJson = false;

	/// <summary>
	/// Name of the request header that Authenticate puts the TOTP code in.
	/// </summary>
	public const string TOTP_HEADER = "TOTP";

	public IPlatformProfile Platform { get; private set; }
	public BellaRiaConfig Config { get; private set; }
	public string UID { get; private set; }
	public string SecretMachineId { get; private set; }
	public string UserAgentProduct { get; private set; }
	public string UserAgentVersion { get; private set; }
	/// <summary>
	/// Read from the config on each access, so it is null when the config names no universe.
	/// </summary>
	public string UniverseID => Config.UniverseId;

	public WebProxy Proxy { get; private set; }
	public HttpClient HttpClient { get; private set; }
	public HttpClient SafeHttpClient { get; private set; }
	public ApiClient Api { get; private set; }

	public HubConnection HubConnection { get; private set; }
	public IHubServer HubClient { get; private set; }
	public IHubStatusClient HubStatusController { get; private set; }

	public SessionManager Session { get; private set; }
	public SecurityManager Security { get; private set; }
	public UsersManager Users { get; private set; }
	public SessionsManager Sessions { get; private set; }
	public ContactManager Contacts { get; private set; }
	public UserStatusManager Status { get; private set; }
	public MessageManager Messages { get; private set; }
	public GroupsManager Groups { get; private set; }
	public StorageManager Storage { get; private set; }
	public RecordsManager Records { get; private set; }
	public CloudVariableManager Variables { get; private set; }
	public ProfileManager Profile { get; private set; }
	public AppsManager Apps { get; private set; }
	public BadgeManager Badges { get; private set; }
	public ModerationManager Moderation { get; private set; }
	public VisitsManager Visits { get; private set; }
	public StatisticsManager Stats { get; private set; }
	public MigrationManager Migration { get; private set; }
	public INetworkNodeManager NetworkNodes { get; private set; }
	public AssetInterface Assets { get; private set; }
	public HubDebugClient HubDebug { get; private set; }

	public User CurrentUser => Session.CurrentUser;
	public string CurrentUserID => Session.CurrentUserID;

	/// <summary>
	/// Lets one holder in at a time, so ConnectToHub and DisconnectHub never interleave their work
	/// on HubConnection.
	/// </summary>
	private readonly SemaphoreSlim _hubLock = new(1, 1);

	public BellaRiaInterface(IPlatformProfile platform, BellaRiaConfig config, string uid, string secretMachineId, string userAgentProduct = "BellaRia.Base", string userAgentVersion = "1.0")
	{
		Platform = platform;
		Config = config;
		UID = uid;
		SecretMachineId = secretMachineId;
		UserAgentProduct = userAgentProduct;
		UserAgentVersion = userAgentVersion;

		// Built first because both HTTP clients and, later, every hub connection use this proxy.
		Proxy = WebProxyUtility.CreateProxy(config.ProxyConfig, platform);
		var userAgent = new ProductInfoHeaderValue(userAgentProduct, userAgentVersion);
		HttpClient = HttpClientUtilities.CreateHttpClient(config, userAgent, Proxy);
		// Same config, user agent and proxy as HttpClient, but with a 30-second timeout.
		SafeHttpClient = HttpClientUtilities.CreateHttpClient(config, userAgent, Proxy, timeOut: TimeSpan.FromSeconds(30));
		// Authenticate reads Session, which is only assigned below, so requests rely on Session
		// being set by the time they are authenticated.
		Api = new ApiClient(HttpClient, config.ApiEndpoint, Authenticate, config.SecretClientAccessKey);

		// The managers receive this instance while it is still being built: the proxy, clients and
		// Api are set, but managers created later, Assets and NetworkNodes are not yet.
		Session = new SessionManager(this, config.Saml2Endpoint, config.UseLegacyLogin);
		Security = new SecurityManager(this);
		Users = new UsersManager(this);
		Sessions = new SessionsManager(this);
		Contacts = new ContactManager(this, config.ContactPath);
		Status = new UserStatusManager(this);
		Messages = new MessageManager(this);
		Groups = new GroupsManager(this);
		Storage = new StorageManager(this);
		Records = new RecordsManager(this);
		Variables = new CloudVariableManager(this);
		Profile = new ProfileManager(this);
		Apps = new AppsManager(this);
		Badges = new BadgeManager(this);
		Moderation = new ModerationManager(this);
		Visits = new VisitsManager(this);
		Stats = new StatisticsManager(this, config.ServerStatusEndpoint);
		Migration = new MigrationManager(this);
		HubDebug = new HubDebugClient();

		HubClient = new HubClient(this);
		HubStatusController = new HubStatusController(this);

		// an asset interface serves one cloud, so each cloud takes its own copy of the config's
		Assets = config.Assets == null ? null : System.Text.Json.JsonSerializer.Deserialize<AssetInterface>(System.Text.Json.JsonSerializer.Serialize(config.Assets));
		Assets?.Initialize(this);
		// Unlike Assets, this is never null: a missing entry falls back to a new
		// NetworkNodeManager, and the config's own instance is used rather than a copy.
		NetworkNodes = config.NetworkNodes ?? new NetworkNodeManager();
		NetworkNodes.Initialize(this);
	}

	/// <summary>
	/// Puts the session's Authorization header and the TOTP code on a request to the API.
	/// </summary>
	private void Authenticate(HttpRequestMessage request, string totpCode)
	{
		var header = Session.AuthenticationHeader;
		// With no session header the request goes out without Authorization; a null or empty TOTP
		// code adds no TOTP header.
		if (header != null)
			request.Headers.Authorization = header;
		if (!string.IsNullOrEmpty(totpCode))
			request.Headers.Add(TOTP_HEADER, totpCode);
	}

	public Task InitializeUniverse() => Apps.Initialize(UniverseID);

	/// <summary>
	/// Advances eight modules, in this order; Users, Groups, Messages and the other managers get no
	/// Update call from here.
	/// </summary>
	public void Update()
	{
		Session.Update();
		Sessions.Update();
		Contacts.Update();
		Storage.Update();
		Status.Update();
		Stats.Update();
		NetworkNodes.Update();
		Variables.Update();
	}

	public string GetOwnerPath(string ownerId)
	{
		// Maps an owner id to its API path segment: a user id gives "users", a group id gives
		// "groups", and any other owner type throws ArgumentException.
		return IdUtil.GetOwnerType(ownerId) switch
		{
			OwnerType.User => "users",
			OwnerType.Group => "groups",
			_ => throw new ArgumentException($"Invalid owner id: {ownerId}")
		};
	}

	public void ProcessUserSessionResult<T>(UserSessionResult<T> result)
	{
		// Only a User whose Id matches the current user replaces Session.CurrentUser. A
		// UserSession is just logged, and a null result or any other entity changes nothing.
		object entity = result == null ? null : result.Entity;
		if (entity is User user && user.Id == Session.CurrentUserID)
			Session.CurrentUser = user;
		else if (entity is UserSession session)
			UniLog.Log($"Session issued for {session.UserId}");
	}

	/// <summary>
	/// Runs once a session is active: connects the hub, signs in the status and loads the contacts.
	/// </summary>
	public async Task Login()
	{
		// The hub is connected first, then status, profile and contacts follow, each awaited
		// before the next except Status.SignIn, which is called without await.
		await ConnectToHub("Login of " + CurrentUserID).ConfigureAwait(false);
		Status.SignIn();
		await Profile.SignIn().ConfigureAwait(false);
		await LoadContacts().ConfigureAwait(false);
	}

	/// <summary>
	/// Loads the contacts from the hub, which then listens on them for us; after a reconnect the changes
	/// missed meanwhile come in as updates.
	/// </summary>
	private async Task LoadContacts(bool reconnected = false)
	{
		// LoadContact adds to requests by reference, and FinalizeLoading receives the total. On a
		// reconnect the count stays unused, because every contact goes through
		// ContactAddedOrUpdated instead.
		int requests = 0;
		await foreach (var contact in HubClient.InitializeContacts(CancellationToken.None).ConfigureAwait(false))
		{
			if (reconnected)
				Contacts.ContactAddedOrUpdated(contact);
			else
				Contacts.LoadContact(contact, ref requests);
		}
		if (!reconnected)
			Contacts.FinalizeLoading(requests);
		// their current statuses are asked for once
		await HubClient.RequestStatus(null, Status.OnlineStatus == OnlineStatus.Invisible).ConfigureAwait(false);
	}

	public async Task BeginLogout(bool isManual)
	{
		// Returns early without a current session; otherwise the session is finalised before the
		// status signs out.
		if (Session.CurrentSession == null)
			return;
		await Session.FinalizeSession().ConfigureAwait(false);
		await Status.SignOut().ConfigureAwait(false);
	}

	/// <summary>
	/// Clears eight modules; Session, Users, Status and the hub connection are not touched here.
	/// </summary>
	public void ResetModules()
	{
		Contacts.Reset();
		Messages.Reset();
		Groups.Reset();
		Storage.Reset();
		Security.Reset();
		Profile.Reset();
		Variables.Reset();
		Migration.Reset();
	}

	public void CompleteLogout(bool isManual)
	{
		// The disconnect runs on a thread-pool task that is not awaited, so this returns at once
		// and the hub may still be connected when it does.
		Task.Run(() => DisconnectHub("Logout" + (isManual ? " (manual)" : "")));
	}

	public Task OnSessionTokenRefresh()
	{
		// Only forces a status update; the hub connection keeps the authorization string it was
		// built with.
		Status.ForceUpdate();
		return Task.CompletedTask;
	}

	/// <summary>
	/// (Re)builds and starts the connection to the real-time hub with the current session.
	/// </summary>
	public async Task ConnectToHub(string reason)
	{
		await _hubLock.WaitAsync().ConfigureAwait(false);
		try
		{
			UniLog.Log($"Connecting to hub: {reason}");
			// The previous connection is disposed before a new one is built, so this class keeps
			// at most one connection.
			if (HubConnection != null)
				await HubConnection.DisposeAsync().ConfigureAwait(false);

			// Captured as a string now, so this connection and its automatic reconnects send this
			// token until ConnectToHub runs again.
			var authorization = Session.AuthenticationHeader?.ToString();
			var connection = new HubConnectionBuilder()
				.WithUrl(Config.SignalREndpoint, options =>
				{
					if (authorization != null)
						options.Headers["Authorization"] = authorization;
					if (!string.IsNullOrEmpty(Config.SecretClientAccessKey))
						options.Headers["SecretClientAccessKey"] = Config.SecretClientAccessKey;
					if (Proxy != null)
						options.Proxy = Proxy;
				})
				.WithAutomaticReconnect(new InfiniteRetryPolicy(0, 2, 5, 10, 30))
				.AddMessagePackProtocol()
				.Build();

			RegisterClient<IHubStatusClient>(connection, HubStatusController);
			RegisterClient<IHubMessagingClient>(connection, Messages);
			// When NetworkNodes does not implement IHubNetworkingClient, the cast yields null and
			// RegisterClient skips it.
			RegisterClient<IHubNetworkingClient>(connection, NetworkNodes as IHubNetworkingClient);
			RegisterClient<IModerationClient>(connection, Moderation);
			RegisterClient<IHubDebugClient>(connection, HubDebug);
			// During retries Contacts is told so; once reconnected, the contacts are streamed
			// again with reconnected set, so they arrive as updates and FinalizeLoading is not
			// called.
			connection.Reconnecting += _ =>
			{
				Contacts.Reconnecting();
				return Task.CompletedTask;
			};
			connection.Reconnected += _ => LoadContacts(reconnected: true);

			// Assigned before StartAsync, so if starting throws, HubConnection holds the unstarted
			// connection, and the next connect or disconnect disposes it.
			HubConnection = connection;
			await connection.StartAsync().ConfigureAwait(false);
		}
		finally
		{
			_hubLock.Release();
		}
	}

	private async Task DisconnectHub(string reason)
	{
		await _hubLock.WaitAsync().ConfigureAwait(false);
		try
		{
			// Nothing to do when no connection exists; finally still releases the lock.
			if (HubConnection == null)
				return;
			UniLog.Log($"Disconnecting from hub: {reason}");
			await HubConnection.DisposeAsync().ConfigureAwait(false);
			HubConnection = null;
		}
		finally
		{
			_hubLock.Release();
		}
	}

	/// <summary>
	/// Registers every method of a client interface as a handler of the hub method of that name.
	/// </summary>
	private static void RegisterClient<I>(HubConnection connection, I handler) where I : class
	{
		// A null handler registers nothing.
		if (handler == null)
			return;
		// GetMethods on an interface type lists only the methods it declares, not those of
		// interfaces it extends.
		foreach (var method in typeof(I).GetMethods())
		{
			var types = method.GetParameters().Select(p => p.ParameterType).ToArray();
			// The result is cast to Task, so each client method must return Task. The parameter
			// types become the hub's argument types; for example, a method taking (string, int)
			// registers as On(name, [string, int]).
			connection.On(method.Name, types, args => (Task)method.Invoke(handler, args));
		}
	}
}
