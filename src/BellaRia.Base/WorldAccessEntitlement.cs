/*
 * Grants access to member-only worlds for a set of owner ids. Two such grants merge when their
 * owner sets match, and SanitizeOrRemove always returns false for it.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Elements.Core;
using Newtonsoft.Json;

namespace BellaRia.Base;

public class WorldAccessEntitlement : Entitlement
{
	[JsonProperty(PropertyName = "ownerIds")]
	[JsonPropertyName("ownerIds")]
	public HashSet<string> OwnerIds { get; set; }

	public override bool CombineWith(Entitlement other)
	{
		WorldAccessEntitlement access = other as WorldAccessEntitlement;
		// Only another WorldAccessEntitlement with the same owner set merges; its origins are then
		// copied into this instance.
		if (access != null && OwnerIds.IsSame(access.OwnerIds))
		{
			MergeEntitlementOriginsFrom(other);
			return true;
		}
		return false;
	}

	[System.Text.Json.Serialization.JsonIgnore]
	public override string FriendlyDescription => "Access to member-only worlds";

	public override bool SanitizeOrRemove()
	{
		return false;
	}
}
