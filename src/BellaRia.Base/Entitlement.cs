/*
 * Base for entitlement kinds serialized polymorphically by System.Text.Json, where the
 * JsonDerivedType list maps each subclass to a type discriminator string. Subclasses supply the
 * combining, description and sanitizing rules; the base keeps the set of origin strings and the
 * helpers that overwrite, union or replace it.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BellaRia.Base;

[JsonDerivedType(typeof(DeleteRecoveryEntitlement), "deleteRecovery")]
[JsonDerivedType(typeof(GroupCreationEntitlement), "groupCreation")]
[JsonDerivedType(typeof(StorageSpaceEntitlement), "storageSpace")]
[JsonDerivedType(typeof(WorldAccessEntitlement), "worldAccess")]
[JsonDerivedType(typeof(BadgeEntitlement), "badge")]
[JsonDerivedType(typeof(ExitMessageEntitlement), "exitMessage")]
[JsonDerivedType(typeof(LaunchShoutOutEntitlement), "shoutOut")]
[JsonDerivedType(typeof(CreditsEntitlement), "credits")]
[JsonDerivedType(typeof(HeadlessServerEntitlement), "headless")]
public abstract class Entitlement
{
	/// <summary>
	/// Used to combine entitlement from different sources.
	/// </summary>
	/// <param name="other"></param>
	/// <returns></returns>
	public abstract bool CombineWith(Entitlement other);

	[JsonIgnore]
	[Newtonsoft.Json.JsonIgnore]
	public abstract string FriendlyDescription { get; }

	/// <summary>
	/// Removes or sanitizes the entitlement, so it won't appear in remaining initial sync. Data was presumably already sent.
	/// true => remove, false => continue syncing
	/// </summary>
	/// <returns></returns>
	public abstract bool SanitizeOrRemove();

	[JsonIgnore]
	[Newtonsoft.Json.JsonIgnore]
    public virtual bool IsLifetime => false;

	[Newtonsoft.Json.JsonProperty(PropertyName = "entitlementOrigins")]
	[JsonPropertyName("entitlementOrigins")]
	public HashSet<string> EntitlementOrigins { get; set; }

	public void SetEntitlementOrigin(string origin)
	{
		if (EntitlementOrigins == null)
			EntitlementOrigins = new HashSet<string>();
		else
			EntitlementOrigins.Clear();
		EntitlementOrigins.Add(origin);
	}

	public void MergeEntitlementOriginsFrom(Entitlement other)
	{
		// Returns early when the other side has no origins, so a null set here stays null;
		// duplicate origins collapse because the target is a HashSet.
		if (other.EntitlementOrigins == null)
			return;
		if (EntitlementOrigins == null)
			EntitlementOrigins = new HashSet<string>();
		foreach (var origin in other.EntitlementOrigins)
			EntitlementOrigins.Add(origin);
	}

	public void ReplaceEntitlementOriginsFrom(Entitlement other)
	{
		// Clears rather than nulls, so when the other entry has no origins an existing set ends up
		// empty.
		EntitlementOrigins?.Clear();
		MergeEntitlementOriginsFrom(other);
	}

	public Entitlement Clone()
    {
		// Serializing through the base type writes the discriminator, so deserialization rebuilds
		// the same subclass with its own new origin set; only members System.Text.Json handles are
		// copied.
		return JsonSerializer.Deserialize<Entitlement>(JsonSerializer.Serialize(this));
    }
}
