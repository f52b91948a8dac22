/*
 * Wraps a payload of type T taken from an external queue. The payload travels with its message id,
 * pop receipt, blob key and queue name, so the item can be matched back to its queue entry.
 */
using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace BellaRia.Base;

public class ExternalQueueObject<T>
{
	[JsonProperty(PropertyName = "id")]
	[JsonPropertyName("id")]
	public string Id { get; set; }

	[JsonProperty(PropertyName = "popReceipt")]
	[JsonPropertyName("popReceipt")]
	public string PopReceipt { get; set; }

	[JsonProperty(PropertyName = "blobKey")]
	[JsonPropertyName("blobKey")]
	public string BlobKey { get; set; }

	[JsonProperty(PropertyName = "object")]
	[JsonPropertyName("object")]
	public T Object { get; set; }

	[JsonProperty(PropertyName = "queueName")]
	[JsonPropertyName("queueName")]
	public string QueueName { get; set; }
}
