/*
 * Defines a cloud variable by owner id and subpath, with its type and default value kept as
 * strings plus separate read, write and list permission lists.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BellaRia.Base;

public class CloudVariableDefinition
{
    [JsonPropertyName("definitionOwnerId")]
    [JsonProperty("definitionOwnerId")]
    public string DefinitionOwnerId { get; set; }
    
    [JsonPropertyName("subpath")]
    [JsonProperty("subpath")]
    public string Subpath { get; set; }

    [JsonPropertyName("variableType")]
    [JsonProperty(PropertyName = "variableType")]
    public string VariableType { get; set; }

    [JsonPropertyName("defaultValue")]
    [JsonProperty(PropertyName = "defaultValue")]
    public string DefaultValue { get; set; }

    /// <summary>
    /// Each permission list is null when its key is absent.
    /// </summary>
    [JsonPropertyName("readPermissions")]
    [JsonProperty(PropertyName = "readPermissions")]
    public List<string> ReadPermissions { get; set; }

    [JsonPropertyName("writePermissions")]
    [JsonProperty(PropertyName = "writePermissions")]
    public List<string> WritePermissions { get; set; }

    [JsonPropertyName("listPermissions")]
    [JsonProperty(PropertyName = "listPermissions")]
    public List<string> ListPermissions { get; set; }

    public override string ToString()
    {
        // Owner "a" and subpath "b.c" of type "int" with default "0" give "Cloud Variable
        // Definition. a.b.c Type: int, Default: 0".
        return $"Cloud Variable Definition. {DefinitionOwnerId}.{Subpath} Type: {VariableType}, Default: {DefaultValue}";
    }
}
