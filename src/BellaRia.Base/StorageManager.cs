using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace BellaRia.Base;

public class StorageManager : BellaRiaModule
{
    public static float[] storageUpdateDelays = [1f, 5f, 15f, 30f];
    private bool _updateCurrentUserStorage;
    private Storage _currentUserStorage;

    // Keys are the user or group IDs
    private ConcurrentDictionary<string, bool> _storageDirty = [];
    private ConcurrentDictionary<string, bool> _updatingStorage = [];

    public StorageManager(BellaRiaInterface cloud) : base(cloud)
    {
    }

    public long? CurrentStorageQuota => CurrentStorage?.QuotaBytes;
    public long? CurrentStorageUsed => CurrentStorage?.UsedBytes;
    public long? CurrentStorageFree => CurrentStorageQuota - CurrentStorageUsed;

    public Storage CurrentStorage
    {
        get => _currentUserStorage;
        set
        {
            if (ReferenceEquals(value, _currentUserStorage))
                return;

            _currentUserStorage = value;
            StorageUpdated?.Invoke(_currentUserStorage);
        }
    }

    /// <summary>
    /// This flags the user to have the their storage updated in the next loop.
    /// </summary>
    public void ScheduleUpdateCurrentUserStorage()
    {
        _updateCurrentUserStorage = true;
    }

    /// <summary>
    /// Marks the current user's storage dirty, will cause an update in the next update loop.
    /// Use this if you've wrote or deleted an asset
    /// </summary>
    public void MarkUserStorageDirty()
    {
        MarkStorageDirty(CurrentUserID);
    }

    /// <summary>
    /// Marks a user or group's storage dirty, will cause an update in the next update loop.
    /// Use this if you've wrote or deleted an asset
    /// </summary>
    public void MarkStorageDirty(string ownerId)
    {
        _storageDirty.TryAdd(ownerId, true);
    }

    public async Task<CloudResult<Storage>> UpdateCurrentUserStorage()
    {
        if (CurrentUserID == null)
            throw new Exception("No current user!");

        var result = await GetStorage(CurrentUserID).ConfigureAwait(false);
        if (result.IsOK && CurrentUserID == result.Entity.OwnerId)
            CurrentStorage = result.Entity;
        return result;
    }

    public async Task UpdateStorage(string ownerId)
    {
        if (CurrentUser != null)
        {
            var ownerType = IdUtil.GetOwnerType(ownerId);
            var signedInUserId = CurrentUserID;
            foreach (var delay in storageUpdateDelays)
            {
                await Task.Delay(TimeSpan.FromSeconds(delay)).ConfigureAwait(false);
                if (CurrentUserID != signedInUserId)
                    break;
                if (ownerType == OwnerType.User)
                    await UpdateCurrentUserStorage().ConfigureAwait(false);
                else
                    await Cloud.Groups.UpdateGroupInfo(ownerId).ConfigureAwait(false);
            }
        }
        _updatingStorage.TryRemove(ownerId, out _);
    }

    internal void Update()
    {
        if (_updateCurrentUserStorage && CurrentUserID != null)
        {
            _updateCurrentUserStorage = false;
            _ = Task.Run(UpdateCurrentUserStorage);
        }
        foreach (var kvp in _storageDirty)
        {
            if (!_updatingStorage.TryAdd(kvp.Key, true))
                continue;
            var ownerId = kvp.Key;
            _storageDirty.TryRemove(ownerId, out _);
            _ = Task.Run(async () =>
            {
                await UpdateStorage(ownerId).ConfigureAwait(false);
            });
        }
    }

    internal void Reset()
    {
        CurrentStorage = null;
    }

    public event Action<Storage> StorageUpdated;

    public Task<CloudResult<Storage>> GetStorage(string ownerId)
    {
        return Api.GET<Storage>($"{Cloud.GetOwnerPath(ownerId)}/{ownerId}/storage", authenticate: true);
    }

    public Task<CloudResult<Storage>> GetMemberStorage(string ownerId, string userId)
    {
        return Api.GET<Storage>($"groups/{ownerId}/members/{userId}/storage", authenticate: true);
    }
}
