/*
 * Describes one relay node as it advertises itself: where to reach it, its type, its protocol
 * version, and how many users it holds against its capacity. Capacity carries two signals: a
 * negative value means unknown and always has room, and zero means the node is shutting down.
 * ShouldUse runs the checks in a fixed order of protocol match, shutdown, room and then universe
 * preference, and the first failure rejects the node. TryGetEndpoint turns Address and Port into a
 * socket endpoint only when both are usable.
 */
using System;
using System.Net;
using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace BellaRia.Base;

public class NetworkNodeInfo
{
    /// <summary>
    /// Protocol version for the LNL protocol.
    /// This is shared between all LNL services.
    /// It's not a versioning scheme. It should be incremented when a change is made to the in-transit protocol used.
    /// </summary>
    public const int LNL_PROTOCOL_VERSION = 2;
    /// <summary>
    /// TimeSpan cannot be a const, so this read-only property returns a new two-minute value on
    /// each call.
    /// </summary>
    public static TimeSpan INFO_EXPIRATION => TimeSpan.FromMinutes(2);

    [JsonProperty(PropertyName = "id")]
    [JsonPropertyName("id")]
    public string NodeId { get; set; }

    [JsonProperty(PropertyName = "timestamp")]
    [JsonPropertyName("timestamp")]
    public DateTimeOffset Timestamp { get; set; }

    [JsonProperty(PropertyName = "name")]
    [JsonPropertyName("name")]
    public string NodeName { get; set; }

    [JsonProperty(PropertyName = "address")]
    [JsonPropertyName("address")]
    public string Address { get; set; }

    /// <summary>
    /// ushort limits the port to 0–65535, and TryGetEndpoint treats 0 as no port.
    /// </summary>
    [JsonProperty(PropertyName = "port")]
    [JsonPropertyName("port")]
    public ushort Port { get; set; }

    /// <summary>
    /// Both serializers write the enum as its name instead of its number, so renaming a
    /// NetworkNodeType member changes the JSON.
    /// </summary>
    [JsonProperty(PropertyName = "nodeType")]
    [JsonPropertyName("nodeType")]
    [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    [System.Text.Json.Serialization.JsonConverter(typeof(JsonStringEnumConverter))]
    public NetworkNodeType NodeType { get; set; }

    [JsonProperty(PropertyName = "protocolVersion")]
    [JsonPropertyName("protocolVersion")]
    public int ProtocolVersion { get; set; }

    [JsonProperty(PropertyName = "userCount")]
    [JsonPropertyName("userCount")]
    public int UserCount { get; set; }

    /// <summary>
    /// The capacity of the node. -1 if unknown.
    /// </summary>
    [JsonProperty(PropertyName = "capacity")]
    [JsonPropertyName("capacity")]
    public int Capacity { get; set; }

    /// <summary>
    /// Checks if the node has room for users. If <see cref="Capacity"/> is negative, it's unknown, so returns true.
    /// If it's 0, the node is shutting down, so returns false.
    /// </summary>
    [Newtonsoft.Json.JsonIgnore]
    [System.Text.Json.Serialization.JsonIgnore]
    public bool HasCapacity => Capacity < 0 || Capacity > UserCount;

    /// <summary>
    /// At Capacity 0, HasCapacity is also false for any non-negative UserCount, so ShouldUse would
    /// reject the node by either check.
    /// </summary>
    [Newtonsoft.Json.JsonIgnore]
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsShuttingDown => Capacity == 0;

    /// <summary>
    /// If <see cref="NetworkNodeInfo.NodeType"/> is <see cref="NetworkNodeType.Universe"/>, the universe ID.
    /// Null if not a Universe node.
    /// </summary>
    [JsonProperty(PropertyName = "universeId")]
    [JsonPropertyName("universeId")]
    public string UniverseId { get; set; }

    /// <summary>
    /// Tries to get the endpoint for the node. Returns null if there was an error.
    /// </summary>
    /// <returns></returns>
    public IPEndPoint TryGetEndpoint()
    {
        // IPAddress.TryParse accepts only literal IPv4 or IPv6 addresses, so a host name or a null
        // Address gives null and no DNS lookup happens.
        if (!IPAddress.TryParse(Address, out IPAddress ip))
        {
            return null;
        }
        if (Port == 0)
        {
            return null;
        }
        return new IPEndPoint(ip, Port);
    }

    /// <summary>
    /// Checks if this is OK to use to connect to a node.
    /// </summary>
    /// <param name="protocolVersion">The required protocol version.</param>
    /// <param name="universeId">The client's universe ID, or null if not in a Universe or not in a session.</param>
    /// <returns>True if the node can be used.</returns>
    public bool ShouldUse(int protocolVersion = LNL_PROTOCOL_VERSION, NetworkNodePreference? preference = default, string universeId = null)
    {
        // Any difference in protocol version rejects the node, older or newer. For example, a node
        // at version 1 fails against the default of 2.
        if (protocolVersion != ProtocolVersion)
        {
            return false;
        }
        if (IsShuttingDown)
        {
            return false;
        }
        // With Capacity 10 and UserCount 10 the node is full and rejected, while Capacity -1
        // always passes.
        if (!HasCapacity)
        {
            return false;
        }
        // Without a preference or with Any, every node that got to this point can be used.
        if (preference == null || preference == NetworkNodePreference.Any)
        {
            return true;
        }

        // A client outside any universe accepts every node unless it asked for UniverseOnly.
        if (universeId == null && preference != NetworkNodePreference.UniverseOnly)
        {
            return true;
        }

        // This needs an exact match with the node's UniverseId. With universeId null it matches
        // only nodes whose UniverseId is also null.
        if (preference == NetworkNodePreference.UniverseOnly && universeId != UniverseId)
        {
            return false;
        }

        // Every preference other than UniverseOnly reaches here and accepts the node, so only
        // UniverseOnly filters by universe.
        return true;
    }

    public override string ToString()
    {
        return $"Network Node. Id: {NodeId}, Name: {NodeName}, Address: {Address}, Port: {Port}, Type: {NodeType}, ProtocolVersion: {ProtocolVersion}, Users: {UserCount}, Capacity: {Capacity}";
    }
}
