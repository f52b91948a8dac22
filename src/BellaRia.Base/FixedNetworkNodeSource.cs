/*
 * Serves a fixed node list given at construction and filters it on each query, while the update
 * and refresh members do nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace BellaRia.Base;

public class FixedNetworkNodeSource : INetworkNodeManager
{
    /// <summary>
    /// Maps the list to a "nodes" key in JSON.
    /// </summary>
    [JsonPropertyName("nodes")]
    public List<NetworkNodeInfo> Nodes { get; set; }

    public FixedNetworkNodeSource(List<NetworkNodeInfo> nodes)
    {
        Nodes = nodes;
    }

    public event Action<INetworkNodeManager> AvailableNodesChanged;

    public Task ForceUpdate() => Task.CompletedTask;

    public IEnumerable<NetworkNodeInfo> GetNodes(NetworkNodeType type, int protocolVersion, NetworkNodePreference? preference, string universeId)
        => Nodes.Where(n => n.NodeType == type && n.ShouldUse(protocolVersion, preference, universeId));

    public void Initialize(BellaRiaInterface BellaRia) { }
    public NetworkNodeInfo TryGetNode(string id)
        => Nodes.FirstOrDefault(n => n.NodeId == id);

    public async ValueTask<NetworkNodeInfo> TryGetNodeWithRefetch(string id)
    {
        // No refetch happens here, and the result equals that of TryGetNode.
        return TryGetNode(id);
    }

    public void Update() {}
}
