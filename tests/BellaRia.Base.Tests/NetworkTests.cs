/*
 * Tests network-node announcement and lookup, LNL poke routing, hub ping and pong, and ban notices
 * against the shared cloud fixture. Node builds a node with a fresh id, a loopback address, the
 * current LNL protocol version and a Capacity of -1. Several tests cast NetworkNodes to
 * NetworkNodeManager to reach the announcing and poke members.
 */
using Xunit;

namespace BellaRia.Base.Tests;

[Collection("cloud")]
public class NetworkTests
{
	readonly CloudFixture fixture;

	public NetworkTests(CloudFixture fixture)
	{
		this.fixture = fixture;
	}

	static NetworkNodeInfo Node(NetworkNodeType type, string universeId = null) => new()
	{
		NodeId = "N-" + Guid.NewGuid(), Address = "127.0.0.1", Port = 12100, NodeType = type, UniverseId = universeId,
		ProtocolVersion = NetworkNodeInfo.LNL_PROTOCOL_VERSION, Capacity = -1,
	};

	[Fact]
	public async Task NodesAreAnnouncedAndListed()
	{
		var owner = await fixture.NewUser();
		var other = await fixture.NewUser();
		other.Config.UniverseId = "U-verse";
		// There are three nodes: a relay with no universe, one in the universe that other uses,
		// and one in a foreign universe.
		NetworkNodeInfo relay = Node(NetworkNodeType.LNL_Relay), mine = Node(NetworkNodeType.Universe, "U-verse"), foreign = Node(NetworkNodeType.Universe, "U-foreign");
		foreach (var node in new[] { relay, mine, foreign })
			Assert.True((await ((NetworkNodeManager)owner.NetworkNodes).UpdateNetworkNodeInfo(node)).IsOK);
		// When other announces the relay that owner already announced, the call is refused.
		Assert.False((await ((NetworkNodeManager)other.NetworkNodes).UpdateNetworkNodeInfo(relay)).IsOK);

		var changed = 0;
		other.NetworkNodes.AvailableNodesChanged += _ => changed++;
		await other.NetworkNodes.ForceUpdate();
		// One ForceUpdate raises AvailableNodesChanged exactly once, even though several nodes
		// arrived.
		Assert.Equal(1, changed);
		Assert.NotNull(other.NetworkNodes.TryGetNode(relay.NodeId));
		// A client set to U-verse does not see the foreign-universe node, but it still sees the
		// relay, which has no universe.
		Assert.Null(other.NetworkNodes.TryGetNode(foreign.NodeId));
		// With the UniverseOnly preference and a universe filter, only the node in U-verse is
		// returned.
		var universeNodes = other.NetworkNodes.GetNodes(NetworkNodeType.Universe, NetworkNodeInfo.LNL_PROTOCOL_VERSION, NetworkNodePreference.UniverseOnly, "U-verse");
		Assert.Equal(new[] { mine.NodeId }, universeNodes.Select(n => n.NodeId));
	}

	[Fact]
	public async Task LnlPokeReachesTheListener()
	{
		var listener = await fixture.NewUser();
		var requester = await fixture.NewUser();
		// Both users share a fresh universe id, so pokes from other tests running at the same time
		// cannot reach this listener.
		listener.Config.UniverseId = requester.Config.UniverseId = "U-" + Guid.NewGuid();
		var pokes = new List<(string, string, int)>();
		((NetworkNodeManager)listener.NetworkNodes).OnLNLPokeRequested += (url, address, port) => pokes.Add((url, address, port));
		await ((NetworkNodeManager)listener.NetworkNodes).ListenForLNLPokeRequests("lnl://host/a");

		// Nothing listens for host/b, so that poke is dropped; only the host/a request arrives,
		// with its own address and port.
		await ((NetworkNodeManager)requester.NetworkNodes).RequestLNLPoke("lnl://host/b", "10.0.0.2", 4000);
		await ((NetworkNodeManager)requester.NetworkNodes).RequestLNLPoke("lnl://host/a", "10.0.0.1", 3000);
		await Hub.Until(() => pokes.Count > 0);
		Assert.Equal(new[] { ("lnl://host/a", "10.0.0.1", 3000) }, pokes);
	}

	[Fact]
	public async Task PingIsAnsweredWithPong()
	{
		var cloud = await fixture.NewUser();
		await cloud.HubClient.Ping(42);
		// The pong echoes the number sent with the ping, so 42 identifies this round trip.
		await Hub.Until(() => cloud.HubDebug.LastPong == 42);
	}

	// B5: a ban is checked over REST; the hub tells every client of public, mute and spectator bans
	[Fact]
	public async Task BansAreCheckedAndNoticed()
	{
		var watcher = await fixture.NewUser();
		var banned = await fixture.NewUser();
		var id = banned.CurrentUserID;
		Assert.False((await watcher.Moderation.IsPublicBanned(id)).Entity);
		var notices = new List<string>();
		watcher.Moderation.OnUserPublicBanned += id => notices.Add("public " + id);
		watcher.Moderation.OnUserMuted += id => notices.Add("mute " + id);
		watcher.Moderation.OnUserSpectatorBanned += id => notices.Add("spectator " + id);
		foreach (var kind in new[] { "publicbans", "mutebans", "spectatorbans" })
			await fixture.Admin(HttpMethod.Put, $"{kind}/{id}");
		await Hub.Until(() => notices.Count == 3);
		// The notices can arrive in any order, so they are sorted before the comparison.
		Assert.Equal(new[] { "mute " + id, "public " + id, "spectator " + id }, notices.Order());
		Assert.True((await watcher.Moderation.IsPublicBanned(id)).Entity);
	}
}
