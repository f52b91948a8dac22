/*
 * The state of a cloud variable proxy: not read yet (UNKNOWN), read from the cloud, changed
 * locally, written to the cloud, invalid (the read or the write was refused) or unregistered.
 */
namespace BellaRia.Base;

public enum VarState
{
    UNKNOWN,
    ReadFromTheCloud,
    ChangedLocally,
    WrittenToCloud,
    Invalid,
    Unregistered
}
