/*
 * Describes who a message is sent to, as a BroadcastGroup plus a list of target IDs for the groups
 * that need one. RequiresTargetIds decides which groups those are. The constructors throw when IDs
 * are given to a group that does not use them, or left out for one that does. Equality, hashing
 * and the == operators compare the group and the ID list in order, so the same IDs in a different
 * order are not equal.
 */
using MessagePack;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace BellaRia.Base
{
    [MessagePackObject(true)]
    public class BroadcastTarget : IEquatable<BroadcastTarget>
    {
        public static readonly BroadcastTarget PUBLIC = new BroadcastTarget()
        {
            Group = BroadcastGroup.Public
        };

        public static readonly BroadcastTarget ALL_CONTACTS = new BroadcastTarget()
        {
            Group = BroadcastGroup.AllContacts
        };

        public static BroadcastTarget ToContact(string userId) => new BroadcastTarget(BroadcastGroup.SpecificContacts, userId);

        [JsonProperty(PropertyName = "group")]
        [JsonPropertyName("group")]
        public BroadcastGroup Group { get; set; }
        [JsonProperty(PropertyName = "targetIds")]
        [JsonPropertyName("targetIds")]
        public List<string> TargetIds { get; set; }

        /// <summary>
        /// MessagePack builds instances through this constructor and then sets the properties, so
        /// the group and ID checks in the other constructors do not run on deserialized values.
        /// </summary>
        [SerializationConstructor]
        public BroadcastTarget() { }
        public BroadcastTarget(BroadcastGroup group)
        {
            if (RequiresTargetIds(group))
                throw new InvalidOperationException($"Group {group} requires list of target IDs");
            Group = group;
        }
        public BroadcastTarget(BroadcastGroup group, string targetId)
        {
            if (!RequiresTargetIds(group))
                throw new InvalidOperationException($"Group {group} doesn't use target IDs");
            if (string.IsNullOrEmpty(targetId)) throw new ArgumentException("TargetID is empty");
            Group = group;
            TargetIds = new List<string>() { targetId };
        }
        public BroadcastTarget(BroadcastGroup group, IEnumerable<string> targetIds)
        {
            if (!RequiresTargetIds(group))
                throw new InvalidOperationException($"Group {group} doesn't use target IDs");
            // An empty sequence passes this check, giving a target whose group needs IDs but which
            // holds none.
            if (targetIds.Any(id => string.IsNullOrEmpty(id))) throw new ArgumentException("One of the TargetIds is empty");
            Group = group;
            // The IDs are copied into a new list, so later changes to the caller's collection do
            // not reach this target.
            TargetIds = new List<string>(targetIds);
        }

        public static bool RequiresTargetIds(BroadcastGroup group)
        {
            switch (group)
            {
                case BroadcastGroup.SpecificContacts:
                case BroadcastGroup.BroadcastKey:
                case BroadcastGroup.ConnectionIds:
                    return true;
                default:
                    return false;
            }
        }

        public override string ToString()
        {
            if (RequiresTargetIds(this.Group))
                return $"{this.Group} ({string.Join(", ", TargetIds)})";
            return this.Group.ToString();
        }

        public override bool Equals(object? obj) => obj is BroadcastTarget other && Equals(other);

        public bool Equals(BroadcastTarget? other)
        {
            if (other is null) return false;
            if (Group != other.Group) return false;

            // A missing list and an empty list differ, so a target with no list never equals one
            // with an empty list.
            if (TargetIds == null && other.TargetIds == null) return true;
            if (TargetIds == null || other.TargetIds == null) return false;

            return TargetIds.SequenceEqual(other.TargetIds);
        }
        public override int GetHashCode()
        {
            var hash = new HashCode();
            hash.Add(Group);
            // IDs are added in order, matching the ordered SequenceEqual in Equals, so targets
            // that compare equal produce the same hash.
            if (TargetIds != null)
                foreach (var id in TargetIds)
                    hash.Add(id);
            return hash.ToHashCode();
        }

        public static bool operator ==(BroadcastTarget? a, BroadcastTarget? b)
        {
            if (a is null && b is null) return true;
            if (a is null || b is null) return false;
            return a.Equals(b);
        }

        public static bool operator !=(BroadcastTarget? a, BroadcastTarget? b) => !(a == b);
    }
}
