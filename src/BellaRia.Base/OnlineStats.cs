/*
 * Snapshots system-wide usage at one capture time as plain counters plus per-enum breakdowns. The
 * dictionaries start empty. The two getters read them with 0 as the answer for a missing key or a
 * null dictionary, so callers need no null or key checks.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace BellaRia.Base;

/// <summary>
/// System-wide online statistics snapshot
/// </summary>
public class OnlineStats
{
    [JsonProperty(PropertyName = "captureTimestamp")]
    [JsonPropertyName("captureTimestamp")]
    public DateTime CaptureTimestamp { get; set; }

    /// <summary>
    /// Each count is a separate field. Nothing here derives one count from another or checks that
    /// they agree.
    /// </summary>
    [JsonProperty(PropertyName = "registeredUsers")]
    [JsonPropertyName("registeredUsers")]
    public int RegisteredUsers { get; set; }

    [JsonProperty(PropertyName = "presentUsers")]
    [JsonPropertyName("presentUsers")]
    public int PresentUsers { get; set; }

    [JsonProperty(PropertyName = "awayUsers")]
    [JsonPropertyName("awayUsers")]
    public int AwayUsers { get; set; }

    [JsonProperty(PropertyName = "instanceCount")]
    [JsonPropertyName("instanceCount")]
    public int InstanceCount { get; set; }

    /// <summary>
    /// These four device counters are separate fields. Nothing here checks that they add up to
    /// PresentUsers or any other total.
    /// </summary>
    [JsonProperty(PropertyName = "usersInVR")]
    [JsonPropertyName("usersInVR")]
    public int UsersInVR { get; set; }

    [JsonProperty(PropertyName = "usersInScreen")]
    [JsonPropertyName("usersInScreen")]
    public int UsersInScreen { get; set; }

    [JsonProperty(PropertyName = "usersOnDesktop")]
    [JsonPropertyName("usersOnDesktop")]
    public int UsersOnDesktop { get; set; }

    [JsonProperty(PropertyName = "usersOnMobile")]
    [JsonPropertyName("usersOnMobile")]
    public int UsersOnMobile { get; set; }

    /// <summary>
    /// These four session-visibility counters are likewise set one by one, with no sum enforced
    /// against the access-level dictionaries below.
    /// </summary>
    [JsonProperty(PropertyName = "usersInVisiblePublicSessions")]
    [JsonPropertyName("usersInVisiblePublicSessions")]
    public int UsersInVisiblePublicSessions { get; set; }

    [JsonProperty(PropertyName = "usersInVisibleSemiAccessibleSessions")]
    [JsonPropertyName("usersInVisibleSemiAccessibleSessions")]
    public int UsersInVisibleSemiAccessibleSessions { get; set; }

    [JsonProperty(PropertyName = "usersInHiddenSessions")]
    [JsonPropertyName("usersInHiddenSessions")]
    public int UsersInHiddenSessions { get; set; }

    [JsonProperty(PropertyName = "usersInPrivateSessions")]
    [JsonPropertyName("usersInPrivateSessions")]
    public int UsersInPrivateSessions { get; set; }

    /// <summary>
    /// Tracks user count by access level for sessions that are in a VISIBLE state.
    /// </summary>
    [JsonProperty(PropertyName = "visibleSessionsByAccessLevel")]
    [JsonPropertyName("visibleSessionsByAccessLevel")]
    public Dictionary<SessionAccessLevel, int> VisibleSessionsByAccessLevel { get; set; } = new Dictionary<SessionAccessLevel, int>();

    /// <summary>
    /// Tracks user count by access level for sessions that are in a HIDDEN state.
    /// </summary>
    [JsonProperty(PropertyName = "hiddenSessionsByAccessLevel")]
    [JsonPropertyName("hiddenSessionsByAccessLevel")]
    public Dictionary<SessionAccessLevel, int> HiddenSessionsByAccessLevel { get; set; } = new Dictionary<SessionAccessLevel, int>();

    /// <summary>
    /// Tracks user count by access level for sessions that are in a VISIBLE state and have AT LEAST 1 present user.
    /// </summary>
    [JsonProperty(PropertyName = "activeVisibleSessionsByAccessLevel")]
    [JsonPropertyName("activeVisibleSessionsByAccessLevel")]
    public Dictionary<SessionAccessLevel, int> ActiveVisibleSessionsByAccessLevel { get; set; } = new Dictionary<SessionAccessLevel, int>();

    /// <summary>
    /// Tracks user count by access level for sessions that are in a HIDDEN state and have AT LEAST 1 present user.
    /// </summary>
    [JsonProperty(PropertyName = "activeHiddenSessionsByAccessLevel")]
    [JsonPropertyName("activeHiddenSessionsByAccessLevel")]
    public Dictionary<SessionAccessLevel, int> ActiveHiddenSessionsByAccessLevel { get; set; } = new Dictionary<SessionAccessLevel, int>();

    /// <summary>
    /// Tracks user count by access level across all sessions, regardless of session visibility.
    /// </summary>
    [JsonProperty(PropertyName = "usersBySessionAccessLevel")]
    [JsonPropertyName("usersBySessionAccessLevel")]
    public Dictionary<SessionAccessLevel, int> UsersBySessionAccessLevel { get; set; } = new Dictionary<SessionAccessLevel, int>();

    /// <summary>
    /// Tracks user count by client type.
    /// </summary>
    [JsonProperty(PropertyName = "usersByClientType")]
    [JsonPropertyName("usersByClientType")]
    public Dictionary<UserSessionType, int> UsersByClientType { get; set; } = new Dictionary<UserSessionType, int>();

    /// <summary>
    /// Gets the count of users at a given access level across all sessions. Returns 0 if not found.
    /// </summary>
    public int GetUsersBySessionAccessLevel(SessionAccessLevel accessLevel)
    {
        // JSON that sets the dictionary to null replaces its empty initializer, so this guard
        // returns 0 instead of throwing.
        if (UsersBySessionAccessLevel == null) return 0;
        // TryGetValue leaves count at 0 when the key is absent, so a missing access level and a
        // stored zero read the same.
        UsersBySessionAccessLevel.TryGetValue(accessLevel, out int count);
        return count;
    }

    /// <summary>
    /// Gets the count of users using a given client type. Returns 0 if not found.
    /// </summary>
    public int GetUsersByClientType(UserSessionType type)
    {
        // Same null guard as above, for the client-type dictionary.
        if (UsersByClientType == null) return 0;
        // A client type with no entry returns 0, the same as one stored with a zero count.
        UsersByClientType.TryGetValue(type, out int count);
        return count;
    }
}
