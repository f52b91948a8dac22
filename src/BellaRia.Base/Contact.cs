/*
 * Holds one owner's record of another user: ids, usernames, status, acceptance, last message time,
 * profile and two migration flags. Stored fields go to JSON under camelCase keys through either
 * Newtonsoft.Json or System.Text.Json, and to MessagePack keyed by property name. Derived flags
 * are computed on each read from those fields and kept out of every format, with
 * IsPartiallyMigrated feeding IsContactRequest, CanBeInteractedWith and ShouldBeHidden. Two
 * write-only legacy properties accept older friend-prefixed keys and redirect them to the current
 * fields.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using MessagePack;

namespace BellaRia.Base
{
    /// <summary>
    /// OptIn makes Newtonsoft serialize only members marked JsonProperty; MessagePackObject(true)
    /// keys each member by its property name, so renaming a property changes its MessagePack key,
    /// while IgnoreMember keeps the computed members out.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    [MessagePackObject(true)]
    public class Contact
    {
        // string contact user id
        [JsonProperty(PropertyName = "id")]
        [System.Text.Json.Serialization.JsonPropertyName("id")]
        public string ContactUserId { get; set; }

        // string The user who owns the friend request / contact
        [JsonProperty(PropertyName = "ownerId")]
        [System.Text.Json.Serialization.JsonPropertyName("ownerId")]
        public string OwnerId { get; set; }

        // string The user the owner is contacting / sent request to
        [JsonProperty(PropertyName = "contactUsername")]
        [System.Text.Json.Serialization.JsonPropertyName("contactUsername")]
        public string ContactUsername { get; set; }

        [JsonProperty(PropertyName = "alternateUsernames")]
        [System.Text.Json.Serialization.JsonPropertyName("alternateUsernames")]
        public List<string> AlternateUsernames { get; set; }

        /// <summary>
        /// Both JSON libraries write the enum member name rather than its number, so renaming a
        /// ContactStatus member changes the stored text.
        /// </summary>
        [JsonProperty(PropertyName = "contactStatus")]
        [System.Text.Json.Serialization.JsonPropertyName("contactStatus")]
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
        public ContactStatus ContactStatus { get; set; }

        // bool If this requests has been accepted.
        // Bi-directional accepts are considered friends
        [JsonProperty(PropertyName = "isAccepted")]
        [System.Text.Json.Serialization.JsonPropertyName("isAccepted")]
        public bool IsAccepted { get; set; }

        // DateTime This is the last time a message was sent from/to this contact
        // Used for sorting preserving
        [JsonProperty(PropertyName = "latestMessageTime")]
        [System.Text.Json.Serialization.JsonPropertyName("latestMessageTime")]
        public System.DateTime LatestMessageTime { get; set; }

        [JsonProperty(PropertyName = "profile")]
        [System.Text.Json.Serialization.JsonPropertyName("profile")]
        public UserProfile Profile { get; set; }

        [JsonProperty(PropertyName = "isMigrated")]
        [System.Text.Json.Serialization.JsonPropertyName("isMigrated")]
        public bool IsMigrated { get; set; }

        [JsonProperty(PropertyName = "isCounterpartMigrated")]
        [System.Text.Json.Serialization.JsonPropertyName("isCounterpartMigrated")]
        public bool IsCounterpartMigrated { get; set; }

        /// <summary>
        /// Ordinal string comparison of the two ids; when both are null it also returns true.
        /// </summary>
        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        [IgnoreMember]
        public bool IsSelfContact => OwnerId == ContactUserId;

        /// <summary>
        /// True only for migrated on this side but not on the counterpart's, e.g. IsMigrated true
        /// and IsCounterpartMigrated false; every other pair of values gives false.
        /// </summary>
        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        [IgnoreMember]
        public bool IsPartiallyMigrated => IsMigrated && !IsCounterpartMigrated;

        /// <summary>
        /// A contact the owner has accepted whose status is still Requested counts as a request,
        /// unless the record is partially migrated.
        /// </summary>
        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        [IgnoreMember]
        public bool IsContactRequest => !IsPartiallyMigrated && IsAccepted && ContactStatus == ContactStatus.Requested;

        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        [IgnoreMember]
        public bool CanBeInteractedWith => IsAccepted && !IsPartiallyMigrated;

        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        [IgnoreMember]
        public bool IsValid
        {
            get
            {
                // Both ids must be classified by IdUtil.GetOwnerType as OwnerType.User; the
                // contact id is checked first, and any other owner type for either id makes the
                // contact invalid.
                if (IdUtil.GetOwnerType(ContactUserId) != OwnerType.User)
                    return false;
                if (IdUtil.GetOwnerType(OwnerId) != OwnerType.User)
                    return false;
                return true;
            }
        }

        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        [IgnoreMember]
        public bool ShouldBeHidden
        {
            get
            {
                // Partially migrated records are hidden while not accepted or still Requested;
                // e.g. IsMigrated true, IsCounterpartMigrated false, IsAccepted true and status
                // Requested return true here before the status switch runs.
                if (IsPartiallyMigrated && (!IsAccepted || ContactStatus == ContactStatus.Requested))
                    return true;

                // Outside that case only Ignored, Blocked and SearchBlocked hide a contact; any
                // other status leaves it visible.
                switch (ContactStatus)
                {
                    case ContactStatus.Ignored:
                    case ContactStatus.Blocked:
                    case ContactStatus.SearchBlocked:
                        return true;
                    default:
                        return false;
                }
            }
        }

        /// <summary>
        /// Setter-only, so old payloads carrying friendUsername fill ContactUsername, yet no
        /// serializer writes that key back; if a payload has both keys, whichever is read later
        /// wins.
        /// </summary>
        [Obsolete]
        [JsonProperty(PropertyName = "friendUsername")]
        [System.Text.Json.Serialization.JsonPropertyName("friendUsername")]
        [IgnoreMember]
        public string LegacyFriendUsername { set => ContactUsername = value; }

        [Obsolete]
        [JsonProperty(PropertyName = "friendStatus")]
        [System.Text.Json.Serialization.JsonPropertyName("friendStatus")]
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
        [IgnoreMember]
        public ContactStatus LegacyFriendStatus { set => this.ContactStatus = value; }

        /// <summary>
        /// One-line summary of name, id, status and the acceptance and migration flags; the derived
        /// flags are left out.
        /// </summary>
        public override string ToString()
        {
            return $"{ContactUsername} ({ContactUserId}) - Status: {ContactStatus}, Accepted: {IsAccepted}, Migrated: {IsMigrated}, CounterpartMigrated: {IsCounterpartMigrated}";
        }
    }
}
