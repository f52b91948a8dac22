/*
 * Rules for record ids and record versions.
 */
using System;

namespace BellaRia.Base;

public static class RecordHelper
{
    private const string RECORD_ID_PREFIX = "R-";

    /// <summary>
    /// Two versions are the same when the global and the local version are equal and they were
    /// made by the same user on the same machine (ordinal comparison).
    /// </summary>
    public static bool IsSameVersion(RecordVersion a, RecordVersion b)
    {
        return a.GlobalVersion == b.GlobalVersion
            && a.LocalVersion == b.LocalVersion
            && string.Equals(a.LastModifyingUserId, b.LastModifyingUserId, StringComparison.Ordinal)
            && string.Equals(a.LastModifyingMachineId, b.LastModifyingMachineId, StringComparison.Ordinal);
    }

    /// <summary>
    /// A record id is "R-" followed by at least one character, all of them ASCII letters, digits,
    /// '-', '_' or '.'. Examples: "R-Home", "R-3f2a9c1e-7b4d-4e0a-9c1b-2d3e4f5a6b7c".
    /// </summary>
    public static bool IsValidRecordID(string recordId)
    {
        if (recordId == null || recordId.Length <= RECORD_ID_PREFIX.Length)
            return false;

        if (!recordId.StartsWith(RECORD_ID_PREFIX, StringComparison.Ordinal))
            return false;

        for (int i = RECORD_ID_PREFIX.Length; i < recordId.Length; i++)
        {
            var c = recordId[i];
            if (!char.IsAsciiLetterOrDigit(c) && c != '-' && c != '_' && c != '.')
                return false;
        }

        return true;
    }
}
