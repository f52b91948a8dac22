/*
 * The version stamp of a record: the global version the service counts, the local version a
 * client counts between uploads, and who last changed the record from which machine.
 */
using Newtonsoft.Json;
using System.Text.Json.Serialization;

namespace BellaRia.Base;

public readonly struct RecordVersion
{
    [JsonProperty(PropertyName = "globalVersion")]
    [JsonPropertyName("globalVersion")]
    public int GlobalVersion { get; }

    [JsonProperty(PropertyName = "localVersion")]
    [JsonPropertyName("localVersion")]
    public int LocalVersion { get; }

    [JsonProperty(PropertyName = "lastModifyingUserId")]
    [JsonPropertyName("lastModifyingUserId")]
    public string LastModifyingUserId { get; }

    [JsonProperty(PropertyName = "lastModifyingMachineId")]
    [JsonPropertyName("lastModifyingMachineId")]
    public string LastModifyingMachineId { get; }

    [Newtonsoft.Json.JsonConstructor]
    [System.Text.Json.Serialization.JsonConstructor]
    public RecordVersion(int globalVersion, int localVersion, string lastModifyingUserId, string lastModifyingMachineId)
    {
        GlobalVersion = globalVersion;
        LocalVersion = localVersion;
        LastModifyingUserId = lastModifyingUserId;
        LastModifyingMachineId = lastModifyingMachineId;
    }
}
