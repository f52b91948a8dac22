/*
 * Holds the contact list returned when status starts up, serialized as JSON and keyed by name in
 * MessagePack.
 */
using MessagePack;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BellaRia.Base;

[MessagePackObject(true)]
public class StatusInitializationResult
{
    /// <summary>
    /// Include keeps the contacts key in the output even when the list is null.
    /// </summary>
    [JsonProperty("contacts", DefaultValueHandling = DefaultValueHandling.Include)]
    [JsonPropertyName("contacts")]
    public List<Contact> Contacts { get; set; }
}
