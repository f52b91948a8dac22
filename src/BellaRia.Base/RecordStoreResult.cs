/*
 * Outcomes of storing a record, from stored through error.
 */
namespace BellaRia.Base;

public enum RecordStoreResult
{
    Stored,
    AlreadyExists,
    Conflict,
    Ignored,
    Error
}
