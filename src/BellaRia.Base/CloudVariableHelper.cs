/*
 * Validates cloud variable paths and permission lists, and turns stored text values into typed
 * values. Paths go through PreprocessPath, which checks each character until one fails and finds
 * the first dot. SplitPath then cuts the path there into an owner id, which IdUtil must classify
 * as a user or a group, and a subpath. Permission lists are semicolon-separated names; each must
 * be in _validPermissions and then pass rules tied to the permission kind and owner type. Values
 * go through a CloudVariableParser that GetValueParser picks by type name, or GetUnsafeValueParser
 * picks by T when no name is given. ParseValue hands any result that is not already a T to
 * TryConvertTo.
 */
using System;
using System.Buffers.Text;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Elements.Core;

namespace BellaRia.Base;

public static partial class CloudVariableHelper
{
    /// <summary>
    /// Longest subpath IsValidSubpath accepts; IsValidPath applies no length cap of its own.
    /// </summary>
    public const int MAX_SUBPATH_LENGTH = 256;
    /// <summary>
    /// Upper bound for N in a "string:N" type name; GetComplexValueParser returns null above it.
    /// </summary>
    public const int MAX_STRING_LENGTH = 8192;

    /// <summary>
    /// Length cap for the plain "string" type; a null value also counts as valid.
    /// </summary>
    public const int DEFAULT_MAX_STRING_LENGTH = 256;
    /// <summary>
    /// Values longer than this fail the "uri" parser before any URI parsing is tried.
    /// </summary>
    public const int MAX_URI_LENGTH = 512;
    public const int MAX_VARIABLES_PER_USER = 256;
    public const int MAX_VARIABLES_PER_GROUP = 8192;

    /// <summary>
    /// Separates names in a permission list, so "anyone;definition_owner" holds two entries.
    /// </summary>
    public const char DELIMITER = ';';
    public const string PERM_ANYONE = "anyone";

    // List and Read
    public const string PERM_VARIABLE_OWNER = "variable_owner";
    public const string PERM_VARIABLE_OWNER_UNSAFE = "variable_owner_unsafe";
    public const string PERM_VARIABLE_OWNER_ONLY_CONTACTS = "variable_owner_only_contacts";
    public const string PERM_VARIABLE_OWNER_ONLY_CONTACTS_UNSAFE = "variable_owner_only_contacts_unsafe";

    // Write and List
    public const string PERM_DEFINITION_OWNER_ONLY = "definition_owner_only";
    public const string PERM_DEFINITION_OWNER_ONLY_UNSAFE = "definition_owner_only_unsafe";
    public const string PERM_DEFINITION_OWNER_ONLY_CONTACTS = "definition_owner_only_contacts";
    public const string PERM_DEFINITION_OWNER_ONLY_CONTACTS_UNSAFE = "definition_owner_only_contacts_unsafe";

    // Needed to list variables on a user
    public const string PERM_DEFINITION_OWNER = "definition_owner";
    public const string PERM_DEFINITION_OWNER_UNSAFE = "definition_owner_unsafe";

    /// <summary>
    /// Every permission name IsValidPermission accepts: the eleven PERM_ constants above, matched
    /// case-sensitively by the default string comparer.
    /// </summary>
    private static HashSet<string> _validPermissions = new()
    {
            PERM_ANYONE,

            PERM_VARIABLE_OWNER,
            PERM_VARIABLE_OWNER_UNSAFE,
            PERM_VARIABLE_OWNER_ONLY_CONTACTS,
            PERM_VARIABLE_OWNER_ONLY_CONTACTS_UNSAFE,

            PERM_DEFINITION_OWNER,
            PERM_DEFINITION_OWNER_UNSAFE,

            PERM_DEFINITION_OWNER_ONLY_CONTACTS,
            PERM_DEFINITION_OWNER_ONLY_CONTACTS_UNSAFE,
            PERM_DEFINITION_OWNER_ONLY,
            PERM_DEFINITION_OWNER_ONLY_UNSAFE
        };

    /// <summary>
    /// Maps the exact lowercase names "read", "write" and "list" to a permission kind; any other
    /// text, including "Read" or null, gives null.
    /// </summary>
    public static VariablePermissionType? GetPermissionType(string name)
    {
        return name switch
        {
            "read" => VariablePermissionType.Read,
            "write" => VariablePermissionType.Write,
            "list" => VariablePermissionType.List,
            _ => null,
        };
    }

    /// <summary>
    /// Runs the checks in order and returns false at the first failing entry, so each entry must
    /// pass every rule that applies to it. A null list fails. An empty string splits into one empty
    /// entry, which is not a known name, so it fails too. Duplicate names are allowed.
    /// </summary>
    public static bool IsValidPermissionList(VariablePermissionType permissionType, OwnerType owner, string permissions)
    {
        var permissionsSplit = permissions?.Split(DELIMITER)?.ToList();
        if (permissionsSplit == null)
            return false;

        // Check each permission for the permission list
        foreach (var p in permissionsSplit)
        {
            // Has to be valid permission string
            if (!IsValidPermission(p))
                return false;
        }

        // Items can't be written by anyone or something only the item owner can read/write/list
        if (owner == OwnerType.User && permissionType == VariablePermissionType.Write)
        {
            // For write permissions on a user-owned variable, anyone, definition_owner and
            // definition_owner_unsafe are rejected here; every other known name passes this step.
            foreach (var p in permissionsSplit)
            {

                if (p != PERM_DEFINITION_OWNER_ONLY && 
                    p != PERM_VARIABLE_OWNER_UNSAFE &&
                    p != PERM_DEFINITION_OWNER_ONLY_UNSAFE &&
                    p != PERM_VARIABLE_OWNER_ONLY_CONTACTS &&
                    p != PERM_DEFINITION_OWNER_ONLY_CONTACTS &&
                    p != PERM_DEFINITION_OWNER_ONLY_CONTACTS_UNSAFE &&
                    p != PERM_VARIABLE_OWNER &&
                    p != PERM_VARIABLE_OWNER_ONLY_CONTACTS_UNSAFE)
                {
                    return false;
                }
            }
        }

        // Group-owned variables reject all four contacts permissions, because TargetContactsOnly
        // matches the substring that the variable_owner and definition_owner contacts names share.
        if (owner == OwnerType.Group)
        {
            foreach (var p in permissionsSplit)
            {
                if (TargetContactsOnly(p))
                    return false;
            }
        }

        // If we're listing items on a user make sure people don't have to be on their friends list or whatever
        if (permissionType == VariablePermissionType.List)
        {
            // A list permission may only be anyone, definition_owner or definition_owner_unsafe,
            // for either owner type. Example: "anyone;definition_owner_only" fails on its second
            // entry.
            foreach (var p in permissionsSplit)
            {
                if (p != PERM_ANYONE && p != PERM_DEFINITION_OWNER && p != PERM_DEFINITION_OWNER_UNSAFE)
                {
                    return false;
                }
            }
        }


        return true;
    }

    /// <summary>
    /// A null name returns false, since the set holds no null.
    /// </summary>
    public static bool IsValidPermission(string permission)
    {
        return _validPermissions.Contains(permission);
    }

    /// <summary>
    /// Only the character and split rules of SplitPath apply; the owner id and subpath it finds are
    /// discarded.
    /// </summary>
    public static bool IsValidPath(string path)
    {
        return SplitPath(path, out var _, out var _);
    }

    /// <summary>
    /// A null subpath skips the length test but then fails in PreprocessPath. Unlike a full path, a
    /// subpath needs no dot, so "score" and "a.b" both pass.
    /// </summary>
    public static bool IsValidSubpath(string subpath)
    {
        if (subpath != null && subpath.Length > MAX_SUBPATH_LENGTH)
        {
            return false;
        }

        return PreprocessPath(subpath, out var _);
    }

    /// <summary>
    /// Returns false for null, empty or any disallowed character, and reports the index of the
    /// first dot, or -1 when there is none. ASCII letters, digits, '.', '-' and '_' pass. Other
    /// ASCII punctuation, symbols, whitespace and control characters fail.
    /// </summary>
    private static bool PreprocessPath(string path, out int separatorIndex)
    {
        separatorIndex = -1;

        if (string.IsNullOrEmpty(path))
        {
            return false;
        }

        for (int i = 0; i < path.Length; i++)
        {
            char c = path[i];
            // This test comes before the c > 127 check, so any character Char.IsNumber accepts
            // passes, not only ASCII digits.
            if (Char.IsNumber(c))
            {
                continue;
            }

            switch (c)
            {
                case '.':
                    // Only the first dot is recorded, so later dots stay inside the subpath.
                    if (separatorIndex == -1)
                    {
                        separatorIndex = i;
                    }

                    continue;
                case '-':
                case '_':
                    continue;
            }

            if (Char.IsControl(c))
            {
                return false;
            }
            if (Char.IsHighSurrogate(c))
            {
                return false;
            }
            if (Char.IsLowSurrogate(c))
            {
                return false;
            }
            if (Char.IsWhiteSpace(c))
            {
                return false;
            }
            if (Char.IsSymbol(c))
            {
                return false;
            }
            if (Char.IsPunctuation(c))
            {
                return false;
            }

            // Reached only by characters that none of the earlier tests caught, such as non-ASCII
            // letters, which this rejects.
            if (c > 127)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// On success ownerId is the text before the first dot and subpath is the text after it.
    /// Example: "x.a.b" has its first dot at index 1, giving ownerId "x" and subpath "a.b". This
    /// result is kept only if IdUtil.GetOwnerType classifies "x" as a user or a group.
    /// </summary>
    public static bool SplitPath(string path, out string ownerId, out string subpath)
    {
        ownerId = null;
        subpath = null;

        if (!PreprocessPath(path, out int separatorIndex))
        {
            return false;
        }

        // Rejects paths with no dot, with the dot first (empty owner id) or with the dot last
        // (empty subpath).
        if (separatorIndex == -1 || separatorIndex == 0 || separatorIndex == path.Length - 1)
        {
            return false;
        }

        ownerId = path.Substring(0, separatorIndex);
        var type = IdUtil.GetOwnerType(ownerId);
        if (type != OwnerType.User && type != OwnerType.Group)
        {
            // Cleared so that both outputs are null whenever false is returned.
            ownerId = null;
            return false;
        }

        subpath = path.Substring(separatorIndex + 1);
        return true;
    }

    /// <summary>
    /// Prefix test, so it is true for all six definition_owner names, including the _only and
    /// _only_contacts forms.
    /// </summary>
    public static bool RequiresDefinitionOwner(string permission)
    {
        return permission.StartsWith(PERM_DEFINITION_OWNER);
    }

    /// <summary>
    /// Prefix test, true for all four variable_owner names.
    /// </summary>
    public static bool RequiresVariableOwner(string permission)
    {
        return permission.StartsWith(PERM_VARIABLE_OWNER);
    }

    /// <summary>
    /// Substring test that matches the four contacts names.
    /// </summary>
    public static bool TargetContactsOnly(string permission)
    {
        return permission.Contains("only_contacts");
    }

    public static bool TargetDefinitionOwnerOnly(string permission)
    {
        // True for definition_owner_only and definition_owner_only_unsafe; the contacts forms also
        // contain that text and are excluded by the second test.
        return permission.Contains(PERM_DEFINITION_OWNER_ONLY) && !TargetContactsOnly(permission);
    }

    /// <summary>
    /// True for anyone and for every name ending in "unsafe", which covers the five _unsafe
    /// constants.
    /// </summary>
    public static bool AllowsPublicAccess(string permission)
    {
        if (permission == PERM_ANYONE)
            return true;

        return permission.EndsWith("unsafe");
    }

    /// <summary>
    /// Picks a parser by the stored type name, or by T when the name is null or empty, and throws
    /// when none exists. Example: type "int", T long and text "5" parse to an int 5, which
    /// TryConvertTo turns into 5L. Type "double", T int and text "2.5" parse but fail conversion,
    /// so false is returned with value set to default.
    /// </summary>
    public static bool ParseValue<T>(string encodedValue, string type, out T value)
    {
        CloudVariableParser parser;
        if (string.IsNullOrEmpty(type))
        {
            parser = GetUnsafeValueParser<T>();
            if (parser == null)
            {
                throw new Exception($"Unsupported type: {typeof(T)}");
            }
        }
        else
        {
            parser = GetValueParser(type);
            if (parser == null)
            {
                throw new Exception($"Unsupported type: {type}");
            }
        }

        (var isValid, var parsed) = parser(encodedValue);
        // A null parse result, such as the "uri" parser gives for empty text, does not match the
        // is test. It reaches TryConvertTo, which accepts it only for reference or Nullable
        // targets.
        if (isValid && parsed is T t)
        {
            value = t;
            return true;
        }

        if (!isValid || !TryConvertTo(parsed, out value))
        {
            value = default;
            return false;
        }

        return true;
    }

    /// <summary>
    /// Converts a parsed value to T where no information is lost: the value itself when it already
    /// is a T; null to a reference type or Nullable; color to colorX; any value to its invariant
    /// text when T is string; an absolute URI text to Uri; a name (any letter case) or an integral
    /// number to a defined member when T is an enum; and a number to another number type, where an
    /// integral target must hold the value exactly (2.0 gives 2, 2.5 fails) and a float, double or
    /// decimal target takes the nearest value. Everything else fails with result set to default.
    /// </summary>
    public static bool TryConvertTo<T>(object value, out T result)
    {
        if (value is T direct)
        {
            result = direct;
            return true;
        }

        result = default;
        // Nullable targets are handled as their underlying type from here on, so int? follows the
        // int rules.
        var targetType = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);

        if (value == null)
        {
            // Null becomes default for a reference type or Nullable, but fails for a plain value
            // type such as int.
            return !typeof(T).IsValueType || targetType != typeof(T);
        }

        if (targetType == typeof(colorX))
        {
            if (!TryConvertToColorX(value, out var convertedColor))
                return false;
            result = (T)(object)convertedColor;
            return true;
        }

        if (targetType == typeof(string))
        {
            // Formattable values use invariant culture, so a double 1.5 becomes "1.5" whatever the
            // current culture is.
            result = (T)(object)(value is IFormattable formattable
                ? formattable.ToString(null, CultureInfo.InvariantCulture)
                : value.ToString());
            return true;
        }

        if (targetType == typeof(Uri))
        {
            if (value is not string text || !Uri.TryCreate(text, UriKind.Absolute, out var uri))
                return false;
            result = (T)(object)uri;
            return true;
        }

        if (targetType.IsEnum)
        {
            object enumValue;
            if (value is string name)
            {
                // Text starting with a digit or a sign is refused so that Enum.TryParse matches
                // names only; "1" or "-1" fails here even if a member has that value.
                if (name.Length == 0 || char.IsDigit(name[0]) || name[0] == '-' || name[0] == '+'
                    || !Enum.TryParse(targetType, name, true, out enumValue))
                    return false;
            }
            else if (IsIntegralType(value.GetType()))
            {
                // Enum.ToObject accepts any integral value. The IsDefined test below then rejects
                // numbers with no named member, such as 7 for an enum whose members are 0 to 2.
                enumValue = Enum.ToObject(targetType, value);
            }
            else
            {
                return false;
            }

            if (!Enum.IsDefined(targetType, enumValue))
                return false;
            result = (T)enumValue;
            return true;
        }

        var sourceType = value.GetType();
        // Only the listed integral and floating types count as numbers, so char, bool and string
        // sources fail here.
        var sourceIsNumber = IsIntegralType(sourceType) || IsFloatingType(sourceType);
        if (!sourceIsNumber || !(IsIntegralType(targetType) || IsFloatingType(targetType)))
            return false;

        try
        {
            var converted = Convert.ChangeType(value, targetType, CultureInfo.InvariantCulture);
            if (IsIntegralType(targetType))
            {
                // Convert rounds a fraction away; going back must give the original value.
                var back = Convert.ChangeType(converted, sourceType, CultureInfo.InvariantCulture);
                // Example: a double 2.5 converted to int gives 2, and converting back gives 2.0,
                // which does not equal 2.5, so this fails. A double 2.0 gives 2 and round-trips.
                if (!value.Equals(back))
                    return false;
            }
            result = (T)converted;
            return true;
        }
        catch (Exception e) when (e is OverflowException || e is InvalidCastException)
        {
            result = default;
            return false;
        }
    }

    /// <summary>
    /// Covers the eight fixed-size integer types; char and native-sized integers are not included.
    /// </summary>
    private static bool IsIntegralType(Type type) =>
        type == typeof(sbyte) || type == typeof(byte) ||
        type == typeof(short) || type == typeof(ushort) ||
        type == typeof(int) || type == typeof(uint) ||
        type == typeof(long) || type == typeof(ulong);

    /// <summary>
    /// Decimal counts as floating here, so an integral target from a decimal source also needs the
    /// round-trip test.
    /// </summary>
    private static bool IsFloatingType(Type type) =>
        type == typeof(float) || type == typeof(double) || type == typeof(decimal);

    /// <summary>
    /// Only a color value converts, through an explicit cast; anything else fails with default. A
    /// value that is already a colorX has matched the direct test in TryConvertTo before this is
    /// called.
    /// </summary>
    public static bool TryConvertToColorX(object value, out colorX converted)
    {
        if (value is color col)
        {
            converted = (colorX)col;
            return true;
        }

        converted = default;
        return false;
    }

    /// <summary>
    /// Picks a parser from T alone, for ParseValue when no type name was stored. Strings pass
    /// unchanged with no length cap, unlike the "string" parser.
    /// </summary>
    public static CloudVariableParser GetUnsafeValueParser<T>()
    {
        var type = typeof(T);

        if (type == typeof(string))
        {
            return v => (true, v);
        }
        if (type.IsEnum)
        {
            return v =>
            {
                try
                {
                    // Enum.Parse here is case-sensitive and also accepts numeric text; any
                    // exception, including one for null, becomes a failed parse.
                    return (true, Enum.Parse(type, v));
                }
                catch
                {
                    return (false, null);
                }
            };
        }

        // Other types are looked up by the alias TypeHelper gives, lowercased so that a mixed-case
        // alias can reach cases such as "floatq". With no alias the result is null and ParseValue
        // throws.
        var alias = TypeHelper.TryGetAlias(type);
        if (alias is null)
        {
            return null;
        }

        return GetValueParser(alias.ToLower());
    }

    /// <summary>
    /// Returns false instead of throwing for an unknown type name, and ignores the parsed value.
    /// </summary>
    public static bool IsValidValue(string type, string value)
    {
        var parser = GetValueParser(type);
        return parser != null && parser.Invoke(value).success;
    }

    /// <summary>
    /// Type names match exactly and case-sensitively, except colorx, which takes both spellings;
    /// names with no case here fall through to GetComplexValueParser. Each parser returns its value
    /// even when success is false, so callers check success first.
    /// </summary>
    public static CloudVariableParser GetValueParser(string type)
    {
        switch (type)
        {
            case "string":
            {
                // A null value is valid here and is returned as null.
                CloudVariableParser parser = (string v) => (
                        v == null || v.Length <= DEFAULT_MAX_STRING_LENGTH,
                        v
                    );

                return parser;
            }

            case "uri":
            {
                CloudVariableParser parser = (string v) =>
                {
                    // Null or empty text is a valid null URI.
                    if (v == null || string.IsNullOrEmpty(v))
                    {
                        return (true, null);
                    }

                    if (v.Length > MAX_URI_LENGTH)
                    {
                        return (false, null);
                    }

                    // One pair of surrounding double quotes is stripped before parsing; a value of
                    // just two quote marks is left as it is and fails the absolute URI test.
                    if (v.Length > 2 && v[0] == '"' && v[v.Length - 1] == '"')
                    {
                        v = v.Substring(1, v.Length - 2);
                    }

                    // Relative URIs fail because only UriKind.Absolute is accepted.
                    var isValid = Uri.TryCreate(v, UriKind.Absolute, out var value);

                    return (isValid, value);
                };

                return parser;
            }

            case "bool":
            {
                // bool.TryParse takes "true" or "false" in any letter case.
                CloudVariableParser parser = (string v) => (
                        bool.TryParse(v, out var value),
                        value
                    );

                return parser;
            }

            case "sbyte":
            {
                // Out-of-range text, such as 200 for sbyte, fails rather than wrapping around.
                CloudVariableParser parser = (string v) => (
                        sbyte.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out var value),
                        value
                    );

                return parser;
            }

            case "short":
            {
                CloudVariableParser parser = (string v) => (
                        short.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out var value),
                        value
                    );

                return parser;
            }

            case "int":
            {
                // NumberStyles.Any with invariant culture admits signs and group separators, so
                // "1,000" reads as 1000; the numeric parsers below use the same style.
                CloudVariableParser parser = (string v) => (
                        int.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out var value),
                        value
                    );

                return parser;
            }

            case "long":
            {
                CloudVariableParser parser = (string v) => (
                        long.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out var value),
                        value
                    );

                return parser;
            }

            case "byte":
            {
                CloudVariableParser parser = (string v) => (
                        byte.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out var value),
                        value
                    );

                return parser;
            }

            case "ushort":
            {
                CloudVariableParser parser = (string v) => (
                        ushort.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out var value),
                        value
                    );

                return parser;
            }

            case "uint":
            {
                CloudVariableParser parser = (string v) => (
                        uint.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out var value),
                        value
                    );

                return parser;
            }

            case "ulong":
            {
                CloudVariableParser parser = (string v) => (
                        ulong.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out var value),
                        value
                    );

                return parser;
            }

            case "float":
            {
                CloudVariableParser parser = (string v) => (
                        float.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out var value),
                        value
                    );

                return parser;
            }

            case "double":
            {
                CloudVariableParser parser = (string v) => (
                        double.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out var value),
                        value
                    );

                return parser;
            }

            case "decimal":
            {
                CloudVariableParser parser = (string v) => (
                        decimal.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out var value),
                        value
                    );

                return parser;
            }


            // Vector, quaternion, color and matrix types parse through their own TryParse with the
            // same style and invariant culture as the scalar numbers.
            case "float2":
            {
                CloudVariableParser parser = (string v) => (
                        float2.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out var value),
                        value
                    );

                return parser;
            }

            case "float3":
            {
                CloudVariableParser parser = (string v) => (
                        float3.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out var value),
                        value
                    );

                return parser;
            }

            case "float4":
            {
                CloudVariableParser parser = (string v) => (
                        float4.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out var value),
                        value
                    );

                return parser;
            }

            case "double2":
            {
                CloudVariableParser parser = (string v) => (
                        double2.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out var value),
                        value
                    );

                return parser;
            }

            case "double3":
            {
                CloudVariableParser parser = (string v) => (
                        double3.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out var value),
                        value
                    );

                return parser;
            }

            case "double4":
            {
                CloudVariableParser parser = (string v) => (
                        double4.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out var value),
                        value
                    );

                return parser;
            }

            case "int2":
            {
                CloudVariableParser parser = (string v) => (
                        int2.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out var value),
                        value
                    );

                return parser;
            }

            case "int3":
            {
                CloudVariableParser parser = (string v) => (
                        int3.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out var value),
                        value
                    );

                return parser;
            }

            case "int4":
            {
                CloudVariableParser parser = (string v) => (
                        int4.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out var value),
                        value
                    );

                return parser;
            }

            case "uint2":
            {
                CloudVariableParser parser = (string v) => (
                        uint2.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out var value),
                        value
                    );

                return parser;
            }

            case "uint3":
            {
                CloudVariableParser parser = (string v) => (
                        uint3.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out var value),
                        value
                    );

                return parser;
            }

            case "uint4":
            {
                CloudVariableParser parser = (string v) => (
                        uint4.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out var value),
                        value
                    );

                return parser;
            }

            case "long2":
            {
                CloudVariableParser parser = (string v) => (
                        long2.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out var value),
                        value
                    );

                return parser;
            }

            case "long3":
            {
                CloudVariableParser parser = (string v) => (
                        long3.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out var value),
                        value
                    );

                return parser;
            }

            case "long4":
            {
                CloudVariableParser parser = (string v) => (
                        long4.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out var value),
                        value
                    );

                return parser;
            }

            case "ulong2":
            {
                CloudVariableParser parser = (string v) => (
                        ulong2.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out var value),
                        value
                    );

                return parser;
            }

            case "ulong3":
            {
                CloudVariableParser parser = (string v) => (
                        ulong3.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out var value),
                        value
                    );

                return parser;
            }

            case "ulong4":
            {
                CloudVariableParser parser = (string v) => (
                        ulong4.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out var value),
                        value
                    );

                return parser;
            }

            case "floatq":
            {
                CloudVariableParser parser = (string v) => (
                        floatQ.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out var value),
                        value
                    );

                return parser;
            }

            case "doubleq":
            {
                CloudVariableParser parser = (string v) => (
                        doubleQ.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out var value),
                        value
                    );

                return parser;
            }

            // Bool vectors are parsed with no number style or culture.
            case "bool2":
            {
                CloudVariableParser parser = (string v) => (
                        bool2.TryParse(v, out var value),
                        value
                    );

                return parser;
            }

            case "bool3":
            {
                CloudVariableParser parser = (string v) => (
                        bool3.TryParse(v, out var value),
                        value
                    );

                return parser;
            }

            case "bool4":
            {
                CloudVariableParser parser = (string v) => (
                        bool4.TryParse(v, out var value),
                        value
                    );

                return parser;
            }

            case "color":
            {
                CloudVariableParser parser = (string v) => (
                        color.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out var value),
                        value
                    );

                return parser;
            }

            // Both spellings return the same colorX parser.
            case "colorx":
            case "colorX":
            {
                    CloudVariableParser parser = (string v) => (
                        colorX.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out var value),
                        value
                    );

                    return parser;
            }

            case "float2x2":
            {
                CloudVariableParser parser = (string v) => (
                        float2x2.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out var value),
                        value
                    );

                return parser;
            }

            case "float3x3":
            {
                CloudVariableParser parser = (string v) => (
                        float3x3.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out var value),
                        value
                    );

                return parser;
            }

            case "float4x4":
            {
                CloudVariableParser parser = (string v) => (
                        float4x4.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out var value),
                        value
                    );

                return parser;
            }

            case "double2x2":
            {
                CloudVariableParser parser = (string v) => (
                        double2x2.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out var value),
                        value
                    );

                return parser;
            }

            case "double3x3":
            {
                CloudVariableParser parser = (string v) => (
                        double3x3.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out var value),
                        value
                    );

                return parser;
            }

            case "double4x4":
            {
                CloudVariableParser parser = (string v) => (
                        double4x4.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out var value),
                        value
                    );

                return parser;
            }

            case "datetime":
            {
                // RoundtripKind keeps the Kind given by the text, so a trailing Z gives a UTC time
                // and text with no zone gives Unspecified.
                CloudVariableParser parser = (string v) => (
                        DateTime.TryParse(v, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var value),
                        value
                    );

                return parser;
            }

            case "timespan":
            {
                // Parsed with the current culture's format rules, since no provider is passed.
                CloudVariableParser parser = (string v) => (
                        TimeSpan.TryParse(v, out var value),
                        value
                    );

                return parser;
            }

            default:
            {
                return GetComplexValueParser(type);
            }
        }
    }

    /// <summary>
    /// Handles "string:N" names, where N from 1 to MAX_STRING_LENGTH caps the length. Example:
    /// "string:64" accepts up to 64 characters, while "string:0", "string:9000" or "string:abc"
    /// give null.
    /// </summary>
    private static CloudVariableParser GetComplexValueParser(string type)
    {
        if (string.IsNullOrEmpty(type))
        {
            return null;
        }

        const string STRING_PREFIX = "string:";
        if (type.StartsWith(STRING_PREFIX))
        {
            if (!int.TryParse(type.Substring(STRING_PREFIX.Length), out int maxLength))
            {
                return null;
            }

            if (maxLength <= 0)
            {
                return null;
            }
            else if (maxLength > MAX_STRING_LENGTH)
            {
                return null;
            }

            // maxLength is captured, so each returned parser keeps its own cap; a null value is
            // valid.
            CloudVariableParser parser = (string v) => (
                v == null || v.Length <= maxLength,
                v
            );

            return parser;
        }

        return null;
    }
}
