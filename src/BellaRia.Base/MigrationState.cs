/*
 * Data-model enum tracking a migration from waiting through completed or failed.
 */
using Elements.Data;

namespace BellaRia.Base;

[DataModelType]
public enum MigrationState
{
    Waiting,
    Migrating,
    Completed,
    Failed,
    Pending = Waiting,
}
