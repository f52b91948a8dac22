/*
 * Keeps an in-memory map of session records, guarded by a lock and keyed by lowercased session id,
 * and wraps the sessions endpoints. The map is filled by a background fetch of the public session
 * list, which runs once or again after ForceFetch, and by calls to UpdateSessionInfo and
 * RemoveSession. Writers set change flags under _lock. Update must be called repeatedly: it starts
 * the fetch, raises SessionsChanged from those flags outside the lock, and every 15 seconds evicts
 * expired or unlisted sessions. Per-id and per-world listeners are called from RunSessionUpdated
 * when a stored record is replaced. Removals that arrive before the first fetch completes are
 * remembered so that stale fetched entries are not re-added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Elements.Core;

namespace BellaRia.Base
{
	public class SessionsManager : BellaRiaModule
	{
		/// <summary>
		/// Pairs the latest record with the LastUpdate of the most recent remote update seen for
		/// it. lastExternalUpdate stays default when only local updates have arrived, and
		/// RemoveSession uses it to decide whether a local removal is honoured.
		/// </summary>
		private struct SessionInfoData
		{
			public SessionInfo info;
			public DateTime lastExternalUpdate;
		}

		/// <summary>
		/// Keys are always lowercased session ids, so every lookup must lowercase too. All access
		/// goes through _lock.
		/// </summary>
		private Dictionary<string, SessionInfoData> sessions = new Dictionary<string, SessionInfoData>();
		/// <summary>
		/// Set by writers under _lock and cleared by Update, so SessionsChanged is raised once per
		/// Update however many changes happened in between. _sessionsAddedOrRemoved also records
		/// whether the set of keys changed.
		/// </summary>
		private bool _sessionsChanged;
		private bool _sessionsAddedOrRemoved;
        private bool _initialPublicSessionsFetched;
        private bool _forceFetchRequested;
        /// <summary>
        /// True while the first fetch hasn't succeeded or after ForceFetch was called, but never
        /// while a fetch task is still running, so at most one fetch is in flight. A failed fetch
        /// leaves _initialPublicSessionsFetched false, and the next Update retries.
        /// </summary>
        private bool ShouldDoFullFetch => (!_initialPublicSessionsFetched || _forceFetchRequested) && _initialPublicSessionFetchTask == null;

        private Task _initialPublicSessionFetchTask;

        /// <summary>
        /// Removal timestamps for unknown sessions, received before the first fetch succeeded. It
        /// is null when nothing is pending and is reset to null once the fetch has been merged.
        /// </summary>
        private Dictionary<string, DateTime> _removedPublicSessions;

        public ISessionListingSettings ListingSettings { get; set; }

        public event Action<SessionInfo> SessionAdded;

		public event Action<SessionInfo> SessionUpdated;

		public event Action<SessionInfo> SessionRemoved;

		public event SessionsChangedHandler SessionsChanged;

		private object _lock = new object();

		/// <summary>
		/// Both listener maps are locked on themselves rather than on _lock. RunSessionUpdated
		/// takes these locks while already holding _lock.
		/// </summary>
		private DictionaryList<string, Action<SessionInfo>> _sessionIdListeners = new DictionaryList<string, Action<SessionInfo>>();
		private DictionaryList<RecordId, Action<IReadOnlyList<SessionInfo>>> _worldIdListeners = new DictionaryList<RecordId, Action<IReadOnlyList<SessionInfo>>>();

		public SessionsManager(BellaRiaInterface cloud) : base(cloud)
		{
		}

        /// <summary>
        /// Force the <see cref="SessionsManager"/> to fetch the latest public sessions data even if
        /// it was already fetched previously and that fetch was a success.
        /// </summary>
		public void ForceFetch()
        {
            // Only sets the flag. The fetch starts on the next Update once no fetch is running,
            // and the flag is cleared only after a successful fetch.
            _forceFetchRequested = true;
        }

		public void Update()
		{
            if (ShouldDoFullFetch)
            {
                // The fetch runs on the thread pool. Its result is merged under _lock through
                // UpdateSessionInfo, which raises the added and updated events from that thread.
                _initialPublicSessionFetchTask = Task.Run(async () => {
                    try
                    {
                        CloudResult<List<SessionInfo>> sessionsResult = await GetSessions(
                            universeId: ListingSettings?.UniverseId
                        ).ConfigureAwait(false);

                        if (sessionsResult.IsOK)
                        {
                            lock (_lock)
                            {
                                foreach (SessionInfo session in sessionsResult.Entity)
                                {
                                    // This AcceptSession filter comes on top of
                                    // ShouldRemoveSession inside UpdateSessionInfo. With no
                                    // ListingSettings, every fetched session passes here.
                                    if (ListingSettings == null || ListingSettings.AcceptSession(session))
                                    {
                                        // Make sure we didn't already receive updated/removed data onto this session
                                        if (_removedPublicSessions != null && _removedPublicSessions.TryGetValue(session.SessionId, out DateTime removeTimestamp))
                                        {
                                            // A removal newer than the fetched record wins. For
                                            // example, a removal seen at 12:00:10 against a
                                            // fetched LastUpdate of 12:00:05 skips the session,
                                            // while a LastUpdate of 12:00:12 re-adds it.
                                            if (removeTimestamp > session.LastUpdate)
                                            {
                                                continue;
                                            }
                                        }

                                        UpdateSessionInfo(session);
                                    }
                                }

                                _initialPublicSessionsFetched = true;
                                // Pending removals matter only before the first merge.
                                // RemoveSession stops recording them once
                                // _initialPublicSessionsFetched is true.
                                _removedPublicSessions = null;

                                if (_forceFetchRequested)
                                {
                                    _forceFetchRequested = false;
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        UniLog.Log($"Exception fetching initial public sessions:\n{e}");
                    }

                    // Cleared after both success and failure, so ShouldDoFullFetch can allow
                    // another attempt.
                    _initialPublicSessionFetchTask = null;
                });
            }

            if (_sessionsChanged)
            {
                bool addedOrRemoved;
                // The flags are read and cleared together under the lock. A concurrent change is
                // therefore either included now or raised on the next Update, and the event itself
                // is invoked outside the lock.
                lock (_lock)
                {
                    addedOrRemoved = _sessionsAddedOrRemoved;
                    _sessionsAddedOrRemoved = false;
                    _sessionsChanged = false;
                }
                SessionsChanged?.Invoke(addedOrRemoved);
            }

            // Cleanup runs at most every 15 seconds. lastCleanup starts at construction time, so
            // the first pass comes about 15 seconds after that.
            if ((DateTime.UtcNow - lastCleanup).TotalSeconds > 15.0)
            {
                lastCleanup = DateTime.UtcNow;
                lock (_lock)
                {
                    HashSet<string> toRemove = null;

                    // Ids are gathered first and removed after the loop, because a Dictionary
                    // can't be modified while it is being enumerated. The pooled set is borrowed
                    // only when something needs removing.
                    foreach (var e in sessions)
                    {
                        var data = e.Value;

                        if (data.info.IsExpired || ShouldRemoveSession(data))
                        {
                            if (toRemove == null)
                            {
                                toRemove = Pool.BorrowHashSet<string>();
                            }

                            toRemove.Add(e.Key);
                        }
                    }

                    if (toRemove != null)
                    {
                        foreach (string removeId in toRemove)
                        {
                            // Passes the current time as a non-local removal, so an entry is
                            // evicted only if its LastUpdate is earlier than now. This pass also
                            // drops sessions that the current ListingSettings no longer accepts.
                            RemoveSession(removeId, DateTime.UtcNow);
                        }

                        Pool.Return(ref toRemove);
                    }
                }
            }
        }

		DateTime lastCleanup = DateTime.UtcNow;

        public bool IsValidSessionUrl(Uri sessionUri)
        {
            // Requires the platform's session scheme and exactly one path segment after the root.
            // For example, a URI with path /abc has Segments ["/", "abc"].
            return sessionUri.Scheme == Cloud.Platform.SessionScheme && sessionUri.Segments.Length == 2;
        }

        public string TryGetSessionIdFromSessionUrl(Uri sessionUri)
        {
            if(IsValidSessionUrl(sessionUri))
            {
                // Returns the segment as written. TryGetInfo lowercases it for the lookup;
                // GetSession(Uri) sends it unchanged.
                return sessionUri.Segments[1];
			}

            return null;

		}

        public SessionInfo TryGetInfo(Uri sessionUri)
        {
            string sessionId = TryGetSessionIdFromSessionUrl(sessionUri);
            return TryGetInfo(sessionId);

		}
        public SessionInfo TryGetInfo(string sessionId)
        {
            if (string.IsNullOrEmpty(sessionId)) return null;
            lock (_lock)
            {
                // A missing key leaves data at its default, so unknown ids return null.
                sessions.TryGetValue(sessionId.ToLowerInvariant(), out var data);
                return data.info;
				
            }

        }

        public void GetSessions(List<SessionInfo> list)
        {
            lock (_lock)
            {
                foreach (var e in sessions)
                {
                    // Expired sessions are skipped here, but they can stay in the map until the
                    // next cleanup pass.
                    if (!e.Value.info.IsExpired)
                        list.Add(e.Value.info);
                }
            }
        }

        public void GetNestedSessions(string sessionId, List<SessionInfo> nestedSessions)
        {
            lock (_lock)
            {
                foreach (var e in sessions)
                {
                    // Parent ids are compared case-insensitively, so the caller's id need not be
                    // lowercased.
                    if (e.Value.info.ParentSessionIds != null && e.Value.info.ParentSessionIds.Any(s => s.Equals(sessionId, StringComparison.InvariantCultureIgnoreCase)))
                    {
                        nestedSessions.Add(e.Value.info);
                    }
                }
            }
        }

        public void GetSessionsForWorldId(RecordId id, List<SessionInfo> infos)
        {
            lock (_lock)
            {
                foreach (var e in sessions)
                {
                    // Unlike GetSessions, this does not skip expired entries.
                    if (e.Value.info.ActualCorrespondingWorldId != null && e.Value.info.ActualCorrespondingWorldId == id)
                    {
                        infos.Add(e.Value.info);
                    }
                }
            }
        }

        public SessionInfo MatchSessionInfo(UserStatus status, UserSessionMetadata metadata)
        {
            lock (_lock)
            {
                // The Select is lazy, so the stored records are enumerated under the lock only
                // while MatchSessionInfo runs.
                return status.MatchSessionInfo(sessions.Values.Select(((d) => d.info)), metadata);
            }
        }

        public void CreateSessionMap(UserStatus status, Dictionary<string, SessionInfo> map)
        {
            lock (_lock)
            {
                status.CreateSessionMap(sessions.Values.Select((d) => d.info), map);
            }
        }

		/// <summary>
		/// Called only from UpdateSessionInfo while _lock is held. The nested GetSessionsForWorldId
		/// call can re-enter _lock because Monitor locks are reentrant on the same thread. Per-id
		/// listeners get the new record, and their exceptions are logged one listener at a time.
		/// Per-world listeners get a fresh list of all stored sessions for that world.
		/// </summary>
		private void RunSessionUpdated(SessionInfo info, string normalizedSessionId)
        {
            _sessionsChanged = true;

            SessionUpdated?.Invoke(info);
            lock (_sessionIdListeners)
            {
                var list = _sessionIdListeners.TryGetList(normalizedSessionId);
                if (list != null)
                {
                    foreach (var e in list)
                    {
                        try
                        {
                            e(info);
                        }
                        catch (Exception ex)
                        {
                            UniLog.Error($"Exception in SessionId listener for {info.SessionId}:\n{ex}");
                        }
                    }
                }
            }

            if (info.ActualCorrespondingWorldId != null)
            {
                lock (_worldIdListeners)
                {
                    var worldIdList = _worldIdListeners.TryGetList(info.ActualCorrespondingWorldId);
                    if (worldIdList != null && worldIdList.Count > 0)
                    {
                        List<SessionInfo> worldSessions = new List<SessionInfo>();
                        GetSessionsForWorldId(info.ActualCorrespondingWorldId, worldSessions);
                        foreach (var e in worldIdList)
                        {
                            e(worldSessions);
                        }
                    }
                }
            }
        }

		/// <summary>
		/// A null SessionId throws. For a known id, a record whose LastUpdate is not newer is
		/// dropped; otherwise it replaces the stored one, keeping LAN details, and notifies
		/// listeners. An unknown id is added unless ShouldRemoveSession rejects it. localUpdate
		/// forces notifications for an unchanged record and leaves lastExternalUpdate alone.
		/// </summary>
		public void UpdateSessionInfo(SessionInfo info, bool localUpdate=false)
        {
            if (info.SessionId == null)
            {
                throw new ArgumentNullException(nameof(info.SessionId));
            }
            var id = info.SessionId.ToLowerInvariant();
            lock (_lock)
            {
                if (sessions.TryGetValue(id, out var data))
                {
                    if (info == data.info)
                    {
                        if (localUpdate)
                        {
                            RunSessionUpdated(info, id);
                        }
                        return;
                    }
                    // Equal timestamps also count as stale. For example, with a stored LastUpdate
                    // of 10:00:05, a remote record at 10:00:03 keeps the stored record but moves
                    // lastExternalUpdate to 10:00:03. That still blocks local removals while the
                    // timestamp is unexpired.
                    if (data.info.LastUpdate >= info.LastUpdate)
                    {
                        // Remote data we received is actually older than what we have.
                        if (!localUpdate)
                        {
                            data.lastExternalUpdate = info.LastUpdate;
                            // SessionInfoData is a struct, so the modified copy must be written
                            // back to the map.
                            sessions[id] = data;
                        }
                        return;
                    }

                    if (data.info.IsOnLAN && !info.IsOnLAN)
                    {
                        // Make sure LAN data is kept!
                        info.CopyLAN_Data(data.info);
                    }

                    _sessionsChanged = true;

                    data.info = info;
                    if (!localUpdate)
                    {
                        data.lastExternalUpdate = info.LastUpdate;
                    }
                    sessions[id] = data;
					RunSessionUpdated(info, id);
                }
                else
                {
                    // A new session raises only SessionAdded. The per-id and per-world listeners
                    // are not called until the record is later replaced.
                    SessionInfoData newData = default;
                    newData.info = info;
                    if (!localUpdate)
                    {
                        newData.lastExternalUpdate = info.LastUpdate;
                    }

                    if (ShouldRemoveSession(newData))
                    {
                        return;
                    }

                    sessions.Add(id, newData);
                    _sessionsChanged = true;
                    _sessionsAddedOrRemoved = true;
                    SessionAdded?.Invoke(info);
                }
            }
        }

        /// <summary>
        /// With no ListingSettings nothing is filtered. Otherwise a session is dropped if
        /// AcceptSession rejects it or if its UniverseId differs from the settings' UniverseId.
        /// With DefaultSessionListingSettings, whose UniverseId is null, any session that carries a
        /// universe id is dropped.
        /// </summary>
        private bool ShouldRemoveSession(SessionInfoData data)
        {
            if (ListingSettings == null)
            {
                return false;
            }

            if (!ListingSettings.AcceptSession(data.info))
            {
                // This session does not want to be listed.
                return true;
            }

            if (data.info.UniverseId != ListingSettings?.UniverseId)
            {
                // Not the right universe!
                return true;
            }

            return false;
        }

		/// <summary>
		/// Local removals are ignored while the session has an unexpired external update. Remote
		/// removals apply only when timestamp is later than the stored LastUpdate; for example,
		/// stored 10:00:05 with a removal at 10:00:05 keeps the session.
		/// </summary>
		public void RemoveSession(string sessionId, DateTime timestamp, bool isLocalRemoval = false)
        {
            lock (_lock)
            {
                string id = sessionId.ToLowerInvariant();
			    if (sessions.TryGetValue(id, out var data))
                {
                    if (isLocalRemoval && !SessionInfo.IsTimestampExpired(data.lastExternalUpdate))
                    {
                        // If we get a local removal but we got external updates recently, we won't remove the session, since it means someone else is about to be refreshing it.
                        UniLog.Log("Ignoring local removal for session: " + sessionId);
                        return;
                    }
                    if (!isLocalRemoval && data.info.LastUpdate >= timestamp)
                    {
                        return;
                    }
				    sessions.Remove(id);

				    _sessionsChanged = true;
                    _sessionsAddedOrRemoved = true;
                    SessionRemoved?.Invoke(data.info);
                }
                else if (!_initialPublicSessionsFetched)
                {
                    // Unknown ids are remembered only before the first successful fetch, so the
                    // fetch can skip entries removed in the meantime. The id is stored as given.
                    _removedPublicSessions ??= new Dictionary<string, DateTime>();
                    _removedPublicSessions[sessionId] = timestamp;
                }
            }
		}

		/// <summary>
		/// The listener is called each time that session's stored record is replaced. With
		/// callImmediatelly it is also invoked at once, outside the listener lock. It then gets the
		/// stored record, or a new SessionInfo built from the lowercased id when none is stored.
		/// </summary>
		public void RegisterSessionIdChanges(string sessionId, Action<SessionInfo> callback, bool callImmediatelly = false)
		{
            sessionId = sessionId.ToLowerInvariant();
			lock (_sessionIdListeners)
			{
				_sessionIdListeners.Add(sessionId, callback);
			}
			if (callImmediatelly)
			{
				SessionInfo info = TryGetInfo(sessionId);
                if (info == null) {
                    info = new SessionInfo(sessionId);
                }
				callback(info);
			}
		}

		public void UnregisterSessionIdChanges(string sessionId, Action<SessionInfo> callback)
		{
            // Lowercased the same way as on registration, so the pair matches.
            sessionId = sessionId?.ToLowerInvariant();
			lock (_sessionIdListeners)
			{
				_sessionIdListeners.Remove(sessionId, callback);
			}
		}

        /// <summary>
        /// When an immediate call is requested, it receives the world's current sessions, which may
        /// be an empty list.
        /// </summary>
        public void RegisterWorldIdChanges(RecordId worldId, Action<IReadOnlyList<SessionInfo>> callback, bool callImmediatelly = false)
		{
			lock (_worldIdListeners)
			{
				_worldIdListeners.Add(worldId, callback);
			}
			if (callImmediatelly)
			{
                List<SessionInfo> infos = new List<SessionInfo>();
                GetSessionsForWorldId(worldId, infos);
				callback(infos);
			}
		}

		public void UnregisterWorldIdChanges(RecordId worldId, Action<IReadOnlyList<SessionInfo>> callback)
		{
			lock (_worldIdListeners)
			{
				_worldIdListeners.Remove(worldId, callback);
			}
		}

        public Task<CloudResult> UpdateSessions(SessionUpdate update)
        {
            return Api.PUT($"sessions", update);
        }

        /// <summary>
        /// A URI that TryGetSessionIdFromSessionUrl rejects throws ArgumentException rather than
        /// returning a failed result.
        /// </summary>
        public Task<CloudResult<SessionInfo>> GetSession(Uri sessionUri)
        {
            string sessionId = TryGetSessionIdFromSessionUrl(sessionUri);
            if (sessionId == null)
            {
                throw new ArgumentException("Invalid session URI", nameof(sessionUri));
            }
            return GetSession(sessionId);
        }

        public Task<CloudResult<SessionInfo>> GetSession(string sessionId)
        {
            return Api.GET<SessionInfo>($"sessions/{sessionId}");
        }

        /// <summary>
        /// Each present filter is appended with a leading '&amp;', and includeEmptyHeadless is
        /// always appended, so the builder is never empty and its first character becomes '?'. For
        /// example, universeId "u1" with the defaults gives
        /// "?universeId=u1&amp;includeEmptyHeadless=true". Blank or whitespace strings count as
        /// absent.
        /// </summary>
        public Task<CloudResult<List<SessionInfo>>> GetSessions(string name = null, string universeId = null, string hostName = null, string hostId = null, int? minActiveUsers = null, bool includeEmptyHeadless = true)
        {
            StringBuilder sb = Pool.BorrowStringBuilder();
            if (!string.IsNullOrWhiteSpace(name))            
                sb.Append($"&name={Uri.EscapeDataString(name)}");            
            if (!string.IsNullOrWhiteSpace(universeId))            
                sb.Append($"&universeId={Uri.EscapeDataString(universeId)}");            
            if (!string.IsNullOrWhiteSpace(hostName))            
                sb.Append($"&hostName={Uri.EscapeDataString(hostName)}");            
            if (!string.IsNullOrWhiteSpace(hostId))            
                sb.Append($"&hostId={Uri.EscapeDataString(hostId)}");            
            if (minActiveUsers != null)            
                sb.Append($"&minActiveUsers={minActiveUsers.Value}");            
            
            sb.Append($"&includeEmptyHeadless={(includeEmptyHeadless ? "true" : "false")}");
            if (sb.Length > 0) { sb[0] = '?'; }
            string filter = sb.ToString();
            // The filter string is taken before the pooled builder is returned.
            Pool.Return(ref sb);
            return Api.GET<List<SessionInfo>>($"sessions{filter}");
        }

        public Task<CloudResult> UpdateSessionMetadata(CloudSessionMetadata metadata)
        {            
            return Api.PUT($"sessions/{metadata.SessionId}/metadata", metadata);
        }

        public Task<CloudResult<List<string>>> GetSessionURLs(string sessionId)
        {
            return Api.GET<List<string>>($"sessions/{sessionId}/urls");
        }

        public string PrintoutSessions()
        {
            StringBuilder sb = new StringBuilder();
            lock (_lock)
            {
                foreach (var data in sessions)
                {
                    sb.AppendLine(data.Value.ToString());
                }
            }
            return sb.ToString();
        }
    }
}
