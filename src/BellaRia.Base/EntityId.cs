/*
 * Names an entity by its owner id and its own id. Two ids are equal when both parts are equal
 * (ordinal comparison), so an EntityId can serve as a dictionary key. The same names are used by
 * both JSON libraries and by MessagePack.
 */
using MessagePack;
using Newtonsoft.Json;
using System;
using System.Text.Json.Serialization;

namespace BellaRia.Base;

[MessagePackObject(true)]
public class EntityId : IEquatable<EntityId>
{
    [JsonProperty(PropertyName = "ownerId")]
    [JsonPropertyName("ownerId")]
    public string OwnerId { get; }

    [JsonProperty(PropertyName = "id")]
    [JsonPropertyName("id")]
    public string Id { get; }

    [Newtonsoft.Json.JsonConstructor]
    [System.Text.Json.Serialization.JsonConstructor]
    [SerializationConstructor]
    public EntityId(string ownerId, string id)
    {
        OwnerId = ownerId;
        Id = id;
    }

    /// <summary>
    /// An EntityId never equals an instance of a derived type (such as RecordId), because the
    /// runtime types must match as well as both parts.
    /// </summary>
    public bool Equals(EntityId? other)
    {
        if (other is null) return false;
        if (ReferenceEquals(this, other)) return true;
        return GetType() == other.GetType()
            && string.Equals(OwnerId, other.OwnerId, StringComparison.Ordinal)
            && string.Equals(Id, other.Id, StringComparison.Ordinal);
    }

    public override bool Equals(object? obj) => obj is EntityId other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(GetType(), OwnerId, Id);

    public static bool operator ==(EntityId? a, EntityId? b)
    {
        if (a is null) return b is null;
        return a.Equals(b);
    }

    public static bool operator !=(EntityId? a, EntityId? b) => !(a == b);
}
