/*
 * Contract for a source of network nodes. Nodes can be queried by type, protocol version,
 * preference and universe, looked up by id with or without a refetch, refreshed, and watched for
 * changes.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace BellaRia.Base;

/// <summary>
/// Serialized polymorphically, with the tags "fixed" and "dynamic".
/// </summary>
[JsonDerivedType(typeof(FixedNetworkNodeSource), "fixed")]
[JsonDerivedType(typeof(NetworkNodeManager), "dynamic")]
public interface INetworkNodeManager
{
    void Initialize(BellaRiaInterface BellaRia);

    Task ForceUpdate();

    IEnumerable<NetworkNodeInfo> GetNodes(NetworkNodeType type, int protocolVersion, NetworkNodePreference? preference, string universeId);

    NetworkNodeInfo TryGetNode(string id);

    ValueTask<NetworkNodeInfo> TryGetNodeWithRefetch(string id);

    void Update();

    event System.Action<INetworkNodeManager> AvailableNodesChanged;
}
