/*
 * Tests cloud variables against the shared cloud fixture. Definitions are created first, then
 * values are written and read singly, by owner and in batches, with type checks refusing bad
 * values. A second client logged in as the same user then writes through a proxy-following client.
 * The proxy test shows the order it needs: request a proxy, register a callback, then drive Update
 * until the proxy's state changes.
 */
using Elements.Core;
using Xunit;

namespace BellaRia.Base.Tests;

[Collection("cloud")]
public class VariablesTests
{
	readonly CloudFixture fixture;

	public VariablesTests(CloudFixture fixture)
	{
		this.fixture = fixture;
	}

	/// <summary>
	/// The result's Content is the assertion message, so a refused definition shows the service's
	/// reason.
	/// </summary>
	static async Task Define(BellaRiaInterface cloud, string subpath, string type, string defaultValue = null)
	{
		var result = await cloud.Variables.UpsertDefinition(new CloudVariableDefinition { DefinitionOwnerId = cloud.CurrentUserID, Subpath = subpath, VariableType = type, DefaultValue = defaultValue });
		Assert.True(result.IsOK, result.Content);
	}

	/// <summary>
	/// The path is the owner id, a dot and the subpath; for example, owner U-1 and "score" give
	/// "U-1.score".
	/// </summary>
	static CloudVariable Var(BellaRiaInterface cloud, string subpath, string value) =>
		new() { VariableOwnerId = cloud.CurrentUserID, Path = cloud.CurrentUserID + "." + subpath, Value = value };

	// H1: definitions, and values of several types written and read singly, by owner and in batches
	[Fact]
	public async Task VariablesOfSeveralTypes()
	{
		var cloud = await fixture.NewUser();
		var me = cloud.CurrentUserID;
		await Define(cloud, "score", "int", "0");
		await Define(cloud, "spawn", "float3");
		await Define(cloud, "motto", "string");
		await Define(cloud, "home", "uri");
		Assert.Equal(["home", "motto", "score", "spawn"], (await cloud.Variables.ListDefinitions(me)).Entity.Select(d => d.Subpath).Order());

		// Before any write, the variable reads back its default value "0".
		Assert.Equal("0", (await cloud.Variables.Get(me, me + ".score")).Entity.Value);
		// A float3 value is written as "[1;2;3]" and must parse back as float3.
		foreach (var v in new[] { Var(cloud, "score", "42"), Var(cloud, "spawn", "[1;2;3]"), Var(cloud, "motto", "carpe diem") })
			Assert.True((await cloud.Variables.Upsert(v)).IsOK);
		var spawn = (await cloud.Variables.Get(me, me + ".spawn")).Entity.Value;
		Assert.True(CloudVariableHelper.ParseValue<float3>(spawn, "float3", out _));

		// A value that is not an int is refused, and the message names the type.
		var refused = await cloud.Variables.Upsert(Var(cloud, "score", "forty-two"));
		Assert.False(refused.IsOK);
		Assert.Contains("int", refused.Content);

		// The batch returns only the values it accepted. "1.5" is not an int, so score keeps 42.
		// Dropping me.Length + 1 characters turns "U-1.home" into "home".
		var written = await cloud.Variables.WriteBatch([Var(cloud, "home", "bella:///U-x/R-1"), Var(cloud, "score", "1.5"), Var(cloud, "motto", "festina lente")]);
		Assert.Equal(["home", "motto"], written.Entity.Select(v => v.Path[(me.Length + 1)..]).Order());

		// Ordered by path, the values are home, motto, score, spawn.
		Assert.Equal(["bella:///U-x/R-1", "festina lente", "42", "[1;2;3]"],
			(await cloud.Variables.GetAllByOwner(me)).Entity.OrderBy(v => v.Path).Select(v => v.Value));
		// Reading a path with no definition ("nothing") yields no entry. The other two come back
		// in request order with their types.
		var read = await cloud.Variables.ReadBatch(new[] { "score", "home", "nothing" }.Select(s => new VariableReadRequest { OwnerId = me, Path = me + "." + s }).ToList());
		Assert.Equal(["int:42", "uri:bella:///U-x/R-1"], read.Entity.Select(r => r.Definition.VariableType + ":" + r.Variable.Value));

		var other = await fixture.NewUser();
		// Another user cannot read this user's variable.
		Assert.False((await other.Variables.Get(me, me + ".score")).IsOK);
	}

	// H1: a proxy sees another client's write on Update and writes its own through the write batch
	[Fact]
	public async Task ProxyFollowsAndWrites()
	{
		var name = CloudFixture.NewName();
		var cloud = await fixture.NewUser(name);
		var me = cloud.CurrentUserID;
		await Define(cloud, "level", "int");
		var other = fixture.NewCloud();
		// The second client logs in as the same user with its own machine id.
		Assert.True((await other.Session.Login(name, new PasswordLogin(CloudFixture.Password), other.SecretMachineId, false, null)).IsOK);

		var proxy = cloud.Variables.RequestProxy(me, me + ".level");
		var changes = 0;
		proxy.Register(_ => changes++);
		// A zero RefreshInterval makes each Update call refresh the proxy.
		cloud.Variables.RefreshInterval = TimeSpan.Zero;
		Assert.True(await CloudAdmin.Eventually(() => proxy.State == VarState.ReadFromTheCloud));

		// The path and owner are this user's, so the second client writes the same variable.
		Assert.True((await other.Variables.Upsert(Var(cloud, "level", "5"))).IsOK);
		// The value only arrives once Update runs, so each poll calls it. By then exactly one
		// change has been counted.
		Assert.True(await CloudAdmin.Eventually(() => { cloud.Variables.Update(); return proxy.ReadValue<int>() == 5; }));
		Assert.Equal(1, changes);

		// A string is refused for an int variable, and SetValue returns false.
		Assert.False(proxy.SetValue("five"));
		Assert.True(proxy.SetValue(7));
		Assert.Equal(VarState.ChangedLocally, proxy.State);
		// The local write stays ChangedLocally until an Update sends it. After that the second
		// client reads "7".
		Assert.True(await CloudAdmin.Eventually(() => { cloud.Variables.Update(); return proxy.State == VarState.WrittenToCloud; }));
		Assert.Equal("7", (await other.Variables.Get(me, me + ".level")).Entity.Value);
	}
}
