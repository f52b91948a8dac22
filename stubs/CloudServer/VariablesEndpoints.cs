/*
 * Stand-in of the cloud service: cloud variables and their definitions (jobs.md B3, H1). For an
 * owner under users/ or groups/:
 * - GET {owner}/vars/{path}, GET {owner}/vars (the stored ones the caller may list and read),
 *   PUT {owner}/vars/{path} (body CloudVariable; answers the stored variable)
 * - GET {owner}/vardefs, PUT {owner}/vardefs/{subpath} (body CloudVariableDefinition; only the owner
 *   or the owner group's admin)
 * - POST vars/read (body List<VariableReadRequest>, at most 32) and POST vars/write (body
 *   List<CloudVariable>): the readable and the stored ones; the others are left out.
 * - PUT /admin/vardefs (body CloudVariableDefinition): defines a variable for a group the stand-in
 *   does not keep, such as the platform's favourites (the tests or an operator set them up).
 * A path is "{definition owner}.{subpath}"; reads and writes are checked against the definition's
 * permissions and a write against its type (CloudVariableHelper); every call needs a session.
 */
using BellaRia.Base;
using static CloudServer.Auth;

namespace CloudServer;

public static class VariablesEndpoints
{
	public static void MapVariablesEndpoints(this WebApplication app)
	{
		foreach (var owners in new[] { "users", "groups" })
		{
			app.MapGet($"/{owners}/{{ownerId}}/vars/{{path}}", (HttpContext c, string ownerId, string path) => c.Locked(s =>
				s.ReadVariable(c.Me().Id, ownerId, path) is var (variable, _, error) && error != null ? error : Ok(variable!))).NeedsUser();

			app.MapGet($"/{owners}/{{ownerId}}/vars", (HttpContext c, string ownerId) => c.Locked(s =>
			{
				var me = c.Me().Id;
				return Ok(s.Variables.Where(v => v.Key.Owner == ownerId && s.DefinitionOf(v.Key.Path) is { } d
						&& (s.ActsFor(me, ownerId) || s.Permits(d.ListPermissions, me, d.DefinitionOwnerId, ownerId))
						&& s.Permits(d.ReadPermissions, me, d.DefinitionOwnerId, ownerId))
					.Select(v => new CloudVariable { VariableOwnerId = ownerId, Path = v.Key.Path, Value = v.Value }).ToList());
			})).NeedsUser();

			app.MapPut($"/{owners}/{{ownerId}}/vars/{{path}}", async (HttpContext c, string ownerId, string path) =>
			{
				var variable = await c.Read<CloudVariable>();
				if (variable == null || (variable.VariableOwnerId ?? ownerId) != ownerId || (variable.Path ?? path) != path)
					return Err(400, "The variable's owner and path must be those of the URL");
				variable.VariableOwnerId = ownerId;
				variable.Path = path;
				return c.Locked(s => s.WriteVariable(c.Me().Id, variable) ?? Ok(variable));
			}).NeedsUser();

			app.MapGet($"/{owners}/{{ownerId}}/vardefs", (HttpContext c, string ownerId) =>
				c.Locked(s => Ok(s.VariableDefinitions.Values.Where(d => d.DefinitionOwnerId == ownerId).ToList()))).NeedsUser();

			app.MapPut($"/{owners}/{{ownerId}}/vardefs/{{subpath}}", async (HttpContext c, string ownerId, string subpath) =>
			{
				var definition = await c.Read<CloudVariableDefinition>();
				if (definition == null || (definition.DefinitionOwnerId ?? ownerId) != ownerId || (definition.Subpath ?? subpath) != subpath)
					return Err(400, "The definition's owner and subpath must be those of the URL");
				definition.DefinitionOwnerId = ownerId;
				definition.Subpath = subpath;
				return c.Locked(s => !s.ActsFor(c.Me().Id, ownerId, admin: true) ? Err(403, "Only the owner (of a group: its admin) defines its variables")
					: Define(s, definition));
			}).NeedsUser();
		}

		app.MapPost("/vars/read", async (HttpContext c) =>
		{
			var requests = await c.Read<List<VariableReadRequest>>();
			if (requests == null || requests.Count > VariableReadRequest.MAX_BATCH_SIZE || requests.Any(r => r?.OwnerId == null || r.Path == null))
				return Err(400, $"Send 1 to {VariableReadRequest.MAX_BATCH_SIZE} requests with ownerId and path");
			return c.Locked(s => Ok(requests.Select(r => s.ReadVariable(c.Me().Id, r.OwnerId, r.Path)).Where(r => r.Error == null)
				.Select(r => new VariableReadResult<CloudVariable, CloudVariableDefinition> { Variable = r.Variable!, Definition = r.Definition! }).ToList()));
		}).NeedsUser();

		app.MapPost("/vars/write", async (HttpContext c) =>
		{
			var variables = await c.Read<List<CloudVariable>>();
			if (variables == null || variables.Any(v => v?.VariableOwnerId == null || v.Path == null))
				return Err(400, "Send variables with ownerId and path");
			return c.Locked(s => Ok(variables.Where(v => s.WriteVariable(c.Me().Id, v) == null).ToList()));
		}).NeedsUser();

		app.MapPut("/admin/vardefs", async (HttpContext c) =>
		{
			var definition = await c.Read<CloudVariableDefinition>();
			return definition == null ? Err(400, "Send a CloudVariableDefinition") : c.Locked(s => Define(s, definition));
		});
	}

	static IResult Define(State s, CloudVariableDefinition definition)
	{
		if (State.CheckDefinition(definition) is { } error)
			return Err(400, error);
		s.VariableDefinitions[(definition.DefinitionOwnerId, definition.Subpath)] = definition;
		return Ok(definition);
	}
}
