/*
 * Holds the options that choose which categories of account data a migration carries and how
 * records are handled. Each property has matching Newtonsoft and System.Text.Json names, so both
 * serializers read and write the same camelCase keys. The ten category flags start true. A new
 * instance, or JSON that omits a flag, therefore selects every category. ClearAll and
 * IsMigratingSomething work over exactly those ten flags.
 */
using System.Collections.Generic;
using JsonConverter = Newtonsoft.Json.JsonConverterAttribute;
using JsonProperty = Newtonsoft.Json.JsonPropertyAttribute;
using JsonPropertyName = System.Text.Json.Serialization.JsonPropertyNameAttribute;

namespace BellaRia.Base;

public class AccountMigrationConfig
{
    [JsonProperty("preserveOldHome")]
    [JsonPropertyName("preserveOldHome")]
    public bool PreserveOldHome { get; set; }

    /// <summary>
    /// The two name lists start null and stay null unless assigned or present in the JSON; nothing
    /// in this class fills or checks them.
    /// </summary>
    [JsonProperty("recordsToMigrate")]
    [JsonPropertyName("recordsToMigrate")]
    public List<string> RecordsToMigrate { get; set; }
    [JsonProperty("variablesToMigrate")]
    [JsonPropertyName("variablesToMigrate")]
    public List<string> VariablesToMigrate { get; set; }

    /// <summary>
    /// OnlyNewRecords, ForceOverwrite and PreserveOldHome default to false and play no part in
    /// IsMigratingSomething.
    /// </summary>
    [JsonProperty("onlyNewRecords")]
    [JsonPropertyName("onlyNewRecords")]
    public bool OnlyNewRecords { get; set; }

    [JsonProperty("forceOverwrite")]
    [JsonPropertyName("forceOverwrite")]
    public bool ForceOverwrite { get; set; }

    [JsonProperty("migrateUserProfile")]
    [JsonPropertyName("migrateUserProfile")]
    public bool MigrateUserProfile { get; set; } = true;

    [JsonProperty("migrateFundingEvents")]
    [JsonPropertyName("migrateFundingEvents")]
    public bool MigrateFundingEvents { get; set; } = true;

    [JsonProperty("migrateExitMessages")]
    [JsonPropertyName("migrateExitMessages")]
    public bool MigrateExitMessages { get; set; } = true;

    [JsonProperty("migrateContacts")]
    [JsonPropertyName("migrateContacts")]
    public bool MigrateContacts { get; set; } = true;

    [JsonProperty("migrateMessageHistory")]
    [JsonPropertyName("migrateMessageHistory")]
    public bool MigrateMessageHistory { get; set; } = true;

    [JsonProperty("migrateCloudVariables")]
    [JsonPropertyName("migrateCloudVariables")]
    public bool MigrateCloudVariables { get; set; } = true;
    [JsonProperty("migrateCloudVariableDefinitions")]
    [JsonPropertyName("migrateCloudVariableDefinitions")]
    public bool MigrateCloudVariableDefinitions { get; set; } = true;

    [JsonProperty("migrateUserRecords")]
    [JsonPropertyName("migrateUserRecords")]
    public bool MigrateUserRecords { get; set; } = true;

    [JsonProperty("migrateRecordAuditLog")]
    [JsonPropertyName("migrateRecordAuditLog")]
    public bool MigrateRecordAuditLog { get; set; } = true;

    [JsonProperty("migrateGroups")]
    [JsonPropertyName("migrateGroups")]
    public bool MigrateGroups { get; set; } = true;

    /// <summary>
    /// Being a HashSet, duplicate group IDs in the JSON array collapse to one entry; it starts
    /// null.
    /// </summary>
    [JsonProperty("groupsToMigrate")]
    [JsonPropertyName("groupsToMigrate")]
    public HashSet<string> GroupsToMigrate { get; set; }

    /// <summary>
    /// True when at least one of the ten category flags is set; for example, after ClearAll and
    /// then MigrateContacts = true it is true, and after ClearAll alone it is false.
    /// </summary>
    public bool IsMigratingSomething =>
        MigrateUserProfile ||
        MigrateFundingEvents ||
        MigrateExitMessages ||
        MigrateContacts ||
        MigrateMessageHistory ||
        MigrateCloudVariables ||
        MigrateCloudVariableDefinitions ||
        MigrateUserRecords ||
        MigrateRecordAuditLog ||
        MigrateGroups;

    /// <summary>
    /// Turns off every category flag but leaves the lists and the three record options as they are,
    /// so only categories switched back on afterwards are selected.
    /// </summary>
    public void ClearAll()
    {
        MigrateUserProfile = false;
        MigrateFundingEvents = false;
        MigrateExitMessages = false;
        MigrateContacts = false;
        MigrateMessageHistory = false;
        MigrateCloudVariables = false;
        MigrateCloudVariableDefinitions = false;
        MigrateUserRecords = false;
        MigrateRecordAuditLog = false;
        MigrateGroups = false;
    }
}
