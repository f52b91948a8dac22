/*
 * Keeps a cached list of network nodes fetched from the cloud API and answers lookups from that
 * cache. Update throttles background refreshes. ForceUpdate replaces the whole list and raises
 * AvailableNodesChanged only when the set of node IDs differs. TryGetNodeWithRefetch forces a
 * refresh on a cache miss. The LNL poke methods need an active universe and forward to the hub
 * client, while PokeOverLNL hands pokes to OnLNLPokeRequested subscribers.
 */
using Elements.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Text.Json.Serialization;
using System.Text.Json;

namespace BellaRia.Base;

public class NetworkNodeManager : INetworkNodeManager, IHubNetworkingClient
{
	/// <summary>
	/// Null until the first successful fetch, and replaced wholesale rather than modified in place,
	/// so readers copy the reference before iterating.
	/// </summary>
	private List<NetworkNodeInfo> _nodes;
	private DateTime _lastUpdateTime;

	[JsonIgnore]
	public BellaRiaInterface Cloud { get; private set; }

	[JsonIgnore]
	public ApiClient Api => Cloud.Api;

	public event Action<INetworkNodeManager> AvailableNodesChanged;
	public event LNL_PokeRequestHandler OnLNLPokeRequested;

	public void Initialize(BellaRiaInterface BellaRia)
	{
		Cloud = BellaRia;
	}

	public IEnumerable<NetworkNodeInfo> GetNodes(NetworkNodeType type, int protocolVersion, NetworkNodePreference? preference, string universeId)
	{
		// The local copy is taken when enumeration starts, so a concurrent ForceUpdate cannot swap
		// the list mid-loop.
		var nodes = _nodes;
		if (nodes == null)
			yield break;

		foreach (var node in nodes)
		{
			if (node.NodeType != type)
				continue;

			if (!node.ShouldUse(protocolVersion, preference, universeId))
				continue;

			yield return node;
		}
	}

	public NetworkNodeInfo TryGetNode(string id)
	{
		var nodes = _nodes;
		if (nodes == null)
			return null;

		return nodes.FirstOrDefault(n => n.NodeId == id);
	}

	public async ValueTask<NetworkNodeInfo> TryGetNodeWithRefetch(string id)
	{
		var node = TryGetNode(id);
		if (node != null)
			return node;

		// If the refresh fails the cache is unchanged, so the second lookup still returns null.
		await ForceUpdate().ConfigureAwait(false);
		return TryGetNode(id);
	}

	public void Update()
	{
		// _lastUpdateTime starts at DateTime.MinValue, so the first call refreshes; after that a
		// refresh starts at most once per half of INFO_EXPIRATION.
		var diff = DateTime.UtcNow - _lastUpdateTime;
		if (diff.TotalSeconds <= (NetworkNodeInfo.INFO_EXPIRATION.TotalSeconds / 2))
			return;

		// Stamped before the background fetch starts, so repeated calls in the meantime do not
		// queue duplicate fetches, and a failed fetch waits for the next interval.
		_lastUpdateTime = DateTime.UtcNow;
		Task.Run(async () =>
		{
			try
			{
				await ForceUpdate().ConfigureAwait(false);
			}
			catch (Exception e)
			{
				UniLog.Log($"Exception when updating network nodes:\n{e}");
			}
		});
	}

	public async Task ForceUpdate()
	{
		var result = await GetNetworkNodes(Cloud.UniverseID);
		if (result.IsOK)
		{
			var previousIds = Pool.BorrowHashSet<string>();

			if (_nodes != null)
			{
				foreach (var node in _nodes)
					previousIds.Add(node.NodeId);
			}

			bool changeDetected = false;
			foreach (var node in result.Entity)
			{
				// Each old ID matched by the new list is removed, and an unmatched new ID means a
				// change; for example old {A,B} and new {A} leaves B in the set, which the count
				// check below treats as a change.
				if (!previousIds.Remove(node.NodeId))
				{
					// new item
					changeDetected = true;
					break;
				}
			}

			if (previousIds.Count > 0)
				changeDetected = true;

			Pool.Return(ref previousIds);
			_nodes = result.Entity;

			if (changeDetected)
				AvailableNodesChanged?.Invoke(this);
		}
	}

	public Task<CloudResult<List<NetworkNodeInfo>>> GetNetworkNodes(string universeId = "")
	{
		if (!string.IsNullOrEmpty(universeId))
			return Api.GET<List<NetworkNodeInfo>>($"networknodes?universeId={universeId}");
		else
			return Api.GET<List<NetworkNodeInfo>>($"networknodes");
	}

	public Task<CloudResult> UpdateNetworkNodeInfo(NetworkNodeInfo info)
	{
		return Api.POST("networknodes", info);
	}

	public Task ListenForLNLPokeRequests(string connectionUrl)
	{
		if (Cloud.UniverseID == null)
			throw new InvalidOperationException("LNL pokes requests can only be listened to when universe is active");

		return Cloud.HubClient.ListenForLNLPokeRequests(Cloud.UniverseID, connectionUrl);
	}

	public Task RequestLNLPoke(string connectionUrl, string address, int port)
	{
		if (Cloud.UniverseID == null)
			throw new InvalidOperationException("LNL pokes can only be requested when universe is active");

		return Cloud.HubClient.RequestLNLPoke(Cloud.UniverseID, connectionUrl, address, port);
	}

	public Task PokeOverLNL(string connectionUrl, string address, int port)
    {
		OnLNLPokeRequested?.Invoke(connectionUrl, address, port);
		return Task.CompletedTask;
    }
}
