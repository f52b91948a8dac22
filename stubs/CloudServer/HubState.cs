/*
 * Stand-in of the cloud service: what the hub keeps about its connections: who is connected, who
 * listens on whose status, on which broadcast keys and for which LNL pokes, and the last status
 * each user session broadcast. BroadcastTarget is turned into connection ids here.
 */
using System.Text.Json;
using BellaRia.Base;

namespace CloudServer;

public sealed partial class State
{
	/// <summary>connectionId → userId of every open hub connection.</summary>
	public readonly Dictionary<string, string> HubConnections = [];
	/// <summary>userId → the connections listening on that user's status.</summary>
	public readonly Dictionary<string, HashSet<string>> StatusListeners = [];
	/// <summary>broadcast key → the connections listening on it.</summary>
	public readonly Dictionary<string, HashSet<string>> KeyListeners = [];
	/// <summary>"universeId connectionUrl" → the connections listening for LNL pokes to it.</summary>
	public readonly Dictionary<string, HashSet<string>> PokeListeners = [];
	/// <summary>userId → userSessionId → the last status broadcast from that user session.</summary>
	public readonly Dictionary<string, Dictionary<string, UserStatus>> Statuses = [];

	public static void Listen(Dictionary<string, HashSet<string>> listeners, string key, string connectionId)
	{
		if (!listeners.TryGetValue(key, out var set))
			listeners[key] = set = [];
		set.Add(connectionId);
	}

	public void DropConnection(string connectionId)
	{
		HubConnections.Remove(connectionId);
		foreach (var listeners in new[] { StatusListeners, KeyListeners, PokeListeners })
		{
			foreach (var (key, set) in listeners.ToList())
			{
				if (set.Remove(connectionId) && set.Count == 0)
					listeners.Remove(key);
			}
		}
	}

	public List<string> ConnectionsOf(string userId) =>
		HubConnections.Where(kv => kv.Value == userId).Select(kv => kv.Key).ToList();

	/// <summary>Keeps a status unless a newer one of the same user session is kept already.</summary>
	public void KeepStatus(UserStatus status)
	{
		if (!Statuses.TryGetValue(status.UserId, out var sessions))
			Statuses[status.UserId] = sessions = [];
		if (!sessions.TryGetValue(status.UserSessionId, out var kept) || kept.LastStatusChange < status.LastStatusChange)
			sessions[status.UserSessionId] = status;
	}

	public List<UserStatus> LiveStatuses(string userId) =>
		Statuses.TryGetValue(userId, out var sessions) ? sessions.Values.Where(s => !s.IsExpired).ToList() : [];

	/// <summary>The user whose last statuses list a session with this broadcast key, or null.</summary>
	public string? KeyOwner(string key) =>
		Statuses.Values.SelectMany(s => s.Values).FirstOrDefault(s => s.Sessions?.Any(m => m.BroadcastKey == key) == true)?.UserId;

	/// <summary>
	/// The connections a broadcast of senderId reaches. Contacts are only those the sender accepts:
	/// AllContacts reaches the ones listening on the sender, SpecificContacts every connection of the
	/// listed ones; BroadcastKey reaches the key's listeners, ConnectionIds the listed open connections.
	/// </summary>
	public List<string> Resolve(string senderId, BroadcastTarget target)
	{
		var ids = target.TargetIds ?? [];
		IEnumerable<string> connections = target.Group switch
		{
			BroadcastGroup.Public => HubConnections.Keys,
			BroadcastGroup.AllContacts => StatusListeners.GetValueOrDefault(senderId, []).Where(c => Accepts(senderId, HubConnections[c])),
			BroadcastGroup.SpecificContacts => ids.Where(id => Accepts(senderId, id)).SelectMany(ConnectionsOf),
			BroadcastGroup.BroadcastKey => ids.SelectMany(k => KeyListeners.GetValueOrDefault(k, [])),
			BroadcastGroup.ConnectionIds => ids.Where(HubConnections.ContainsKey),
			_ => [],
		};
		return connections.Distinct().ToList();
	}

	/// <summary>A deep copy, so what is sent after the lock is released is not changed under it.</summary>
	public static T Copy<T>(T value) => JsonSerializer.Deserialize<T>(JsonSerializer.SerializeToUtf8Bytes(value, Json), Json)!;
}
