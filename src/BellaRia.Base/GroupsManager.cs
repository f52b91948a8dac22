/*
 * Caches the signed-in user's group memberships and, per group id, the group, the user's member
 * record, the group storage and the member storage. It also exposes direct API calls for groups,
 * members and submissions. UpdateCurrentUserMemberships fetches the membership list and replaces
 * the cached one. It then refreshes every group through UpdateGroupInfo, one at a time, and raises
 * MembershipsUpdated at the end. Reset clears everything for a new session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace BellaRia.Base
{
    public class GroupsManager : BellaRiaModule
    {
        private object _groupsLock = new object();
        /// <summary>
        /// The four dictionaries below are keyed by group id and filled only by UpdateGroupInfo.
        /// </summary>
        private Dictionary<string, Member> _groupMemberInfos = new Dictionary<string, Member>();
        private Dictionary<string, Group> _groups = new Dictionary<string, Group>();
        private Dictionary<string, Storage> _groupStorages = new Dictionary<string, Storage>();
        private Dictionary<string, Storage> _groupMemberStorages = new Dictionary<string, Storage>();
        private List<Membership> _groupMemberships = new List<Membership>();

        public GroupsManager(BellaRiaInterface cloud) : base(cloud)
        {
        }

        public event Action<IEnumerable<Membership>> MembershipsUpdated;
        public event Action<Group> GroupUpdated;
        public event Action<Member> GroupMemberUpdated;

        public IEnumerable<Membership> CurrentUserMemberships => _groupMemberships;
        public IEnumerable<Member> CurrentUserMemberInfos => _groupMemberInfos.Select(p => p.Value);

        /// <summary>
        /// Appends the cached groups to the caller's list without clearing it.
        /// </summary>
        public void GetCurrentGroups(List<Group> groups)
        {
            lock (_groupsLock)
            {
                groups.AddRange(_groups.Select(p => p.Value));
            }
        }

        /// <summary>
        /// Returns Group information about maintained by the invoking user.
        /// If the user is not a member of the group, or the client has not
        /// retrieved member information from the Cloud, null will be returned.
        /// </summary>
        public Group TryGetCurrentUserGroupInfo(string groupId)
        {
            lock (_groupsLock)
            {
                _groups.TryGetValue(groupId, out Group group);
                return group;
            }
        }

        /// <summary>
        /// Returns membership information for the current user about a particular group, if available.
        /// If the invoking user is not a member of the group, or the client has not retrieved member
        /// information from the Cloud, null will be returned.
        /// </summary>
        /// <param name="groupId">Id of the group to query for membership information.</param>
        public Member TryGetCurrentUserGroupMemberInfo(string groupId)
        {
            lock (_groupsLock)
            {
                _groupMemberInfos.TryGetValue(groupId, out Member member);
                return member;
            }
        }

        /// <summary>
        /// Returns null when no storage for the group has been fetched successfully.
        /// </summary>
        public Storage TryGetGroupStorage(string groupId)
        {
            lock (_groupsLock)
            {
                _groupStorages.TryGetValue(groupId, out Storage storage);
                return storage;
            }
        }

        public Storage TryGetMemberStorage(string groupId)
        {
            lock (_groupsLock)
            {
                _groupMemberStorages.TryGetValue(groupId, out Storage storage);
                return storage;
            }
        }

        /// <summary>
        /// Depends on a member record cached by UpdateGroupInfo, not on the membership list.
        /// </summary>
        public bool IsCurrentUserMemberOfGroup(string groupId)
        {
            return TryGetCurrentUserGroupMemberInfo(groupId) != null;
        }

        public Membership TryGetCurrentUserGroupMembership(string groupId)
        {
            return _groupMemberships.FirstOrDefault(m => m.GroupId == groupId);
        }

        /// <summary>
        /// ClearMemberships runs first, so MembershipsUpdated fires when memberships were present
        /// before the caches are cleared.
        /// </summary>
        internal void Reset()
        {
            ClearMemberships();
            lock(_groupsLock)
            {
                _groups.Clear();
                _groupMemberInfos.Clear();
                _groupMemberships.Clear();
                _groupStorages.Clear();
                _groupMemberStorages.Clear();
            }
        }

        /// <summary>
        /// Replaces the membership list and returns the task that refreshes each group and raises
        /// the event.
        /// </summary>
        private Task SetMemberships(IEnumerable<Membership> memberships)
        {
            lock (_groupsLock)
            {
                _groupMemberships.Clear();
                _groupMemberships.AddRange(memberships);
                return RunMembershipsUpdated();
            }
        }

        private void ClearMemberships()
        {
            lock (_groupsLock)
            {
                // An already empty list returns early, so no update event fires.
                if (_groupMemberships.Count == 0)
                {
                    return;
                }

                _groupMemberships.Clear();
                RunMembershipsUpdated();
            }
        }

        private void AddMembership(Membership membership)
        {
            lock (_groupsLock)
            {
                _groupMemberships.Add(membership);
                RunMembershipsUpdated();
            }
        }

        /// <summary>
        /// Iterates over a copy made with ToList, because the shared list can change while this
        /// method awaits each group fetch. Groups are fetched one after another, and the event
        /// fires after the last one.
        /// </summary>
        private async Task RunMembershipsUpdated()
        {
            foreach (var membership in _groupMemberships.ToList())
            {
                await UpdateGroupInfo(membership.GroupId);
            }
            MembershipsUpdated?.Invoke(_groupMemberships);
        }

        /// <summary>
        /// Attempts to retrieve group information from the Cloud.
        /// </summary>
        public Task<CloudResult<Group>> GetGroup(string groupId)
        {
            return Api.GET<Group>($"groups/{groupId}");
        }

        public Task<CloudResult<Group>> GetGroupCached(string groupId)
        {
            return GetGroup(groupId);
        }

        public Task<CloudResult<Group>> CreateGroup(Group group)
        {
            return Api.POST<Group>($"groups", group);
        }

        /// <summary>
        /// The quota always goes in the query string, with -1 when the caller gives none.
        /// </summary>
        public Task<CloudResult> AddGroupMember(Member member, long quota = -1)
        {
            return Api.POST($"groups/{member.GroupId}/members?quota={quota}", member);
        }

        public Task<CloudResult> DeleteGroupMember(Member member)
        {
            return Api.DELETE($"groups/{member.GroupId}/members/{member.UserId}");
        }

        public Task<CloudResult<Member>> GetGroupMember(string groupId, string userId)
        {
            return Api.GET<Member>($"groups/{groupId}/members/{userId}");
        }

        public Task<CloudResult<List<Member>>> GetGroupMembers(string groupId)
        {
            return Api.GET<List<Member>>($"groups/{groupId}/members");
        }

        /// <summary>
        /// On failure the cached memberships are left unchanged; the result is returned either way.
        /// </summary>
        public async Task<CloudResult> UpdateCurrentUserMemberships()
        {
            var result = await GetUserGroupMemeberships();
            if (result.IsOK)
            {
                await SetMemberships(result.Entity).ConfigureAwait(false);
            }
            return result;
        }

        public Task<CloudResult<List<Membership>>> GetUserGroupMemeberships()
        {
            return GetUserGroupMemeberships(CurrentUserID);
        }

        public Task<CloudResult<List<Membership>>> GetUserGroupMemeberships(string userId)
        {
            return Api.GET<List<Membership>>($"users/{userId}/memberships");
        }

        /// <summary>
        /// Starts all four requests before awaiting any, so they run concurrently. Only successful
        /// results are stored, so a failed call keeps the previous cached entry for that group.
        /// Group and member events fire while the lock is held.
        /// </summary>
        public async Task UpdateGroupInfo(string groupId)
        {
            var groupTask = GetGroup(groupId);
            var memberTask = GetGroupMember(groupId, CurrentUserID);
            var groupStorageTask = Cloud.Storage.GetStorage(groupId);
            var memberStorageTask = Cloud.Storage.GetMemberStorage(groupId, CurrentUserID);

            var groupResult = await groupTask.ConfigureAwait(false);
            var memberResult = await memberTask.ConfigureAwait(false);
            var groupStorageResult = await groupStorageTask.ConfigureAwait(false);
            var memberStorageResult = await memberStorageTask.ConfigureAwait(false);
            lock (_groupsLock)
            {
                if (groupResult.IsOK)
                {
                    _groups[groupId] = groupResult.Entity;
                    GroupUpdated?.Invoke(groupResult.Entity);
                }

                if (memberResult.IsOK)
                {
                    _groupMemberInfos[groupId] = memberResult.Entity;
                    GroupMemberUpdated?.Invoke(memberResult.Entity);
                }

                if (groupStorageResult.IsOK)
                {
                    _groupStorages[groupId] = groupStorageResult.Entity;
                }
                if (memberStorageResult.IsOK)
                {
                    _groupMemberStorages[groupId] = memberStorageResult.Entity;
                }
            }
        }

        /// <summary>
        /// Builds a submission pointing at the record owned by ownerId and PUTs it to the group's
        /// submissions, creating or replacing it.
        /// </summary>
        public Task<CloudResult<Submission>> UpsertSubmission(string groupId, string ownerId, string recordId, bool feature = false)
        {
            Submission submission = new Submission
            {
                GroupId = groupId,
                TargetRecordId = new RecordId(ownerId, recordId),
                Featured = feature
            };

            return Api.PUT<Submission>($"groups/{groupId}/submissions", submission);
        }

        public Task<CloudResult> DeleteSubmission(string groupId, string submissionId)
        {
            return Api.DELETE($"groups/{groupId}/submissions/{submissionId}");
        }
    }
}
