/*
 * Tracks the signed-in user's contacts and each contact's online status, and raises events when
 * either changes. ContactManager owns a dictionary of ContactData keyed by contact user id,
 * guarded by one lock. Hub-driven callbacks (LoadContact, ContactAddedOrUpdated,
 * ContactStatusUpdated) fill it. Session added, updated and removed events from Cloud.Sessions are
 * forwarded to every ContactData on the thread pool. Each ContactData keeps one status per user
 * session and picks a dominant aggregate status, then resolves that status's current session into
 * a SessionInfo. Update is meant to be called repeatedly and clears expired statuses for one
 * contact per call in round-robin order.
 */
using Elements.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace BellaRia.Base
{
    /// <summary>
    /// Per-contact state: the contact record, all known statuses keyed by user session id, the
    /// aggregate status and the resolved current session.
    /// </summary>
    public class ContactData
    {
        public ContactManager ContactManager { get; private set; }
        public BellaRiaInterface Cloud => ContactManager?.Cloud;

        public Contact Contact { get; internal set; }

        /// <summary>
        /// Reads from Contact, so Contact must be assigned before anything calls this, including
        /// GetDefaultStatus.
        /// </summary>
        public string UserId => Contact.ContactUserId;

        public DateTime CreatedOn { get; private set; }

        public UserStatus CurrentStatus { get; private set; }
        public UserStatus PreviousStatus { get; private set; }
        public SessionInfo CurrentSessionInfo { get; private set; }

        /// <summary>
        /// One status per user session id; UpdateAggregate derives CurrentStatus from these.
        /// </summary>
        Dictionary<string, UserStatus> statuses = new Dictionary<string, UserStatus>();

        public ContactData(ContactManager manager, Contact contact)
        {
            ContactManager = manager;
            // Assigned before the two GetDefaultStatus calls below, because the default status
            // copies UserId from Contact.
            Contact = contact;
            CreatedOn = DateTime.UtcNow;

            CurrentStatus = GetDefaultStatus();
            PreviousStatus = GetDefaultStatus();
        }

        /// <summary>
        /// Returns null for an unknown session id instead of a default status.
        /// </summary>
        public UserStatus GetStatus(string userSessionId)
        {
            if (statuses.TryGetValue(userSessionId, out UserStatus status))
            {
                return status;
            }

            return null;
        }

        /// <summary>
        /// For each status with sessions, CreateSessionMap fills a map shared across all statuses,
        /// and each session hash is looked up in it. Hits go into infos, where the HashSet drops
        /// duplicates; misses go to undecoded only when the caller supplies a list.
        /// </summary>
        public void DecodeSessions(HashSet<SessionInfo> infos, List<UserSessionMetadata> undecoded = null)
        {
            Dictionary<string, SessionInfo> map = new Dictionary<string, SessionInfo>();
            foreach (KeyValuePair<string, UserStatus> kv in statuses)
            {
                if ((kv.Value.Sessions?.Count ?? 0) == 0)
                {
                    continue;
                }

                Cloud.Sessions.CreateSessionMap(kv.Value, map);
                foreach (UserSessionMetadata session in kv.Value.Sessions)
                {
                    if (map.TryGetValue(session.SessionHash, out SessionInfo info))
                    {
                        infos.Add(info);
                    }
                    else
                    {
                        undecoded?.Add(session);
                    }
                }
            }
        }

        /// <summary>
        /// Returns true only when the stored statuses changed. Expired updates are rejected. For a
        /// known session the update must have a strictly later LastStatusChange, so an equal
        /// timestamp is ignored. A new session id is always added.
        /// </summary>
        internal bool UpdateStatus(UserStatus status)
        {
            if (status.IsExpired)
            {
                UniLog.Warning($"Received status update that's already expired:\n{status}", true);
                return false;
            }

            if (statuses.TryGetValue(status.UserSessionId, out UserStatus current))
            {
                if (status.LastStatusChange > current.LastStatusChange)
                {
                    statuses[status.UserSessionId] = status;
                    UpdateAggregate();
                    return true;
                }
                return false;
            }
            else
            {
                statuses.Add(status.UserSessionId, status);
                UpdateAggregate();
                return true;
            }
        }

        /// <summary>
        /// Returns true if at least one expired status was removed, after the aggregate has been
        /// recomputed.
        /// </summary>
        internal bool ClearExpired()
        {
            if (statuses.Count == 0)
            {
                return false;
            }

            List<string> removeStatuses = null;
            foreach (var kv in statuses)
            {
                if (kv.Value.IsExpired)
                {
                    if (removeStatuses == null)
                    {
                        // The key list is borrowed lazily, so a contact with no expired statuses
                        // allocates nothing.
                        removeStatuses = Pool.BorrowList<string>();
                    }

                    // Keys are collected first and removed after the loop, because removing from a
                    // Dictionary while enumerating it throws.
                    removeStatuses.Add(kv.Key);
                    UniLog.Log($"Clearing expired status for contact {Contact.ContactUserId}.\nStatus: {kv}\nTotal statuses: {statuses.Count}");
                }
            }

            if (removeStatuses != null)
            {
                foreach (string session in removeStatuses)
                {
                    statuses.Remove(session);
                }

                UniLog.Log($"Status before clearing: {CurrentStatus}");
                UpdateAggregate();
                UniLog.Log($"Status after clearing: {CurrentStatus}");

                // Returns the borrowed list to the pool once it has been used.
                Pool.Return(ref removeStatuses);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Folds all statuses with IsDominantOver, starting from null, so the first status is
        /// compared against null. PreviousStatus always receives the old aggregate, even when the
        /// winner is unchanged.
        /// </summary>
        void UpdateAggregate()
        {
            UserStatus newAggregated = null;
            foreach (var kv in statuses)
            {
                if (kv.Value.IsDominantOver(newAggregated))
                {
                    newAggregated = kv.Value;
                }
            }
            PreviousStatus = CurrentStatus;
            // With no statuses left, the contact falls back to the offline default status.
            CurrentStatus = newAggregated ?? GetDefaultStatus();

            if (CurrentStatus.CurrentSession == null)
            {
                CurrentSessionInfo = null;
                return;
            }

            // The session info is resolved again on every recompute, and may be null if no known
            // session matches.
            CurrentSessionInfo = Cloud.Sessions.MatchSessionInfo(CurrentStatus, CurrentStatus.CurrentSession);
        }

        /// <summary>
        /// Fills in a session that was unresolved when the aggregate was computed. It acts only
        /// while CurrentSessionInfo is null and the current status names a session, and returns
        /// true only if the new info matches that session.
        /// </summary>
        internal bool TryMatchNewSession(SessionInfo info)
        {
            if (CurrentSessionInfo != null)
            {
                return false;
            }

            var currentSession = CurrentStatus.CurrentSession;
            if (currentSession == null)
            {
                return false;
            }

            if (CurrentStatus.IsMatchingSession(info, currentSession))
            {
                // PreviousStatus is set equal to CurrentStatus, so subscribers see the same status
                // object with new session info.
                PreviousStatus = CurrentStatus;
                CurrentSessionInfo = info;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Replaces the resolved session only when the id is the same and the object is a different
        /// instance. Re-sending the same object returns false and raises no event.
        /// </summary>
        internal bool TryUpdateSession(SessionInfo info)
        {
            if (CurrentSessionInfo == null)
            {
                return false;
            }

            if (info.SessionId == CurrentSessionInfo.SessionId && !ReferenceEquals(info, CurrentSessionInfo))
            {
                PreviousStatus = CurrentStatus;
                CurrentSessionInfo = info;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Clears the resolved session when the contact's current session is removed; the status
        /// itself is kept.
        /// </summary>
        internal bool TryRemoveSession(string sessionId)
        {
            if (CurrentSessionInfo == null)
            {
                return false;
            }

            if (CurrentSessionInfo.SessionId == sessionId)
            {
                PreviousStatus = CurrentStatus;
                CurrentSessionInfo = null;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Placeholder status with the reserved "DEFAULT" session id, offline and with session
        /// index -1. It is used at construction and whenever no real status remains.
        /// </summary>
        UserStatus GetDefaultStatus() => new UserStatus
        {
            UserId = UserId,
            UserSessionId = "DEFAULT",
            SessionType = UserSessionType.Out,
            OutputDevice = null,
            OnlineStatus = OnlineStatus.Offline,
            CurrentSessionIndex = -1,
        };
    }

    /// <summary>
    /// Holds the contact list for the signed-in user. Every read and write of the dictionaries, the
    /// list and the broadcast-key set goes through _lock.
    /// </summary>
    public class ContactManager : BellaRiaModule
    {
        /// <summary>
        /// Path segment appended after users/{id}/ in GetContacts.
        /// </summary>
        private readonly string _contactPath;
        private Dictionary<string, ContactData> contacts = new Dictionary<string, ContactData>();
        private readonly object _lock = new object();
        /// <summary>
        /// Same entries as contacts, kept in insertion order so Update can index them round-robin.
        /// </summary>
        private List<ContactData> contactDataList = new List<ContactData>();
        /// <summary>
        /// Broadcast keys already subscribed through ListenOnKey, so each key is listened to once
        /// per connection.
        /// </summary>
        private HashSet<string> sessionBroadcastKeys = new HashSet<string>();
        /// <summary>
        /// Position of the next contact Update checks; it wraps to 0 when it reaches the list
        /// length.
        /// </summary>
        private int updateListIndex = 0;

        public int ContactRequestCount { get; private set; }

        public bool ContactListLoaded { get; private set; }

        public ContactManager(BellaRiaInterface cloud, string contactPath) : base(cloud)
        {
            _contactPath = contactPath;

            // These handlers run their work on the thread pool under _lock, so the thread raising
            // the session event does not wait on the contact lock.
            Cloud.Sessions.SessionAdded += OnSessionAdded;
            Cloud.Sessions.SessionUpdated += OnSessionUpdated;
            Cloud.Sessions.SessionRemoved += OnSessionRemoved;
        }

        private void OnSessionRemoved(SessionInfo info)
        {
            // Every contact whose resolved session has this id loses it, and ContactStatusChanged
            // fires for each one.
            Task.Run(() =>
            {
                lock (_lock)
                {
                    foreach (var kv in contacts)
                    {
                        if (kv.Value.TryRemoveSession(info.SessionId))
                        {
                            ContactStatusChanged?.Invoke(kv.Value);
                        }
                    }
                }
            });
        }

        private void OnSessionUpdated(SessionInfo info)
        {
            Task.Run(() =>
            {
                lock (_lock)
                {
                    foreach (var kv in contacts)
                    {
                        if (kv.Value.TryUpdateSession(info))
                        {
                            ContactStatusChanged?.Invoke(kv.Value);
                        }
                    }
                }
            });
        }

        private void OnSessionAdded(SessionInfo info)
        {
            Task.Run(() =>
            {
                lock (_lock)
                {
                    foreach (var kv in contacts)
                    {
                        if (kv.Value.TryMatchNewSession(info))
                        {
                            ContactStatusChanged?.Invoke(kv.Value);
                        }
                    }
                }
            });
        }

        public int ContactCount => contacts.Count;

        /// <summary>
        /// Appends to the caller's list without clearing it.
        /// </summary>
        public void GetContacts(List<Contact> list)
        {
            lock (_lock)
            {
                foreach (var kv in contacts)
                {
                    list.Add(kv.Value.Contact);
                }
            }
        }

        /// <summary>
        /// The action runs while _lock is held.
        /// </summary>
        public void ForeachContact(Action<Contact> action)
        {
            lock (_lock)
            {
                foreach (var kv in contacts)
                {
                    action(kv.Value.Contact);
                }
            }
        }
        public void ForeachContactData(Action<ContactData> action)
        {
            lock (_lock)
            {
                foreach (var kv in contacts)
                {
                    action(kv.Value);
                }
            }
        }

        /// <summary>
        /// Looked up by contact user id, the dictionary key.
        /// </summary>
        public Contact GetContact(string contactId)
        {
            lock (_lock)
            {
                if (contacts.TryGetValue(contactId, out ContactData data))
                {
                    return data.Contact;
                }
            }

            return null;
        }

        public UserStatus GetContactSession(string contactId, string userSessionId)
        {
            lock (_lock)
            {
                if (contacts.TryGetValue(contactId, out ContactData data))
                {
                    return data.GetStatus(userSessionId);
                }
            }

            return null;
        }

        public Contact FindContact(Predicate<Contact> predicate)
        {
            lock (_lock)
            {
                foreach (var kv in contacts)
                {
                    if (predicate(kv.Value.Contact))
                    {
                        return kv.Value.Contact;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// True only for a contact whose ContactStatus is Accepted. With mutuallyAccepted,
        /// Contact.IsAccepted must also be true.
        /// </summary>
        public bool IsContact(string userId, bool mutuallyAccepted = false)
        {
            if (string.IsNullOrEmpty(userId))
            {
                return false;
            }

            lock (_lock)
            {
                if (contacts.TryGetValue(userId, out ContactData data) && data.Contact.ContactStatus == ContactStatus.Accepted)
                {
                    if (mutuallyAccepted && !data.Contact.IsAccepted)
                    {
                        return false;
                    }
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Counts users in the session who are present, have a non-null id and are in the contact
        /// dictionary, whatever their ContactStatus. For example, three present users of which two
        /// are stored contacts give 2.
        /// </summary>
        public int CountPresentContacts(SessionInfo session)
        {
            if(session == null)
            {
                return 0;
            }

            if(session.SessionUsers == null || session.SessionUsers.Count == 0)
            {
                return 0;
            }

            int totalPresent = 0;
            lock (_lock)
            {
                foreach (var user in session.SessionUsers)
                {
                    if (!user.IsPresent)
                    {
                        continue;
                    }
                    if(user.UserID == null)
                    {
                        continue;
                    }
                    if (contacts.ContainsKey(user.UserID))
                    {
                        totalPresent++;
                    }
                }
            }
            return totalPresent;
        }

        /// <summary>
        /// Builds a contact owned by the current user and accepts it through the overload below.
        /// </summary>
        public Task<bool> AddContact(string contactId, string contactName)
        {
            Contact contact = new Contact
            {
                OwnerId = CurrentUserID,
                ContactUserId = contactId,
                ContactUsername = contactName,
            };
            return AddContact(contact);
        }

        public Task<bool> AddContact(Contact contact)
        {
            contact.ContactStatus = ContactStatus.Accepted;
            return UpdateContact(contact);
        }

        /// <summary>
        /// Removal and ignoring both mark the contact Ignored and send it to the hub; neither
        /// removes the local entry here.
        /// </summary>
        public Task<bool> RemoveContact(Contact contact)
        {
            contact.ContactStatus = ContactStatus.Ignored;
            return UpdateContact(contact);
        }

        public Task<bool> IgnoreRequest(Contact contact)
        {
            contact.ContactStatus = ContactStatus.Ignored;
            return UpdateContact(contact);
        }

        /// <summary>
        /// A null owner is filled with the current user. A different owner throws before anything
        /// is sent.
        /// </summary>
        private Task<bool> UpdateContact(Contact contact)
        {
            if (contact.OwnerId == null)
            {
                contact.OwnerId = CurrentUserID;
            }
            else if (contact.OwnerId != CurrentUserID)
            {
                throw new ArgumentException($"Contact is owned by {contact.OwnerId}, but currently signed user is {CurrentUserID}");
            }

            // The count is recomputed from the local dictionary before the hub update is sent.
            UpdateContactRequestCount();
            // The hub call runs on the thread pool; the returned task carries the hub's success
            // flag.
            return Task.Run(async () =>
            {
                return await Cloud.HubClient.UpdateContact(contact);
            });
        }

        public event Action<ContactData> ContactAdded;
        public event Action<ContactData> ContactUpdated;
        public event Action<ContactData> ContactRemoved;
        public event Action<int> ContactRequestCountChanged;
        public event Action<ContactData> ContactStatusChanged;

        /// <summary>
        /// Used during the initial load. A contact id already present is skipped, and requests
        /// counts the contact requests added so FinalizeLoading can publish the total.
        /// </summary>
        internal void LoadContact(Contact contact, ref int requests)
        {
            ContactData contactData;
            lock (_lock)
            {
                if (contacts.ContainsKey(contact.ContactUserId))
                {
                    return;
                }

                if(contact.IsContactRequest)
                {
                    requests++;
                }

                contactData = new ContactData(this, contact);
                contacts.Add(contact.ContactUserId, contactData);
                contactDataList.Add(contactData);
            }

            // Raised after the lock is released.
            ContactAdded?.Invoke(contactData);
        }

        /// <summary>
        /// Publishes the load total and marks the list loaded, raising the change event even if the
        /// count is unchanged.
        /// </summary>
        internal void FinalizeLoading(int requests)
        {
            ContactRequestCount = requests;

            ContactListLoaded = true;
            ContactRequestCountChanged?.Invoke(ContactRequestCount);
        }

        /// <summary>
        /// Routes a status to its contact by status.UserId. Unknown users are logged and dropped.
        /// Listening and events happen only when UpdateStatus accepted the status.
        /// </summary>
        internal void ContactStatusUpdated(UserStatus status)
        {
            lock (_lock)
            {
                if (!contacts.TryGetValue(status.UserId, out var contactData))
                {
                    UniLog.Log("Corresponding contact not found!");
                    return;
                }

                if (contactData.UpdateStatus(status))
                {
                    // make sure we listen on session keys
                    if (status.Sessions != null)
                    {
                        try
                        {
                            foreach (var session in status.Sessions)
                            {
                                // HashSet.Add returns false for a key already present, so each
                                // broadcast key starts at most one ListenOnKey per connection.
                                if (sessionBroadcastKeys.Add(session.BroadcastKey))
                                {
                                    // The key is copied to a local so the closure does not depend
                                    // on the loop variable.
                                    string key = session.BroadcastKey;
                                    Task.Run(async () =>
                                    {
                                        await Cloud.HubClient.ListenOnKey(key).ConfigureAwait(false);
                                    });
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            UniLog.Error($"Exception when processing sessions from contact status update:\n{ex}", false);
                        }
                    }

                    ContactStatusChanged?.Invoke(contactData);
                }
            }
        }

        /// <summary>
        /// Merges a contact pushed from the hub. An existing entry gets the new record and
        /// ContactUpdated; an unknown one is added with ContactAdded. The flags decide the
        /// follow-up work below.
        /// </summary>
        internal void ContactAddedOrUpdated(Contact contact)
        {
            lock (_lock)
            {
                bool contactRequestChanged = false;
                bool justAccepted = false;
                if (contacts.TryGetValue(contact.ContactUserId, out var contactData))
                {
                    // Only a change from not accepted to accepted counts, so repeated updates of
                    // an accepted contact do not listen again.
                    if (!contactData.Contact.IsAccepted && contact.IsAccepted)
                    {
                        justAccepted = true;
                    }

                    if(contact.IsContactRequest != contactData.Contact.IsContactRequest)
                    {
                        contactRequestChanged = true;
                    }

                    contactData.Contact = contact;
                    ContactUpdated?.Invoke(contactData);
                }
                else
                {
                    var newData = new ContactData(this, contact);
                    contacts.Add(contact.ContactUserId, newData);
                    contactDataList.Add(newData);
                    ContactAdded?.Invoke(newData);

                    if (contact.IsAccepted)
                    {
                        justAccepted = true;
                    }
                    if (contact.IsContactRequest)
                    {
                        contactRequestChanged = true;
                    }
                }

                // For a newly accepted contact: listen on it, request its status, then send ours.
                // While we are Invisible our status is not sent, and the invisible flag goes with
                // the request.
                if (justAccepted)
                {
                    Task.Run(async () =>
                    {
                        try
                        {
                            UniLog.Log($"Newly accepted contact: {contact.ContactUserId}, requesting listen...");
                            bool isInvisible = Cloud.Status.OnlineStatus == OnlineStatus.Invisible;
                            await Cloud.HubClient.ListenOnContact(contact.ContactUserId).ConfigureAwait(false);
                            await Cloud.HubClient.RequestStatus(contact.ContactUserId, isInvisible).ConfigureAwait(false);
                            if (!isInvisible)
                            {
                                await Cloud.HubStatusController.SendStatusToUser(contact.ContactUserId).ConfigureAwait(false);
                            }
                        }
                        catch (Exception ex)
                        {
                            UniLog.Error($"Exception when listening on newly accepted contact:\n{ex}", true);
                        }
                    });
                }

                if (contactRequestChanged)
                {
                    // The recount takes _lock on a pool thread, so it waits until this lock is
                    // released.
                    Task.Run(UpdateContactRequestCount);
                }
            }
        }

        /// <summary>
        /// Counts contact requests across all contacts, and raises the event only when the count
        /// differs from the stored value.
        /// </summary>
        internal void UpdateContactRequestCount()
        {
            lock (_lock)
            {
                int count = 0;
                foreach (var kv in contacts)
                {
                    if (kv.Value.Contact.IsContactRequest)
                    {
                        count++;
                    }
                }

                if (ContactRequestCount != count)
                {
                    ContactRequestCount = count;
                    ContactRequestCountChanged?.Invoke(ContactRequestCount);
                }
            }
        }

        /// <summary>
        /// Clearing the keys lets the next accepted status updates listen on their broadcast keys
        /// again.
        /// </summary>
        internal void Reconnecting()
        {
            lock(_lock)
            {
                sessionBroadcastKeys.Clear();
            }
        }

        /// <summary>
        /// ContactRemoved fires for each contact before the collections are cleared, while _lock is
        /// still held.
        /// </summary>
        internal void Reset()
        {
            lock (_lock)
            {
                ContactListLoaded = false;
                ContactRequestCount = 0;
                foreach (var kv in contacts)
                {
                    ContactRemoved?.Invoke(kv.Value);
                }
                contacts.Clear();
                contactDataList.Clear();
                sessionBroadcastKeys.Clear();
            }
        }

        /// <summary>
        /// Checks one contact per call for expired statuses. For example, with 3 contacts
        /// successive calls check indices 0, 1, 2, 0. With an empty list the index goes to 1 and is
        /// reset to 0 by the check below.
        /// </summary>
        internal void Update()
        {
            lock (_lock)
            {
                if (contactDataList.Count > 0)
                {
                    // The modulo guards against an index left beyond the list by a Reset between
                    // calls.
                    var contact = contactDataList[updateListIndex % contactDataList.Count];
                    if (contact.ClearExpired())
                    {
                        ContactStatusChanged?.Invoke(contact);
                    }
                }

                updateListIndex++;
                if (updateListIndex >= contactDataList.Count)
                {
                    updateListIndex = 0;
                }
            }
        }

        public Task<CloudResult<List<Contact>>> GetContacts()
        {
            return GetContacts(CurrentUserID);
        }

        /// <summary>
        /// Queries users/{userId}/ followed by the configured contact path, for any user, not just
        /// the signed-in one.
        /// </summary>
        public Task<CloudResult<List<Contact>>> GetContacts(string userId)
        {
            return Api.GET<List<Contact>>($"users/{userId}/{_contactPath}");
        }
    }
}
