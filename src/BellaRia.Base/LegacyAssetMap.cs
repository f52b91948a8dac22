/*
 * Looks up a signature in a shared static dictionary and returns its mapped value, or the
 * signature itself when unmapped.
 */
using System.Collections.Generic;
namespace BellaRia.Base;

public static partial class LegacyAssetMap
{
    static Dictionary<string, string> map = new Dictionary<string, string>();

    public static string MapLegacySignature(string signature)
    {
        // A null signature makes TryGetValue throw ArgumentNullException rather than pass through.
        if (map.TryGetValue(signature, out string result))
        {
            return result;
        }
        return signature;
    }
}
