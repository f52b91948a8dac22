/*
 * Models release builds with their changelogs, and release channels that point an application at a
 * build and a configuration. A Build gathers changes, known issues and notes. Each change names
 * contributors, reporters and the platforms it touches, with localized text held in
 * MultiLanguageValue. BuildChannel is the only type with logic: GenerateChannelId mints the CH-
 * prefixed IDs that IsValid later requires. ExtractConfigId splits an owner-qualified ConfigId
 * into its two parts, but only once ConfigReferenceType is ConfigId. Single enum properties travel
 * by name, while enums inside collections follow the serializers' defaults.
 */
using Elements.Core;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace BellaRia.Base
{
    /// <summary>
    /// Each check compares against a single enum member, so only Windows_x64 counts as Windows and
    /// only Linux_x64 as Linux. IsDesktop is their union, so any other platform is not desktop
    /// until it is added here.
    /// </summary>
    public static class BuildPlatformExtensions
    {
        public static bool IsWindows(this BuildPlatform platform) => platform == BuildPlatform.Windows_x64;
        public static bool IsLinux(this BuildPlatform platform) => platform == BuildPlatform.Linux_x64;

        public static bool IsDesktop(this BuildPlatform platform) => IsWindows(platform) || IsLinux(platform);
    }

    /// <summary>
    /// Descriptor for a specific build
    /// </summary>
    public class Build
    {
        /// <summary>
        /// App this build is for
        /// </summary>
        [JsonProperty(PropertyName = "application")]
        [System.Text.Json.Serialization.JsonPropertyName("application")]
        [JsonConverter(typeof(StringEnumConverter))]
        [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
        public BuildApplication Application { get; set; }

        /// <summary>
        /// Main version that identifies this build
        /// </summary>
        [JsonProperty(PropertyName = "version")]
        [System.Text.Json.Serialization.JsonPropertyName("version")]
        public VersionNumber Version { get; set; }

        /// <summary>
        /// Extra version info to display to the user
        /// </summary>
        [JsonProperty(PropertyName = "alternateVersionNumber")]
        [System.Text.Json.Serialization.JsonPropertyName("alternateVersionNumber")]
        public string? AlternateVersionNumber { get; set; }

        /// <summary>
        /// Describes the build from the updater point of view. This doesn't explain changes this build introduced
        /// since that is handled by the changes list, but some global description from the updater
        /// 
        /// This is usually a more generic "Why you should update to this version" or some useful description
        /// </summary>
        [JsonProperty(PropertyName = "description")]
        [System.Text.Json.Serialization.JsonPropertyName("description")]
        public MultiLanguageValue<string>? Description { get; set; }

        /// <summary>
        /// URI of a graphic used to represent the build on the UI
        /// </summary>
        [JsonProperty(PropertyName = "graphic")]
        [System.Text.Json.Serialization.JsonPropertyName("graphic")]
        public MultiLanguageValue<Uri>? Graphic { get; set; }

        /// <summary>
        /// List of changes between this and previous version
        /// </summary>
        [JsonProperty(PropertyName = "changes")]
        [System.Text.Json.Serialization.JsonPropertyName("changes")]
        public List<BuildChange>? Changes { get; set; }

        /// <summary>
        /// List of Known Issues
        /// </summary>
        [JsonProperty(PropertyName = "knownIssues")]
        [System.Text.Json.Serialization.JsonPropertyName("knownIssues")]
        public List<BuildNote>? KnownIssues { get; set; }

        /// <summary>
        /// List of Notes
        /// </summary>
        [JsonProperty(PropertyName = "notes")]
        [System.Text.Json.Serialization.JsonPropertyName("notes")]
        public List<BuildNote>? Notes { get; set; }

        /// <summary>
        /// Name of the branch this version was built from
        /// </summary>
        [JsonProperty(PropertyName = "branch")]
        [System.Text.Json.Serialization.JsonPropertyName("branch")]
        public string? Branch { get; set; }

        /// <summary>
        /// Nullable with no default, so an absent key deserializes to null. Nothing in this class
        /// links it to Branch.
        /// </summary>
        [JsonProperty(PropertyName = "mergedBranch")]
        [System.Text.Json.Serialization.JsonPropertyName("mergedBranch")]
        public string? MergedBranch { get; set; }
    }

    /// <summary>
    /// Descriptor for a specific change between builds
    /// </summary>
    public class BuildChange
    {
        /// <summary>
        /// UID for this change, unique per app
        /// </summary>
        [JsonProperty(PropertyName = "changeId")]
        [System.Text.Json.Serialization.JsonPropertyName("changeId")]
        public string ChangeId { get; set; } = null!;

        /// <summary>
        /// Localized description of this change
        /// </summary>
        [JsonProperty(PropertyName = "description")]
        [System.Text.Json.Serialization.JsonPropertyName("description")]
        public MultiLanguageValue<string> Description { get; set; } = null!;

        /// <summary>
        /// Type of change
        /// </summary>
        [JsonProperty(PropertyName = "type")]
        [System.Text.Json.Serialization.JsonPropertyName("type")]
        [JsonConverter(typeof(StringEnumConverter))]
        [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
        public BuildChangeType Type { get; set; }

        /// <summary>
        /// Indicates that this build is WIP and will be most likely overridden by later versions of this same build
        /// </summary>
        [JsonProperty(PropertyName = "workInProgress")]
        [System.Text.Json.Serialization.JsonPropertyName("workInProgress")]
        public bool WorkInProgress { get; set; }

        /// <summary>
        /// Indicates that this change is only related to some branches, not the main one
        /// </summary>
        [JsonProperty(PropertyName = "branchSpecific")]
        [System.Text.Json.Serialization.JsonPropertyName("branchSpecific")]
        public bool BranchSpecific { get; set; }

        /// <summary>
        /// Any GitHub issues related to this change
        /// </summary>
        [JsonProperty(PropertyName = "relatedIssues")]
        [System.Text.Json.Serialization.JsonPropertyName("relatedIssues")]
        public List<IssueReference>? RelatedIssues { get; set; }

        /// <summary>
        /// Users that contributed to the change
        /// </summary>
        [JsonProperty(PropertyName = "contributors")]
        [System.Text.Json.Serialization.JsonPropertyName("contributors")]
        public List<BuildUser>? Contributors { get; set; }


        /// <summary>
        /// Users that reported issues
        /// </summary>
        [JsonProperty(PropertyName = "reporters")]
        [System.Text.Json.Serialization.JsonPropertyName("reporters")]
        public List<BuildUser>? Reporters { get; set; }

        /// <summary>
        /// Platforms the change affects
        /// </summary>
        [JsonProperty(PropertyName = "affectedPlatforms")]
        [System.Text.Json.Serialization.JsonPropertyName("affectedPlatforms")]
        public HashSet<BuildPlatform>? AffectedPlatforms { get; set; }

        /// <summary>
        /// No string enum converter is applied to the set elements. Unless serializer settings add
        /// one, each PublishingPlatform is written as a number, as are the elements of
        /// AffectedPlatforms, so reordering those enums changes stored values. The hash set also
        /// drops duplicate entries on load.
        /// </summary>
        [JsonProperty(PropertyName = "excludedPublishingPlatforms")]
        [System.Text.Json.Serialization.JsonPropertyName("excludedPublishingPlatforms")]
        public HashSet<PublishingPlatform>? ExcludedPublishingPlatforms { get; set; }
    }

    /// <summary>
    /// Binds an owner and an application to a build and a configuration. Each of the two is reached
    /// through a reference type plus an ID string.
    /// </summary>
    public class BuildChannel
    {
        /// <summary>
        /// A property, not a cached value, so every read makes a new ID. Version 7 GUIDs begin with
        /// a millisecond timestamp, so IDs tend to sort by creation time. The CH- prefix is what
        /// IsValid checks for.
        /// </summary>
        public static string GenerateChannelId => $"CH-{Guid.CreateVersion7()}";

        [JsonProperty(PropertyName = "channelId")]
        [System.Text.Json.Serialization.JsonPropertyName("channelId")]
        public string ChannelId { get; set; } = null!;
        [JsonProperty(PropertyName = "ownerId")]
        [System.Text.Json.Serialization.JsonPropertyName("ownerId")]
        public string OwnerId { get; set; } = null!;
        /// <summary>
        /// Written as its enum name, so renaming a BuildApplication member changes how stored
        /// channels read back.
        /// </summary>
        [JsonProperty(PropertyName = "application")]
        [System.Text.Json.Serialization.JsonPropertyName("application")]
        [JsonConverter(typeof(StringEnumConverter))]
        [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
        public BuildApplication Application { get; set; }

        /// <summary>
        /// Written by name under the buildReferenceId key; the Undefined value makes IsValid fail.
        /// </summary>
        [JsonProperty(PropertyName = "buildReferenceId")]
        [System.Text.Json.Serialization.JsonPropertyName("buildReferenceId")]
        [JsonConverter(typeof(StringEnumConverter))]
        [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
        public BuildReferenceType BuildReferenceType { get; set; }
        /// <summary>
        /// Must be non-blank for IsValid, whatever BuildReferenceType holds.
        /// </summary>
        [JsonProperty(PropertyName = "buildId")]
        [System.Text.Json.Serialization.JsonPropertyName("buildId")]
        public string? BuildId { get; set; }


        /// <summary>
        /// Decides how ConfigId is read. Only the ConfigId member lets ExtractConfigId run, and
        /// Undefined makes IsValid fail.
        /// </summary>
        [JsonProperty(PropertyName = "configReferenceId")]
        [System.Text.Json.Serialization.JsonPropertyName("configReferenceId")]
        [JsonConverter(typeof(StringEnumConverter))]
        [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
        public ConfigReferenceType ConfigReferenceType { get; set; }
        [JsonProperty(PropertyName = "configId")]
        [System.Text.Json.Serialization.JsonPropertyName("configId")]
        public string? ConfigId { get; set; }

        /// <summary>
        /// Throws InvalidOperationException unless ConfigReferenceType is ConfigId, before ConfigId
        /// is touched; a null ConfigId then throws NullReferenceException. The value must contain
        /// exactly one colon. For example, owner:cfg gives owner and cfg, a:b:c or a value with no
        /// colon throws, and a lone colon yields two empty strings without error.
        /// </summary>
        public void ExtractConfigId(out string ownerId, out string configId)
        {
            if (ConfigReferenceType != ConfigReferenceType.ConfigId)
            {
                throw new InvalidOperationException("ConfigId Reference Type is not ConfigId");
            }

            var split = ConfigId!.Split(':');

            // A value with no colon splits into one element and extra colons give more than two,
            // so both are rejected here.
            if (split.Length != 2)
                throw new Exception("Invalid ConfigId");

            ownerId = split[0];
            configId = split[1];
        }
        /// <summary>
        /// Not serialized. The checks run in order, and the first failure returns false. A valid
        /// channel needs a ChannelId with an exact, case-sensitive CH- prefix, neither reference
        /// type Undefined, and non-blank BuildId and ConfigId. The colon format is not checked, so
        /// a channel can pass here and still make ExtractConfigId throw.
        /// </summary>
        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public bool IsValid
        {
            get
            {
                // Testing for null first keeps StartsWith from being called on a null ChannelId.
                if (ChannelId == null)
                    return false;
                if (!ChannelId.StartsWith("CH-"))
                    return false;
                if (BuildReferenceType == BuildReferenceType.Undefined)
                    return false;
                if (ConfigReferenceType == ConfigReferenceType.Undefined)
                    return false;

                if (string.IsNullOrWhiteSpace(BuildId))
                    return false;
                if (string.IsNullOrWhiteSpace(ConfigId))
                    return false;
                return true;
            }
        }

    }

    /// <summary>
    /// Descriptor for a specific note
    /// </summary>
    public class BuildNote
    {
        /// <summary>
        /// UID for this note, unique per app
        /// </summary>
        [JsonProperty(PropertyName = "noteId")]
        [System.Text.Json.Serialization.JsonPropertyName("noteId")]
        public string NoteId { get; set; } = null!;

        /// <summary>
        /// Localized description of this note
        /// </summary>
        [JsonProperty(PropertyName = "description")]
        [System.Text.Json.Serialization.JsonPropertyName("description")]
        public MultiLanguageValue<string> Description { get; set; } = null!;
    }

    /// <summary>
    /// Identifies a person credited on a change. Username and UserID start as null! and must be
    /// filled by the caller or the deserializer.
    /// </summary>
    public class BuildUser
    {
        /// <summary>
        /// Username of the user
        /// </summary>
        [JsonProperty(PropertyName = "username")]
        [System.Text.Json.Serialization.JsonPropertyName("username")]
        public string Username { get; set; } = null!;

        /// <summary>
        /// User Id of the user
        /// </summary>
        [JsonProperty(PropertyName = "userId")]
        [System.Text.Json.Serialization.JsonPropertyName("userId")]
        public string UserID { get; set; } = null!;

        /// <summary>
        /// An optional handle that stays null unless set; the null! initializer has the same effect
        /// as leaving it unset.
        /// </summary>
        [JsonProperty(PropertyName = "discordHandle")]
        [System.Text.Json.Serialization.JsonPropertyName("discordHandle")]
        public string? DiscordHandle { get; set; } = null!;

        /// <summary>
        /// The GitHub handle of the user (If they have associated one)
        /// </summary>
        [JsonProperty(PropertyName = "githubHandle")]
        [System.Text.Json.Serialization.JsonPropertyName("githubHandle")]
        public string? GithubHandle { get; set; } = null!;
    }
}
