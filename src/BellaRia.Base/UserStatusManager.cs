/*
 * Keeps the signed-in user's presence status and derives automatic away from whether the status
 * source reports the user present. Changes are broadcast to contacts through the hub client.
 * Update drives the work: under a lock it adjusts the local online status, then DoUpdate
 * re-uploads the session's public RSA key at most every six hours and rebuilds the shared
 * UserStatus, broadcasting only when something changed. SignIn creates a fresh status with a new
 * session ID. SignOut marks the status offline, broadcasts once if it was visible and then clears
 * it, which stops later updates.
 */
using Elements.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace BellaRia.Base;

public class UserStatusManager : BellaRiaModule
{
    public bool ForceInvisible { get; set; }
    public IUserStatusSource StatusSource { get; set; }
    public bool QuietMode;

    public string UserSessionId => status?.UserSessionId;

    public bool LoadingOnlineStatus => StatusSource?.LoadingOnlineStatus ?? false;

    private OnlineStatus _onlineStatus;
    /// <summary>
    /// Setting a different value notifies the status source; Update writes the backing field
    /// directly for auto-away, so those switches bypass this notification.
    /// </summary>
    public OnlineStatus OnlineStatus
    {
        get => _onlineStatus;
        set
        {
            if (value != _onlineStatus)
            {
                _onlineStatus = value;
                StatusSource?.OnlineStatusChanged(_onlineStatus);
            }
        }
    }
    public float AwayActivateSeconds = 60f;
    public bool IsPresent { get; private set; }
    public bool IsAutoAway { get; private set; }

    /// <summary>
    /// Null while no user is signed in and after SignOut; Update, SignIn and SignOut change it
    /// under _lock.
    /// </summary>
    private UserStatus status;
    private DateTime lastSessionChangeTimestamp;
    private DateTime lastPublicKeyUpdateTimestamp;
    private CancellationTokenSource publicKeyCancellationSource;
    private bool _forceUpdate;
    private object _lock = new object();

    public UserStatusManager(BellaRiaInterface cloud) : base(cloud)
    {
        InitializeNewStatus();
    }

    /// <summary>
    /// Auto-away example: the source reports the user absent while Online, so the status becomes
    /// Away with IsAutoAway set; once the user is present again it returns to Online. A manual Away
    /// has IsAutoAway false and is left alone.
    /// </summary>
    internal void Update()
    {
        if (StatusSource?.IsUserPresent ?? false)
        {
            IsPresent = true;
            if (OnlineStatus == OnlineStatus.Away && IsAutoAway)
            {
                _onlineStatus = OnlineStatus.Online;
                IsAutoAway = false;
            }
        }
        else
        {
            IsPresent = false;
            if (OnlineStatus == OnlineStatus.Online)
            {
                _onlineStatus = OnlineStatus.Away;
                IsAutoAway = true;
            }
        }
        // Any status other than Away, such as one set through the property, drops the auto-away
        // mark.
        if (OnlineStatus != OnlineStatus.Away)
        {
            IsAutoAway = false;
        }
        lock (_lock)
        {
            if (status == null)
                return;
            DoUpdate();
        }
    }

    internal void ForceUpdate()
    {
        _forceUpdate = true;
    }

    private void UpdatePublicKey()
    {
        // Allows one upload per six hours; after InitializeNewStatus the default timestamp makes
        // the elapsed time huge, so the first update uploads at once, while an upload two hours
        // ago skips this one.
        if ((DateTime.UtcNow - lastPublicKeyUpdateTimestamp).TotalHours < 6)
            return;
        if (publicKeyCancellationSource != null)
            return;
        publicKeyCancellationSource = new CancellationTokenSource();
        var token = publicKeyCancellationSource.Token;
        var currentStatus = status;
        _ = Task.Run(async () =>
        {
            try
            {
                var result = await Cloud.Users.UpdatePublicKey(currentStatus.UserId, currentStatus.UserSessionId, currentStatus.PublicRSAKey).ConfigureAwait(false);
                // The timestamp moves only on success, so a failed upload is retried on a later
                // Update once the source field is cleared.
                if (result.IsOK && !token.IsCancellationRequested)
                    lastPublicKeyUpdateTimestamp = DateTime.UtcNow;
            }
            catch (Exception e)
            {
                UniLog.Error("Exception when updating public key:\n" + e, stackTrace: true);
            }
            finally
            {
                // After a cancel, InitializeNewStatus has already reset the source field, which
                // may now guard a newer upload, so it is not cleared here.
                if (!token.IsCancellationRequested)
                    publicKeyCancellationSource = null;
            }
        });
    }

    private void UpdateStatus()
    {
        var shouldBeOffline = _onlineStatus == OnlineStatus.Invisible || _onlineStatus == OnlineStatus.Offline;
        var wasOffline = status.OnlineStatus == OnlineStatus.Invisible || status.OnlineStatus == OnlineStatus.Offline;

        bool anyChanges = StatusSource?.BeginUpdate() ?? false;
        anyChanges |= _forceUpdate;

        var outputDevice = shouldBeOffline ? null : StatusSource?.OutputDevice;
        // A changed output device forces a refresh. So does more than StatusHeartbeat since the
        // last change while visible, which keeps the status fresh even when nothing else moves.
        anyChanges |=
            outputDevice != status.OutputDevice ||
            (DateTime.UtcNow - status.LastStatusChange > UserStatus.StatusHeartbeat && !shouldBeOffline);

        // Only WebSocket sessions compare online status and presence here; going offline counts
        // only when coming from a visible state, and staying offline counts as no change.
        if (status.SessionType == UserSessionType.WebSocket)
        {
            if (shouldBeOffline)
                anyChanges |= !wasOffline;
            else
                anyChanges |= _onlineStatus != status.OnlineStatus || IsPresent != status.IsPresent;
        }

        // Update session data
        if (StatusSource != null && !shouldBeOffline)
        {
            var sourceSessionChangeTimestamp = StatusSource.LastSessionChangeTimestamp;
            var sessionChanges = sourceSessionChangeTimestamp != lastSessionChangeTimestamp;
            // Session data is rebuilt when anything changed or the source's session timestamp
            // moved; UpdateSessions may itself report further changes.
            if (anyChanges || sessionChanges)
            {
                anyChanges |= StatusSource.UpdateSessions(status, anyChanges);
                lastSessionChangeTimestamp = sourceSessionChangeTimestamp;
            }
        }

        if (!anyChanges)
            return;

        if (status.SessionType == UserSessionType.Offline)
        {
            status.OnlineStatus = null;
            status.OutputDevice = null;
            status.IsPresent = false;
        }
        else if (shouldBeOffline)
        {
            SetStatusToOffline();
        }
        else
        {
            status.OnlineStatus = _onlineStatus;
            status.OutputDevice = outputDevice;
            status.IsPresent = IsPresent;
            if (IsPresent)
            {
                status.LastPresenceTimestamp = StatusSource?.LastPresenceTimestamp;
            }
        }
        status.LastStatusChange = DateTime.UtcNow;
        _forceUpdate = false;

        // Nothing is broadcast while staying offline, though the status fields and timestamp were
        // still updated above.
        if (shouldBeOffline && wasOffline)
            return;

        var currentStatus = status;
        _ = Task.Run(async () =>
        {
            await Cloud.HubClient.BroadcastStatus(currentStatus, BroadcastTarget.ALL_CONTACTS).ConfigureAwait(false);
        });
    }

    private void DoUpdate()
    {
        if (status == null)
            return;
        UpdatePublicKey();
        UpdateStatus();
    }

    /// <summary>
    /// Each sign-in starts as Invisible, so nothing is broadcast until a visible status is chosen.
    /// </summary>
    internal void SignIn()
    {
        lock (_lock)
        {
            InitializeNewStatus();
            _onlineStatus = OnlineStatus.Invisible;
            StatusSource?.SignIn();
        }
    }

    internal void SendStatusToUser(string userId)
    {
        var currentStatus = status;
        UniLog.Log($"SendStatusToUser: {userId}. OnlineStatus: {currentStatus?.OnlineStatus}");
        if (currentStatus == null || currentStatus.OnlineStatus == OnlineStatus.Invisible)
            return;
        _ = Task.Run(async () =>
        {
            await Cloud.HubClient.BroadcastStatus(currentStatus, BroadcastTarget.ToContact(userId)).ConfigureAwait(false);
        });
    }

    internal async Task SignOut()
    {
        if (status == null)
            return;

        // The offline broadcast starts inside the lock but is awaited only after the status source
        // has signed out, so the two run concurrently.
        Task sendStatus;
        lock (_lock)
        {
            var wasOffline = status.OnlineStatus == OnlineStatus.Invisible || status.OnlineStatus == OnlineStatus.Offline;
            SetStatusToOffline();
            if (!wasOffline)
            {
                var currentStatus = status;
                sendStatus = Task.Run(async () =>
                {
                    await Cloud.HubClient.BroadcastStatus(currentStatus, BroadcastTarget.ALL_CONTACTS).ConfigureAwait(false);
                });
            }
            else
                sendStatus = Task.CompletedTask;
            status = null;
        }
        if (StatusSource != null)
            await StatusSource.SignOut().ConfigureAwait(false);
        await sendStatus.ConfigureAwait(false);
    }

    /// <summary>
    /// Called by UpdateStatus when the wanted state is offline and by SignOut; along with the
    /// offline state it empties the session list and sets the session index to -1.
    /// </summary>
    private void SetStatusToOffline()
    {
        status.OnlineStatus = OnlineStatus.Offline;
        status.LastStatusChange = DateTime.UtcNow;
        status.IsPresent = false;
        status.Sessions.Clear();
        status.CurrentSessionIndex = -1;
    }

    private void InitializeNewStatus()
    {
        // With no signed-in user the status stays null, and each update path returns early.
        if (Cloud.Session.CurrentUser == null)
        {
            status = null;
            return;
        }

        // Cancelling lets a still-running key upload finish without touching the timestamp or the
        // source field of this new status.
        publicKeyCancellationSource?.Cancel();
        publicKeyCancellationSource = null;
        // Default timestamps force an immediate key upload on the next update. Unless the source
        // reports the same default, they also force a session resync.
        lastSessionChangeTimestamp = default;
        lastPublicKeyUpdateTimestamp = default;
        status = new UserStatus();
        status.UserId = CurrentUserID;
        status.UserSessionId = Guid.CreateVersion7().ToString();
        status.SessionType = StatusSource?.SessionType ?? UserSessionType.Unknown;
        status.IsMobile = StatusSource?.IsMobile ?? false;
        status.AppVersion = StatusSource?.AppVersion;
        status.PublicRSAKey = Cloud.Security.PublicKey;
        status.OnlineStatus = OnlineStatus.Offline;
        status.Sessions = [];
    }
}
