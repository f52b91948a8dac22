/*
 * A record submitted to a group, optionally featured by it.
 */
using Newtonsoft.Json;
using System.Text.Json.Serialization;

namespace BellaRia.Base;

/// <summary>
/// Links one group to one submitted record by id, without holding any of the record's own data.
/// </summary>
public class Submission
{
    [JsonProperty(PropertyName = "groupId")]
    [JsonPropertyName("groupId")]
    public string GroupId { get; set; }

    [JsonProperty(PropertyName = "targetRecordId")]
    [JsonPropertyName("targetRecordId")]
    public RecordId TargetRecordId { get; set; }

    /// <summary>
    /// True when the group features the record; false by default, when it is only submitted.
    /// </summary>
    [JsonProperty(PropertyName = "featured")]
    [JsonPropertyName("featured")]
    public bool Featured { get; set; }
}
