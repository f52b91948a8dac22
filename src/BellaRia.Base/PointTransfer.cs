/*
 * Carries one transfer of points from one user to another. Newtonsoft.Json and System.Text.Json
 * both read and write it under the same camelCase names.
 */
using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace BellaRia.Base;

/// <summary>
/// With opt-in, Newtonsoft.Json handles only members marked with JsonProperty.
/// </summary>
[JsonObject(MemberSerialization.OptIn)]
public class PointTransfer
{
	[JsonProperty(PropertyName = "token")]
	[JsonPropertyName("token")]
	public string Token { get; set; }
	
	[JsonProperty(PropertyName = "fromUserId")]
	[JsonPropertyName("fromUserId")]
	public string FromUserId { get; set; }
	
	[JsonProperty(PropertyName = "toUserId")]
	[JsonPropertyName("toUserId")]
	public string ToUserId { get; set; }
	
	/// <summary>
	/// Decimal keeps base-ten point amounts exact.
	/// </summary>
	[JsonProperty(PropertyName = "amount")]
	[JsonPropertyName("amount")]
	public decimal Amount { get; set; }
	
	[JsonProperty(PropertyName = "comment")]
	[JsonPropertyName("comment")]
	public string Comment { get; set; }

	/// <summary>
	/// Stored as the enum's name; both serializers go through converters configured with User2User.
	/// </summary>
	[JsonProperty(PropertyName = "transferType")]
	[JsonPropertyName("transferType")]
	[Newtonsoft.Json.JsonConverter(typeof(NewtonDefaultingStringEnumConverter<TransferType>), TransferType.User2User)]
	[JsonStringEnumConverter(typeof(TransferType), TransferType.User2User)]
	public TransferType TransferType { get; set; }

	[JsonProperty(PropertyName = "anonymous")]
	[JsonPropertyName("anonymous")]
	public bool Anonymous { get; set; }
}
