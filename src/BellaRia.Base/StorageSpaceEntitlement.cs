/*
 * Describes a grant of storage space as an entitlement. Both Newtonsoft.Json and System.Text.Json
 * serialize it under the same camel-case names and write the share level as its enum name. It
 * never merges with another entitlement, and SanitizeOrRemove always returns true for it. Its
 * display text is built from the byte count and share level.
 */
using System;
using System.Text.Json.Serialization;
using Elements.Core;
using Newtonsoft.Json;

namespace BellaRia.Base;

public class StorageSpaceEntitlement : Entitlement
{
	[JsonProperty(PropertyName = "bytes")]
	[JsonPropertyName("bytes")]
	public long Bytes { get; set; } = 0L;

	[Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
	[System.Text.Json.Serialization.JsonConverter(typeof(JsonStringEnumConverter))]
	[JsonProperty(PropertyName = "maximumShareLevel")]
	[JsonPropertyName("maximumShareLevel")]
	public StorageShareLevel MaximumShareLevel { get; set; }

	[JsonProperty(PropertyName = "storageId")]
	[JsonPropertyName("storageId")]
	public string? StorageId { get; set; } = null;

	[JsonProperty(PropertyName = "group")]
	[JsonPropertyName("group")]
	public string? Group { get; set; } = null;

	[JsonProperty(PropertyName = "startsOn")]
	[JsonPropertyName("startsOn")]
	public DateTime StartsOn { get; set; } = DateTime.MinValue;

	[JsonProperty(PropertyName = "expiresOn")]
	[JsonPropertyName("expiresOn")]
	public DateTime ExpiresOn { get; set; }

	[JsonProperty(PropertyName = "name")]
	[JsonPropertyName("name")]
	public string? Name { get; set; } = null;

	[JsonProperty(PropertyName = "description")]
	[JsonPropertyName("description")]
	public string? Description { get; set; } = null;

	/// <summary>
	/// Returns false for every other entitlement, so each storage grant stays a separate entry
	/// instead of being folded into another.
	/// </summary>
	public override bool CombineWith(Entitlement other)
	{
		return false;
	}

	[System.Text.Json.Serialization.JsonIgnore]
	public override string FriendlyDescription
	{
		get
		{
			string formattedBytes = UnitFormatting.FormatBytes((double)Bytes, 2);
			// The test uses enum order, so every level at or above Share gets the shareable
			// wording; lower levels get the plain wording.
			if (MaximumShareLevel >= StorageShareLevel.Share)
			{
				return formattedBytes + " of shareable storage";
			}
			return formattedBytes + " of storage";
		}
	}

	public override bool SanitizeOrRemove()
	{
		return true;
	}
}
