/*
 * Carries one read receipt covering many messages at once: the sender whose messages were read,
 * their message ids and the read time. MessagePackObject(true) keys the binary fields by their C#
 * property names, not by the JSON names, so renaming a property changes the binary format even
 * when the JSON name stays.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using MessagePack;
using Newtonsoft.Json;

namespace BellaRia.Base;

[MessagePackObject(true)]
public class MarkReadBatch
{
    public const int MAX_BATCH_SIZE = 512;

    [JsonProperty(PropertyName = "senderId")]
    [JsonPropertyName("senderId")]
    public string SenderId { get; set; }

    [JsonProperty(PropertyName = "ids")]
    [JsonPropertyName("ids")]
    public List<string> Ids { get; set; }

    [JsonProperty(PropertyName = "readTime")]
    [JsonPropertyName("readTime")]
    public DateTime ReadTime { get; set; }

    public override string ToString()
    {
        // When Ids is null the null-conditional leaves the count blank instead of throwing.
        return $"Read {Ids?.Count} messages from {SenderId} on {ReadTime}";
    }
}
