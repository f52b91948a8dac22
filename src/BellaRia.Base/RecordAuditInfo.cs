/*
 * Holds one audit entry for a record: which owner and record, the operation and when it was done,
 * who and what made the change, and a set of Original fields. ToString joins the main fields into
 * one line for logs. Every property carries matching Newtonsoft.Json and System.Text.Json names,
 * so both serializers read and write the same JSON.
 */
using Elements.Core;
using Newtonsoft.Json;
using System;
using System.Text.Json.Serialization;

namespace BellaRia.Base;

public class RecordAuditInfo
{
    [JsonProperty("ownerId")]
    [JsonPropertyName("ownerId")]
    public string OwnerId { get; set; }

    /// <summary>
    /// Because DateTime is not nullable, a missing timestamp deserializes as DateTime.MinValue
    /// rather than failing.
    /// </summary>
    [JsonProperty("timestamp", Required = Required.Default)]
    [JsonPropertyName("timestamp")]
    public DateTime Timestamp { get; set; }

    [JsonProperty("recordId")]
    [JsonPropertyName("recordId")]
    public string RecordId { get; set; }

    // This is the action that was performed on the record
    [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    [System.Text.Json.Serialization.JsonConverter(typeof(JsonStringEnumConverter))]
    [JsonProperty("operation")]
    [JsonPropertyName("operation")]
    public RecordOperation Operation { get; set; }

    // time change was made ie save
    [JsonProperty("modifyingTime")]
    [JsonPropertyName("modifyingTime")]
    public DateTime ModifyingTime { get; set; }

    // user who made the change
    [JsonProperty("modifyingUserId", Required = Required.Default)]
    [JsonPropertyName("modifyingUserId")]
    public string ModifyingUserId { get; set; }

    /// <summary>
    /// Required.Default lets this and the next id be missing or null in incoming JSON without an
    /// error from Newtonsoft.Json.
    /// </summary>
    [JsonProperty("modifyingMachineId", Required = Required.Default)]
    [JsonPropertyName("modifyingMachineId")]
    public string ModifyingMachineId { get; set; }

    [JsonProperty("modifyingSource", Required = Required.Default)]
    [JsonPropertyName("modifyingSource")]
    public string ModifyingSource { get; set; }

    [JsonProperty("originalAssetUrl")]
    [JsonPropertyName("originalAssetUrl")]
    public string OriginalAssetURL { get; set; }

    [JsonProperty("originalName")]
    [JsonPropertyName("originalName")]
    public string OriginalName { get; set; }

    [JsonProperty("originalPath")]
    [JsonPropertyName("originalPath")]
    public string OriginalPath { get; set; }

    /// <summary>
    /// These two versions are plain ints, so entries without them read as 0 and cannot be told
    /// apart from a real version 0.
    /// </summary>
    [JsonProperty("originalGlobalVersion")]
    [JsonPropertyName("originalGlobalVersion")]
    public int OriginalGlobalVersion { get; set; }

    [JsonProperty("originalLocalVersion")]
    [JsonPropertyName("originalLocalVersion")]
    public int OriginalLocalVersion { get; set; }

    /// <summary>
    /// The Original fields are set independently of the Modifying fields above, so a consumer must
    /// not assume either group is filled.
    /// </summary>
    [JsonProperty("originalModifyingMachineId")]
    [JsonPropertyName("originalModifyingMachineId")]
    public string OriginalModifyingMachineId { get; set; }

    [JsonProperty("originalModifyingUserId")]
    [JsonPropertyName("originalModifyingUserId")]
    public string OriginalModifyingUserId { get; set; }

    /// <summary>
    /// Interpolation prints null strings as empty, Operation as its enum name and ModifyingTime in
    /// the current culture's format, so the output is for reading and is not meant to be parsed
    /// back.
    /// </summary>
    public override string ToString() => $"{OwnerId}:{RecordId} - {Operation} on {ModifyingTime} - {OriginalName} - {OriginalPath}";
}
