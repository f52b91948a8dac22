/*
 * Records one upsert or removal of a child record's info under a parent record, with its creation
 * time, and uses the same JSON names for Newtonsoft.Json and System.Text.Json.
 */
using Elements.Core;
using Newtonsoft.Json;
using System;
using System.Text.Json.Serialization;

namespace BellaRia.Base;

public class ChildRecordDiff
{
    public enum RecordInfoOperation
    {
        Upsert,
        Remove
    }

    /// <summary>
    /// There is no string enum converter here, so both serializers write this as a number: Upsert
    /// is 0 and Remove is 1.
    /// </summary>
    [JsonProperty("operation")]
    [JsonPropertyName("operation")]
    public RecordInfoOperation Operation { get; set; }

    [JsonProperty("created", Required = Required.Default)]
    [JsonPropertyName("created")]
    public DateTime Created { get; set; }

    [JsonProperty("parentRecord")]
    [JsonPropertyName("parentRecord")]
    public RecordId ParentRecord { get; set; }

    [JsonProperty("recordInfo")]
    [JsonPropertyName("recordInfo")]
    public RecordInfo RecordInfo { get; set; }
}
