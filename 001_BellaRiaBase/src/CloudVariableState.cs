/*
 * Named states a cloud variable can be in, including invalid and unregistered.
 */
namespace BellaRia.Base;

public enum CloudVariableState
{
    Uninitialized,
    ReadFromTheCloud,
    ChangedLocally,
    WrittenToCloud,
    Invalid,
    Unregistered
}
