/*
 * Stand-in of the cloud service: world sessions (jobs.md E1–E3, rows 43–47).
 * - PUT sessions, body SessionUpdate: the caller publishes the sessions it hosts (stamped with the
 *   server's time as lastUpdate) and drops the ones listed as removed; a session hosted by someone
 *   else is refused (403).
 * - PUT sessions/{id}/metadata, body CloudSessionMetadata: only by the host.
 * - Who sees a session: its host always; nobody else while it is hidden; otherwise by the access
 *   level of its metadata (Anyone: everyone, RegisteredUsers: signed-in users, Contacts: those the
 *   host accepts, ContactsPlus: also those accepted by them, Private and LAN: nobody). A session
 *   without metadata yet is listed for everyone. A session not updated for five minutes is gone.
 * - GET sessions filters by name (part of it), universeId, hostName (part of it), hostId,
 *   minActiveUsers (the metadata's activeUsers, else the present session users) and, with
 *   includeEmptyHeadless=false, drops sessions of a headless host with no active users.
 * - After each PUT the hub tells every connection that sees the session ReceiveSessionUpdate and the
 *   others RemoveSession.
 */
using BellaRia.Base;
using Microsoft.AspNetCore.SignalR;
using static CloudServer.Auth;

namespace CloudServer;

public sealed class HostedSession
{
	public required SessionInfo Info;
	public required string HostUserId;
	public CloudSessionMetadata? Metadata;
}

public sealed partial class State
{
	public readonly Dictionary<string, HostedSession> HostedSessions = new(StringComparer.OrdinalIgnoreCase);

	public HostedSession? VisibleSession(string sessionId, string? userId) =>
		HostedSessions.TryGetValue(sessionId, out var s) && !s.Info.IsExpired && CanSee(s, userId) ? s : null;

	public bool CanSee(HostedSession s, string? userId)
	{
		if (userId == s.HostUserId)
			return true;
		if (s.Metadata == null)
			return true;
		if (s.Metadata.SessionHidden)
			return false;
		return s.Metadata.AccessLevel switch
		{
			SessionAccessLevel.Anyone => true,
			SessionAccessLevel.RegisteredUsers => userId != null,
			SessionAccessLevel.Contacts => userId != null && Accepts(s.HostUserId, userId),
			SessionAccessLevel.ContactsPlus => userId != null && (Accepts(s.HostUserId, userId)
				|| ContactsOf(s.HostUserId).Any(c => c.ContactStatus == ContactStatus.Accepted && Accepts(c.ContactUserId, userId))),
			_ => false,
		};
	}

	public static int ActiveUsers(HostedSession s) =>
		s.Metadata?.ActiveUsers ?? s.Info.SessionUsers?.Count(u => u.IsPresent) ?? 0;

	bool HasHeadlessHost(HostedSession s) =>
		s.Metadata?.HostUserSessionId is { } id && Statuses.GetValueOrDefault(s.HostUserId)?.GetValueOrDefault(id)?.SessionType == UserSessionType.Headless;

	/// <summary>The connections that see the session and those that do not.</summary>
	public (List<string> See, List<string> NotSee) Audience(HostedSession s)
	{
		var see = HubConnections.Where(kv => CanSee(s, kv.Value)).Select(kv => kv.Key).ToList();
		return (see, HubConnections.Keys.Except(see).ToList());
	}

	public List<SessionInfo> ListSessions(string? userId, string? name, string? universeId, string? hostName, string? hostId, int? minActiveUsers, bool includeEmptyHeadless) =>
		HostedSessions.Values.Where(s => !s.Info.IsExpired && CanSee(s, userId)
			&& (name == null || s.Info.Name?.Contains(name, StringComparison.OrdinalIgnoreCase) == true)
			&& (universeId == null || s.Info.UniverseId == universeId)
			&& (hostName == null || Accounts.GetValueOrDefault(s.HostUserId)?.Username.Contains(hostName, StringComparison.OrdinalIgnoreCase) == true)
			&& (hostId == null || s.HostUserId == hostId)
			&& (minActiveUsers == null || ActiveUsers(s) >= minActiveUsers)
			&& (includeEmptyHeadless || ActiveUsers(s) > 0 || !HasHeadlessHost(s)))
		.OrderBy(s => s.Info.Name).Select(s => s.Info).ToList();
}

public static class SessionsEndpoints
{
	public static void MapSessionsEndpoints(this WebApplication app)
	{
		app.MapGet("/sessions", (HttpContext c, string? name, string? universeId, string? hostName, string? hostId, int? minActiveUsers, bool? includeEmptyHeadless) =>
		{
			var me = c.Caller()?.Id;
			return c.Locked(s => Ok(s.ListSessions(me, name, universeId, hostName, hostId, minActiveUsers, includeEmptyHeadless ?? true)));
		});

		app.MapGet("/sessions/{sessionId}", (HttpContext c, string sessionId) =>
		{
			var me = c.Caller()?.Id;
			return c.Locked(s => s.VisibleSession(sessionId, me) is { } session ? Ok(session.Info) : Err(404, "No such session"));
		});

		app.MapGet("/sessions/{sessionId}/urls", (HttpContext c, string sessionId) =>
		{
			var me = c.Caller()?.Id;
			return c.Locked(s => s.VisibleSession(sessionId, me) is { } session ? Ok(session.Metadata?.SessionURLs ?? []) : Err(404, "No such session"));
		});

		app.MapPut("/sessions", async (HttpContext c) =>
		{
			var update = await c.Read<SessionUpdate>();
			if (update == null || update.HostedSessions?.Any(i => string.IsNullOrWhiteSpace(i?.SessionId)) == true)
				return Err(400, "Every hosted session needs a sessionId");
			var me = c.Me().Id;
			var now = DateTime.UtcNow;
			var s = c.St();
			var updated = new List<HostedSession>();
			var removed = new List<string>();
			lock (s.Gate)
			{
				var ids = (update.HostedSessions ?? []).Select(i => i.SessionId).Concat(update.RemovedSessions ?? []);
				if (ids.Any(id => s.HostedSessions.TryGetValue(id, out var other) && other.HostUserId != me))
					return Err(403, "A session in the update is hosted by someone else");
				foreach (var info in update.HostedSessions ?? [])
				{
					info.LastUpdate = now;
					var session = s.HostedSessions.GetValueOrDefault(info.SessionId) ?? new HostedSession { Info = info, HostUserId = me };
					session.Info = info;
					s.HostedSessions[info.SessionId] = session;
					updated.Add(session);
				}
				foreach (var id in update.RemovedSessions ?? [])
				{
					if (s.HostedSessions.Remove(id))
						removed.Add(id);
				}
			}
			foreach (var session in updated)
				await c.Announce(session, now);
			foreach (var id in removed)
				await c.HubClients().All.SendAsync("RemoveSession", id, now);
			return Results.NoContent();
		}).NeedsUser();

		app.MapPut("/sessions/{sessionId}/metadata", async (HttpContext c, string sessionId) =>
		{
			var metadata = await c.Read<CloudSessionMetadata>();
			if (metadata == null || (metadata.SessionId ??= sessionId) != sessionId)
				return Err(400, "The metadata's sessionId must match the path");
			var now = DateTime.UtcNow;
			var s = c.St();
			HostedSession? session;
			lock (s.Gate)
			{
				session = s.HostedSessions.GetValueOrDefault(sessionId);
				if (session == null || session.Info.IsExpired)
					return Err(404, "No such session");
				if (session.HostUserId != c.Me().Id)
					return Err(403, "Only the host updates a session's metadata");
				metadata.HostUserId = session.HostUserId;
				session.Metadata = metadata;
				session.Info.LastUpdate = now;
			}
			await c.Announce(session, now);
			return Results.NoContent();
		}).NeedsUser();
	}

	/// <summary>Tells the connections that see the session its new state, and the others that it is gone.</summary>
	static async Task Announce(this HttpContext c, HostedSession session, DateTime now)
	{
		var s = c.St();
		List<string> see, notSee;
		lock (s.Gate)
			(see, notSee) = s.Audience(session);
		var clients = c.HubClients();
		await clients.Clients(see).SendAsync("ReceiveSessionUpdate", session.Info);
		await clients.Clients(notSee).SendAsync("RemoveSession", session.Info.SessionId, now);
	}
}
