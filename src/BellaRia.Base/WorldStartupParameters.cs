/*
 * Describes how one world session should start: its name, access level, user limits, roles,
 * invites, ports, save behavior and timed restarts. Every persisted field carries the same
 * camelCase key for Newtonsoft.Json and System.Text.Json, and enum values travel as member names.
 * Defaults come from property initializers, so a key left out of the JSON keeps its initial value.
 * The obsolete forcePort key is accepted only on input and folded into the ForcePorts dictionary,
 * while Processed exists only in memory.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace BellaRia.Base
{
    /// <summary>
    /// Most settings start at their type default, but several are initialized: IsEnabled,
    /// AutoRecover and AutoSleep start true, UseCustomJoinVerifier false, MaxUsers 32, and
    /// AwayKickMinutes, IdleRestartInterval, ForcedRestartInterval and AutoSaveInterval -1. The
    /// DefaultValue(32) attribute on MaxUsers matches its initializer, so Newtonsoft settings that
    /// skip or fill default values treat 32 as the default. HideFromPublicListing,
    /// ForceResoniteLinkPort and SaveAsOwner are nullable, letting an absent value stay distinct
    /// from false, zero or the first enum member. Collections and strings stay null unless
    /// supplied.
    /// </summary>
    public class WorldStartupParameters
    {
        // string sessionName
        [JsonProperty(PropertyName = "sessionName")]
        [System.Text.Json.Serialization.JsonPropertyName("sessionName")]
        public string SessionName { get; set; }

        // string customSessionId
        [JsonProperty(PropertyName = "customSessionId")]
        [System.Text.Json.Serialization.JsonPropertyName("customSessionId")]
        public string CustomSessionId { get; set; }

        // string description
        [JsonProperty(PropertyName = "description")]
        [System.Text.Json.Serialization.JsonPropertyName("description")]
        public string Description { get; set; }

        // SessionAccessLevel accessLevel
        [JsonProperty(PropertyName = "accessLevel")]
        [System.Text.Json.Serialization.JsonPropertyName("accessLevel")]
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
        public SessionAccessLevel AccessLevel { get; set; }

        // bool useCustomJoinVerifier
        [JsonProperty(PropertyName = "useCustomJoinVerifier")]
        [System.Text.Json.Serialization.JsonPropertyName("useCustomJoinVerifier")]
        public bool UseCustomJoinVerifier { get; set; } = false;

        // bool? hideFromPublicListing
        [JsonProperty(PropertyName = "hideFromPublicListing")]
        [System.Text.Json.Serialization.JsonPropertyName("hideFromPublicListing")]
        public bool? HideFromPublicListing { get; set; }

        // List<string> tags
        [JsonProperty(PropertyName = "tags")]
        [System.Text.Json.Serialization.JsonPropertyName("tags")]
        public List<string> Tags { get; set; }

        // bool mobileFriendly
        [JsonProperty(PropertyName = "mobileFriendly")]
        [System.Text.Json.Serialization.JsonPropertyName("mobileFriendly")]
        public bool MobileFriendly { get; set; }

        // string loadWorldURL
        [JsonProperty(PropertyName = "loadWorldURL")]
        [System.Text.Json.Serialization.JsonPropertyName("loadWorldURL")]
        public string LoadWorldURL { get; set; }

        // string loadWorldPresetName
        [JsonProperty(PropertyName = "loadWorldPresetName")]
        [System.Text.Json.Serialization.JsonPropertyName("loadWorldPresetName")]
        public string LoadWorldPresetName { get; set; }

        // RecordId overrideCorrespondingWorldId
        [JsonProperty(PropertyName = "overrideCorrespondingWorldId")]
        [System.Text.Json.Serialization.JsonPropertyName("overrideCorrespondingWorldId")]
        public RecordId OverrideCorrespondingWorldId { get; set; }

        // ushort? forcePort
        [Obsolete("Legacy option, maps to LNL port. Use forcePorts instead")]
        [JsonProperty(PropertyName = "forcePort")]
        [System.Text.Json.Serialization.JsonPropertyName("forcePort")]
        public ushort? ForcePort
        {
            // Write-only bridge for the legacy key: a value such as 7777 becomes ForcePorts["lnl"]
            // = 7777, and null removes only that entry, leaving other keys intact. With no getter,
            // serializers never write forcePort back, so saved data carries the port under
            // forcePorts instead. When a payload holds both keys, the final "lnl" entry depends on
            // which key is read later.
            set
            {
                // Creates the dictionary on demand so a legacy payload without forcePorts still
                // gets one; even a null forcePort leaves an empty dictionary behind instead of
                // null.
                if (ForcePorts == null)
                    ForcePorts = new Dictionary<string, ushort>();
                // Removing a key that is absent does nothing, so a null value on a fresh
                // dictionary simply leaves it empty.
                if (value.HasValue)
                    ForcePorts["lnl"] = value.Value;
                else
                    ForcePorts.Remove("lnl");
            }
        }

        // Dictionary<string, ushort> forcePorts
        [JsonProperty(PropertyName = "forcePorts")]
        [System.Text.Json.Serialization.JsonPropertyName("forcePorts")]
        public Dictionary<string, ushort> ForcePorts { get; set; }

        // bool enableResoniteLink
        [JsonProperty(PropertyName = "enableResoniteLink")]
        [System.Text.Json.Serialization.JsonPropertyName("enableResoniteLink")]
        public bool EnableResoniteLink { get; set; }

        // ushort? forceResoniteLinkPort
        [JsonProperty(PropertyName = "forceResoniteLinkPort")]
        [System.Text.Json.Serialization.JsonPropertyName("forceResoniteLinkPort")]
        public ushort? ForceResoniteLinkPort { get; set; }

        // bool keepOriginalRoles
        [JsonProperty(PropertyName = "keepOriginalRoles")]
        [System.Text.Json.Serialization.JsonPropertyName("keepOriginalRoles")]
        public bool KeepOriginalRoles { get; set; }

        // Dictionary<string, string> defaultUserRoles
        [JsonProperty(PropertyName = "defaultUserRoles")]
        [System.Text.Json.Serialization.JsonPropertyName("defaultUserRoles")]
        public Dictionary<string, string> DefaultUserRoles { get; set; }

        // string roleCloudVariable
        [JsonProperty(PropertyName = "roleCloudVariable")]
        [System.Text.Json.Serialization.JsonPropertyName("roleCloudVariable")]
        public string RoleCloudVariable { get; set; }

        // string allowUserCloudVariable
        [JsonProperty(PropertyName = "allowUserCloudVariable")]
        [System.Text.Json.Serialization.JsonPropertyName("allowUserCloudVariable")]
        public string AllowUserCloudVariable { get; set; }

        // string denyUserCloudVariable
        [JsonProperty(PropertyName = "denyUserCloudVariable")]
        [System.Text.Json.Serialization.JsonPropertyName("denyUserCloudVariable")]
        public string DenyUserCloudVariable { get; set; }

        // string requiredUserJoinCloudVariable
        [JsonProperty(PropertyName = "requiredUserJoinCloudVariable")]
        [System.Text.Json.Serialization.JsonPropertyName("requiredUserJoinCloudVariable")]
        public string RequiredUserJoinCloudVariable { get; set; }

        // string requiredUserJoinCloudVariableDenyMessage
        [JsonProperty(PropertyName = "requiredUserJoinCloudVariableDenyMessage")]
        [System.Text.Json.Serialization.JsonPropertyName("requiredUserJoinCloudVariableDenyMessage")]
        public string RequiredUserJoinCloudVariableDenyMessage { get; set; }

        // List<string> parentSessionIds
        [JsonProperty(PropertyName = "parentSessionIds")]
        [System.Text.Json.Serialization.JsonPropertyName("parentSessionIds")]
        public List<string> ParentSessionIds { get; set; }

        // List<string> autoInviteUsernames
        [JsonProperty(PropertyName = "autoInviteUsernames")]
        [System.Text.Json.Serialization.JsonPropertyName("autoInviteUsernames")]
        public List<string> AutoInviteUsernames { get; set; }

        // List<string> inviteRequestHandlerUsernames
        [JsonProperty(PropertyName = "inviteRequestHandlerUsernames")]
        [System.Text.Json.Serialization.JsonPropertyName("inviteRequestHandlerUsernames")]
        public List<string> InviteRequestHandlerUsernames { get; set; }

        // string autoInviteMessage
        [JsonProperty(PropertyName = "autoInviteMessage")]
        [System.Text.Json.Serialization.JsonPropertyName("autoInviteMessage")]
        public string AutoInviteMessage { get; set; }

        // SaveAsOwner? saveAsOwner
        [JsonProperty(PropertyName = "saveAsOwner")]
        [System.Text.Json.Serialization.JsonPropertyName("saveAsOwner")]
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
        public SaveAsOwner? SaveAsOwner { get; set; }

        // bool saveOnExit
        [JsonProperty(PropertyName = "saveOnExit")]
        [System.Text.Json.Serialization.JsonPropertyName("saveOnExit")]
        public bool SaveOnExit { get; set; }

        // Are we waiting for user to login before starting the world
        [JsonProperty(PropertyName = "waitForLogin")]
        [System.Text.Json.Serialization.JsonPropertyName("waitForLogin")]
        public bool WaitForLogin { get; set; }

        /// <summary>
        /// Kept out of both JSON formats, so it is false on every new or deserialized instance;
        /// nothing in this class reads or sets it.
        /// </summary>
        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public bool Processed { get; set; }

        // Wether this session is enabled, so can be brought up on startup
        [JsonProperty(PropertyName = "isEnabled")]
        [System.Text.Json.Serialization.JsonPropertyName("isEnabled")]
        public bool IsEnabled { get; set; } = true;

        // int32 maxUsers
        [DefaultValue(32)]
        [JsonProperty(PropertyName = "maxUsers")]
        [System.Text.Json.Serialization.JsonPropertyName("maxUsers")]
        public int MaxUsers { get; set; } = 32;

        // double awayKickMinutes
        [JsonProperty(PropertyName = "awayKickMinutes")]
        [System.Text.Json.Serialization.JsonPropertyName("awayKickMinutes")]
        public double AwayKickMinutes { get; set; } = -1;

        // bool autoRecover
        [JsonProperty(PropertyName = "autoRecover")]
        [System.Text.Json.Serialization.JsonPropertyName("autoRecover")]
        public bool AutoRecover { get; set; } = true;

        // double idleRestartInterval
        [JsonProperty(PropertyName = "idleRestartInterval")]
        [System.Text.Json.Serialization.JsonPropertyName("idleRestartInterval")]
        public double IdleRestartInterval { get; set; } = -1;

        // double forcedRestartInterval
        [JsonProperty(PropertyName = "forcedRestartInterval")]
        [System.Text.Json.Serialization.JsonPropertyName("forcedRestartInterval")]
        public double ForcedRestartInterval { get; set; } = -1;

        // double autosaveInterval
        [JsonProperty(PropertyName = "autosaveInterval")]
        [System.Text.Json.Serialization.JsonPropertyName("autosaveInterval")]
        public double AutoSaveInterval { get; set; } = -1;

        // bool autoSleep
        [System.Text.Json.Serialization.JsonPropertyName("autoSleep")]
        [JsonProperty(PropertyName = "autoSleep")]
        public bool AutoSleep { get; set; } = true;
    }
}
