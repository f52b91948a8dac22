/*
 * Cloud-variable counters of an account migration for one owner: variables and variable
 * definitions moved.
 */
using Newtonsoft.Json;

namespace BellaRia.Base
{
    public class VariableMigrationStatus
    {
        [JsonProperty(PropertyName = "migratedVariableCount")]
        [System.Text.Json.Serialization.JsonPropertyName("migratedVariableCount")]
        public int MigratedVariableCount { get; set; }

        [JsonProperty(PropertyName = "migratedVariableDefinitionCount")]
        [System.Text.Json.Serialization.JsonPropertyName("migratedVariableDefinitionCount")]
        public int MigratedVariableDefinitionCount { get; set; }
    }
}
