/*
 * Supplies the local user's presence, app version, device and session data for status updates. It
 * also receives online status changes, sign-in and sign-out calls, and update begin and finish
 * calls.
 */
using System;
using System.Threading.Tasks;

namespace BellaRia.Base;

public interface IUserStatusSource
{
    public bool LoadingOnlineStatus { get; }

    public string AppVersion { get; }

    public bool IsMobile { get; }

    public UserSessionType SessionType { get; }

    public bool IsUserPresent { get; }

    public DateTime LastPresenceTimestamp { get; }

    public OutputDevice? OutputDevice { get; }

    public void OnlineStatusChanged(OnlineStatus status);

    public void SignIn();

    public Task SignOut();

    public bool BeginUpdate();

    public void FinishUpdate();

    public bool UpdateSessions(UserStatus status, bool forceUpdate);

    public DateTime LastSessionChangeTimestamp { get; }
}
