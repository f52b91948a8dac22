/*
 * Group record with its id, admin user, name and migration flag; GroupId is serialized under the
 * JSON name id.
 */
using System;
using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace BellaRia.Base;

public class Group
{
	[JsonProperty(PropertyName = "id")]
	[JsonPropertyName("id")]
	public string GroupId { get; set; }

	[JsonProperty(PropertyName = "adminUserId")]
	[JsonPropertyName("adminUserId")]
	public string AdminUserId { get; set; }

	[JsonProperty(PropertyName = "name")]
	[JsonPropertyName("name")]
	public string Name { get; set; }

	[JsonProperty(PropertyName = "isMigrated")]
	[JsonPropertyName("isMigrated")]
	public bool IsMigrated { get; set; }

	/// <summary>
	/// Although marked Obsolete, these stay mapped to quotaBytes and usedBytes, so both serializers
	/// still read and write them. A missing field reads as null.
	/// </summary>
	[Obsolete]
	[JsonProperty(PropertyName = "quotaBytes")]
	[JsonPropertyName("quotaBytes")]
	public long? LegacyQuotaBytes { get; set; }

	[Obsolete]
	[JsonProperty(PropertyName = "usedBytes")]
	[JsonPropertyName("usedBytes")]
	public long? LegacyUsedBytes { get; set; }
}
