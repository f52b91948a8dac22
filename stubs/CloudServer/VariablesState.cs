/*
 * Stand-in of the cloud service: cloud variable definitions (per definition owner and subpath) and
 * values (per variable owner and path), and the rules of who may read, write or list them.
 */
using BellaRia.Base;
using static BellaRia.Base.CloudVariableHelper;

namespace CloudServer;

public sealed partial class State
{
	public readonly Dictionary<(string Owner, string Subpath), CloudVariableDefinition> VariableDefinitions = [];
	/// <summary>(variable owner, path) → value; an unset variable reads as its definition's default.</summary>
	public readonly Dictionary<(string Owner, string Path), string> Variables = [];

	public CloudVariableDefinition? DefinitionOf(string? path) =>
		SplitPath(path, out var owner, out var subpath) ? VariableDefinitions.GetValueOrDefault((owner, subpath)) : null;

	public bool OwnerExists(string? ownerId) => ownerId != null && (Accounts.ContainsKey(ownerId) || Groups.ContainsKey(ownerId));

	/// <summary>Whether the user is the owner, or a member of the owner group (with admin: its admin).</summary>
	public bool ActsFor(string userId, string ownerId, bool admin = false) =>
		userId == ownerId || (Groups.TryGetValue(ownerId, out var g) && (admin ? g.Group.AdminUserId == userId : g.Members.ContainsKey(userId)));

	/// <summary>
	/// Whether one of the permissions lets the user at the variable of a definition: anyone, or the
	/// definition owner (definition_owner…) or the variable owner (variable_owner…); for the
	/// only_contacts ones the other owner must also be a contact that owner accepted.
	/// </summary>
	public bool Permits(List<string> permissions, string userId, string definitionOwner, string variableOwner) =>
		permissions.Any(p =>
		{
			if (p == PERM_ANYONE)
				return true;
			var (who, other) = RequiresDefinitionOwner(p) ? (definitionOwner, variableOwner) : (variableOwner, definitionOwner);
			return ActsFor(userId, who) && (!TargetContactsOnly(p) || Accepts(who, other));
		});

	/// <summary>
	/// Checks a definition with CloudVariableHelper and fills its absent permission lists (read and
	/// write: variable_owner, list: definition_owner); null when it is valid.
	/// </summary>
	public static string? CheckDefinition(CloudVariableDefinition d)
	{
		var ownerType = IdUtil.GetOwnerType(d.DefinitionOwnerId);
		if (ownerType != OwnerType.User && ownerType != OwnerType.Group)
			return "A definition is owned by a user or a group";
		if (!IsValidSubpath(d.Subpath))
			return "Invalid subpath";
		if (GetValueParser(d.VariableType) == null)
			return $"Unknown variable type: {d.VariableType}";
		if (d.DefaultValue != null && !IsValidValue(d.VariableType, d.DefaultValue))
			return $"The default value does not fit the type {d.VariableType}";
		d.ReadPermissions ??= [PERM_VARIABLE_OWNER];
		d.WritePermissions ??= [PERM_VARIABLE_OWNER];
		d.ListPermissions ??= [PERM_DEFINITION_OWNER];
		foreach (var (kind, list) in new[] { (VariablePermissionType.Read, d.ReadPermissions), (VariablePermissionType.Write, d.WritePermissions), (VariablePermissionType.List, d.ListPermissions) })
		{
			if (!IsValidPermissionList(kind, ownerType, string.Join(DELIMITER, list)))
				return $"Invalid {kind.ToString().ToLowerInvariant()} permissions: {string.Join(DELIMITER, list)}";
		}
		return null;
	}

	/// <summary>The variable as the user may read it, or the refusal. Call under the lock.</summary>
	public (CloudVariable? Variable, CloudVariableDefinition? Definition, IResult? Error) ReadVariable(string userId, string ownerId, string path)
	{
		var definition = DefinitionOf(path);
		if (definition == null)
			return (null, null, Auth.Err(404, $"No definition for {path}"));
		if (!Permits(definition.ReadPermissions, userId, definition.DefinitionOwnerId, ownerId))
			return (null, null, Auth.Err(403, $"Not allowed to read {path} of {ownerId}"));
		var value = Variables.TryGetValue((ownerId, path), out var v) ? v : definition.DefaultValue;
		return (new CloudVariable { VariableOwnerId = ownerId, Path = path, Value = value }, definition, null);
	}

	/// <summary>
	/// Stores the variable when its definition lets the user write it and the value fits the
	/// definition's type; a null value unsets it. Call under the lock.
	/// </summary>
	public IResult? WriteVariable(string userId, CloudVariable variable)
	{
		var (ownerId, path) = (variable.VariableOwnerId, variable.Path);
		var definition = DefinitionOf(path);
		if (definition == null)
			return Auth.Err(404, $"No definition for {path}");
		if (!OwnerExists(ownerId))
			return Auth.Err(404, $"No such owner: {ownerId}");
		if (!Permits(definition.WritePermissions, userId, definition.DefinitionOwnerId, ownerId))
			return Auth.Err(403, $"Not allowed to write {path} of {ownerId}");
		if (variable.Value == null)
		{
			Variables.Remove((ownerId, path));
			return null;
		}
		if (!IsValidValue(definition.VariableType, variable.Value))
			return Auth.Err(400, $"The value does not fit the type {definition.VariableType}");
		var limit = IdUtil.GetOwnerType(ownerId) == OwnerType.User ? MAX_VARIABLES_PER_USER : MAX_VARIABLES_PER_GROUP;
		if (!Variables.ContainsKey((ownerId, path)) && Variables.Keys.Count(k => k.Owner == ownerId) >= limit)
			return Auth.Err(403, $"{ownerId} has {limit} variables, the most it may have");
		Variables[(ownerId, path)] = variable.Value;
		return null;
	}
}
