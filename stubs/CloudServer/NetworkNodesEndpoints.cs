/*
 * Stand-in of the cloud service: network nodes (jobs.md J1, rows 52–54).
 * - POST networknodes, body NetworkNodeInfo: a signed-in user announces a node (id, address, port
 *   and, for a Universe node, its universeId); the server stamps the time. A node announced by one
 *   user cannot be announced by another (403).
 * - GET networknodes[?universeId=]: the nodes announced within NetworkNodeInfo.INFO_EXPIRATION that
 *   belong to no universe, plus those of the given universe.
 */
using BellaRia.Base;
using static CloudServer.Auth;

namespace CloudServer;

public sealed partial class State
{
	/// <summary>nodeId → the node as last announced, and who announced it.</summary>
	public readonly Dictionary<string, (NetworkNodeInfo Info, string OwnerId)> NetworkNodes = [];
}

public static class NetworkNodesEndpoints
{
	public static void MapNetworkNodesEndpoints(this WebApplication app)
	{
		app.MapGet("/networknodes", (HttpContext c, string? universeId) => c.Locked(s =>
			Ok(s.NetworkNodes.Values.Select(n => n.Info)
				.Where(n => DateTimeOffset.UtcNow - n.Timestamp < NetworkNodeInfo.INFO_EXPIRATION && (n.UniverseId == null || n.UniverseId == universeId))
				.OrderBy(n => n.NodeId).ToList())));

		app.MapPost("/networknodes", async (HttpContext c) =>
		{
			var node = await c.Read<NetworkNodeInfo>();
			if (string.IsNullOrWhiteSpace(node?.NodeId) || string.IsNullOrWhiteSpace(node.Address) || node.Port == 0)
				return Err(400, "A node needs id, address and port");
			if ((node.NodeType == NetworkNodeType.Universe) != (node.UniverseId != null))
				return Err(400, "A universeId is given for Universe nodes, and only for them");
			node.Timestamp = DateTimeOffset.UtcNow;
			return c.Locked(s =>
			{
				var me = c.Me().Id;
				if (s.NetworkNodes.TryGetValue(node.NodeId, out var kept) && kept.OwnerId != me)
					return Err(403, "The node was announced by someone else");
				s.NetworkNodes[node.NodeId] = (node, me);
				return Results.NoContent();
			});
		}).NeedsUser();
	}
}
