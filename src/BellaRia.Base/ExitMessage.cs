/*
 * Holds one exit message with its index and the id of the user who added it. ToString renders it
 * as ExitMessage [2]: "Bye" by U-abc.
 */
using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace BellaRia.Base;

public class ExitMessage
{
	[JsonProperty(PropertyName = "messageIndex")]
	[JsonPropertyName("messageIndex")]
	public int MessageIndex { get; set; }

	[JsonProperty(PropertyName = "message")]
	[JsonPropertyName("message")]
	public string Message { get; set; }

	[JsonProperty(PropertyName = "addedByUserId")]
	[JsonPropertyName("addedByUserId")]
	public string AddedByUserId { get; set; }

	public override string ToString()
	{
		return $"ExitMessage [{MessageIndex}]: \"{Message}\" by {AddedByUserId}";
	}
}
