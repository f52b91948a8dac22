/*
 * The presence a user broadcasts from one of their user sessions (one app instance): online
 * status, device, session type, the sessions they are in and their public key. A contact may have
 * several at once; IsDominantOver picks the one to show. A status is re-sent at least every
 * StatusHeartbeat while online, and counts as expired once it is older than two and a half
 * heartbeats. The sessions are listed by hash (see UserSessionMetadata); the match methods turn
 * known SessionInfo objects into the same hashes to recognise them.
 */
using MessagePack;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;

namespace BellaRia.Base;

[MessagePackObject(true)]
public class UserStatus
{
    public static TimeSpan StatusHeartbeat => TimeSpan.FromMinutes(2);

    [JsonProperty(PropertyName = "userId")]
    [JsonPropertyName("userId")]
    public string UserId { get; set; }

    [JsonProperty(PropertyName = "userSessionId")]
    [JsonPropertyName("userSessionId")]
    public string UserSessionId { get; set; }

    [JsonProperty(PropertyName = "sessionType")]
    [JsonPropertyName("sessionType")]
    [Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter))]
    [System.Text.Json.Serialization.JsonConverter(typeof(JsonStringEnumConverter))]
    public UserSessionType SessionType { get; set; }

    [JsonProperty(PropertyName = "onlineStatus")]
    [JsonPropertyName("onlineStatus")]
    [Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter))]
    [System.Text.Json.Serialization.JsonConverter(typeof(JsonStringEnumConverter))]
    public OnlineStatus? OnlineStatus { get; set; }

    [JsonProperty(PropertyName = "outputDevice")]
    [JsonPropertyName("outputDevice")]
    [Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter))]
    [System.Text.Json.Serialization.JsonConverter(typeof(JsonStringEnumConverter))]
    public OutputDevice? OutputDevice { get; set; }

    [JsonProperty(PropertyName = "isPresent")]
    [JsonPropertyName("isPresent")]
    public bool IsPresent { get; set; }

    [JsonProperty(PropertyName = "isMobile")]
    [JsonPropertyName("isMobile")]
    public bool IsMobile { get; set; }

    [JsonProperty(PropertyName = "appVersion")]
    [JsonPropertyName("appVersion")]
    public string AppVersion { get; set; }

    [JsonProperty(PropertyName = "lastStatusChange")]
    [JsonPropertyName("lastStatusChange")]
    public DateTime LastStatusChange { get; set; }

    [JsonProperty(PropertyName = "lastPresenceTimestamp")]
    [JsonPropertyName("lastPresenceTimestamp")]
    public DateTime? LastPresenceTimestamp { get; set; }

    [JsonProperty(PropertyName = "sessions")]
    [JsonPropertyName("sessions")]
    public List<UserSessionMetadata> Sessions { get; set; }

    /// <summary>
    /// Index into Sessions of the session the user is focused on; -1 (or any index outside the
    /// list) means none.
    /// </summary>
    [JsonProperty(PropertyName = "currentSessionIndex")]
    [JsonPropertyName("currentSessionIndex")]
    public int CurrentSessionIndex { get; set; } = -1;

    [JsonProperty(PropertyName = "publicRSAKey")]
    [JsonPropertyName("publicRSAKey")]
    public RSAParametersData PublicRSAKey { get; set; }

    [Newtonsoft.Json.JsonIgnore]
    [System.Text.Json.Serialization.JsonIgnore]
    [IgnoreMember]
    public UserSessionMetadata CurrentSession
    {
        get
        {
            var sessions = Sessions;
            if (sessions == null || CurrentSessionIndex < 0 || CurrentSessionIndex >= sessions.Count)
                return null;
            return sessions[CurrentSessionIndex];
        }
    }

    [Newtonsoft.Json.JsonIgnore]
    [System.Text.Json.Serialization.JsonIgnore]
    [IgnoreMember]
    public bool IsExpired
    {
        get
        {
            var changed = LastStatusChange.Kind == DateTimeKind.Local ? LastStatusChange.ToUniversalTime() : LastStatusChange;
            return DateTime.UtcNow - changed > StatusHeartbeat * 2.5;
        }
    }

    /// <summary>
    /// Decides which of two statuses of the same user is shown. Any status dominates null. A
    /// status that has not expired wins over an expired one; then the more available online
    /// status wins (Sociable, Online, Busy, Away, then Offline or Invisible, then none); then a
    /// present user wins over an absent one; then a status with a current session wins; and last
    /// the more recent change wins. A status does not dominate an equal one.
    /// </summary>
    public bool IsDominantOver(UserStatus other)
    {
        if (other == null)
            return true;

        if (IsExpired != other.IsExpired)
            return !IsExpired;

        var rank = GetAvailabilityRank(OnlineStatus);
        var otherRank = GetAvailabilityRank(other.OnlineStatus);
        if (rank != otherRank)
            return rank > otherRank;

        if (IsPresent != other.IsPresent)
            return IsPresent;

        var hasSession = CurrentSession != null;
        if (hasSession != (other.CurrentSession != null))
            return hasSession;

        return LastStatusChange > other.LastStatusChange;
    }

    public bool IsMatchingSession(SessionInfo info, UserSessionMetadata metadata)
    {
        if (info?.SessionId == null || metadata?.SessionHash == null)
            return false;

        return string.Equals(ComputeSessionHash(info.SessionId), metadata.SessionHash, StringComparison.OrdinalIgnoreCase);
    }

    public SessionInfo MatchSessionInfo(IEnumerable<SessionInfo> infos, UserSessionMetadata metadata)
    {
        foreach (var info in infos)
        {
            if (IsMatchingSession(info, metadata))
                return info;
        }
        return null;
    }

    /// <summary>
    /// Adds every session of infos to map, keyed by its hash as this status would list it. An
    /// existing entry with the same hash is replaced.
    /// </summary>
    public void CreateSessionMap(IEnumerable<SessionInfo> infos, Dictionary<string, SessionInfo> map)
    {
        foreach (var info in infos)
        {
            if (info?.SessionId == null)
                continue;
            map[ComputeSessionHash(info.SessionId)] = info;
        }
    }

    private string ComputeSessionHash(string sessionId)
    {
        var text = sessionId.ToLowerInvariant() + ":" + UserSessionId;
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(text));
        return Convert.ToHexStringLower(hash);
    }

    private static int GetAvailabilityRank(OnlineStatus? status) => status switch
    {
        Base.OnlineStatus.Sociable => 5,
        Base.OnlineStatus.Online => 4,
        Base.OnlineStatus.Busy => 3,
        Base.OnlineStatus.Away => 2,
        Base.OnlineStatus.Offline or Base.OnlineStatus.Invisible => 1,
        _ => 0,
    };
}
