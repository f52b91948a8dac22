/*
 * Records that a recipient read a set of messages, given by their ids, at one time; MessagePack
 * keys fields by property name, while both JSON libraries use camelCase names.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using MessagePack;
using Newtonsoft.Json;

namespace BellaRia.Base;

[MessagePackObject(true)]
public class ReadMessageBatch
{
    [JsonProperty(PropertyName = "recipientId")]
    [JsonPropertyName("recipientId")]
    public string RecipientId { get; set; }

    [JsonProperty(PropertyName = "readTime")]
    [JsonPropertyName("readTime")]
    public DateTime ReadTime { get; set; }

    [JsonProperty(PropertyName = "ids")]
    [JsonPropertyName("ids")]
    public List<string> Ids { get; set; }
}
