/*
 * Rewrites URIs and identifier strings from one platform profile's schemes and names to another's.
 * The scheme methods swap only the URI scheme, in Uri and string form, and MigrateLegacyURL tries
 * each legacy profile in turn against a target. MigrateString and MigrateSubStrings read a
 * per-profile-pair table of names, group IDs, usernames, user IDs and schemes, which is built on
 * first use and cached in a concurrent dictionary. IsAllowedSource separately checks a config's
 * endpoint hosts against a fixed host set.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace BellaRia.Base
{
    /// <summary>
    /// Helps migrate URLs from one client to another, since they can all run on the same backend
    /// But use different URLs.
    /// </summary>
    public static class MigrationHelper
    {
        /// <summary>
        /// Public and mutable, so any change affects every later IsAllowedSource call. Hosts are
        /// compared against Uri.Host with the set's default string comparer.
        /// </summary>
        public static HashSet<string> AllowedHosts = new HashSet<string>()
        {
            "legacy-api.example",
            "legacy-storage.example",
            "api.example"
        };

        /// <summary>
        /// True only when both endpoints parse as absolute URIs, no proxy is configured, and both
        /// hosts are in AllowedHosts. Ports, schemes and paths are not checked.
        /// </summary>
        public static bool IsAllowedSource(BellaRiaConfig config)
        {
            if (!Uri.TryCreate(config.ApiEndpoint, UriKind.Absolute, out var apiUri))
            {
                return false;
            }

            if (!Uri.TryCreate(config.SignalREndpoint, UriKind.Absolute, out var signalRUri))
            {
                return false;
            }

            if (config.ProxyConfig != null)
            {
                return false;
            }

            if (!AllowedHosts.Contains(apiUri.Host))
            {
                return false;
            }

            if (!AllowedHosts.Contains(signalRUri.Host))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Cache key for an ordered (from, to) pair. The == on interface-typed fields is reference
        /// equality, so two distinct profile objects with equal values form separate keys.
        /// </summary>
        private readonly struct MigrationGroup : IEquatable<MigrationGroup>
        {
            public readonly IPlatformProfile from;
            public readonly IPlatformProfile to;

            public MigrationGroup(IPlatformProfile from, IPlatformProfile to)
            {
                this.from = from;
                this.to = to;
            }

            public bool Equals(MigrationGroup other)
            {
                return from == other.from && to == other.to;
            }

            public override bool Equals(object? obj)
            {
                if (obj is MigrationGroup other)
                {
                    return Equals(other);
                }

                return false;
            }

            public override int GetHashCode()
            {
                int hashCode = -1951484959;
                hashCode = hashCode * -1521134295 + EqualityComparer<IPlatformProfile>.Default.GetHashCode(from);
                hashCode = hashCode * -1521134295 + EqualityComparer<IPlatformProfile>.Default.GetHashCode(to);
                return hashCode;
            }

            public static bool operator ==(MigrationGroup left, MigrationGroup right)
            {
                return left.Equals(right);
            }

            public static bool operator !=(MigrationGroup left, MigrationGroup right)
            {
                return !(left == right);
            }
        }

        /// <summary>
        /// Shared across threads. Each table is fully built before TryAdd publishes it and is only
        /// read afterwards. If two threads build the same pair at once, the first add is cached and
        /// the other thread still returns its own equivalent table.
        /// </summary>
        private static ConcurrentDictionary<MigrationGroup, SortedDictionary<string, string>> migrationStrings = new ConcurrentDictionary<MigrationGroup, SortedDictionary<string, string>>();
        private static SortedDictionary<string, string> GetMigrationStrings(IPlatformProfile from, IPlatformProfile to)
        {
            MigrationGroup group = new MigrationGroup(from, to);
            if (migrationStrings.TryGetValue(group, out var strings))
            {
                return strings;
            }

            // Orders keys longest first, then by string.CompareTo. For example, "ABCD" is
            // enumerated before "AB", which gives the order MigrateSubStrings relies on. Keys that
            // compare equal collide.
            strings = new SortedDictionary<string, string>(Comparer<string>.Create((a, b) =>
            {
                int lengthCompare = -a.Length.CompareTo(b.Length);
                if (lengthCompare != 0)
                {
                    return lengthCompare;
                }

                return a.CompareTo(b);
            }));

            // Replace longest first to avoid cases like CloudX replacing Cloud^ prefixes
            strings.Add(from.Name, to.Name);
            // only check short prefix, if it's not just CloudX
            if (from.ShortNamePrefix != from.Name)
            {
                strings.Add(from.ShortNamePrefix, to.ShortNamePrefix);
            }
            // Add throws on a key already present or on a null key. Every value added here must
            // therefore be non-null and distinct within the from profile; only ShortNamePrefix and
            // AppUsername are skipped, and only when they equal Name.
            strings.Add(from.Abbreviation, to.Abbreviation);
            strings.Add(from.GroupId, to.GroupId);
            strings.Add(from.TeamGroupId, to.TeamGroupId);
            strings.Add(from.ComputeGroupId, to.ComputeGroupId);
            if (from.AppUsername != from.Name)
            {
                strings.Add(from.AppUsername, to.AppUsername);
            }
            strings.Add(from.DevBotUsername, to.DevBotUsername);
            strings.Add(from.AppUserId, to.AppUserId);
            strings.Add(from.DevBotUserId, to.DevBotUserId);
            strings.Add(from.AppScheme, to.AppScheme);
            strings.Add(from.DBScheme, to.DBScheme);
            strings.Add(from.SessionScheme, to.SessionScheme);
            strings.Add(from.RecordScheme, to.RecordScheme);
            strings.Add(from.UserSessionScheme, to.UserSessionScheme);

            migrationStrings.TryAdd(group, strings);

            return strings;
        }

        /// <summary>
        /// Tries the legacy profiles in order and returns the first rewrite. The result is compared
        /// with Uri's equality operator, so a rewrite that gives an equal URI, such as when from
        /// and to share a scheme, moves on to the next profile. Unmatched URLs come back unchanged.
        /// </summary>
        public static Uri? MigrateLegacyURL(this Uri? url, IPlatformProfile to)
        {
            if (url == null)
            {
                return null;
            }

            foreach (var from in PlatformProfile.LegacyProfiles)
            {
                var result = url.MigrateURL(from, to);
                if (result != url)
                {
                    return result;
                }
            }

            return url;
        }

        /// <summary>
        /// Checks the DB, record, session and user-session schemes in that order and rewrites the
        /// first match. String.Replace acts on every occurrence of "scheme:" in OriginalString, not
        /// only the prefix.
        /// </summary>
        public static Uri? MigrateURL(this Uri? url, IPlatformProfile from, IPlatformProfile to)
        {
            if (url == null)
            {
                return null;
            }

            if (url.Scheme == from.DBScheme)
            {
                return new Uri(url.OriginalString.Replace($"{from.DBScheme}:", $"{to.DBScheme}:"));
            }
            else if (url.Scheme == from.RecordScheme)
            {
                return new Uri(url.OriginalString.Replace($"{from.RecordScheme}:", $"{to.RecordScheme}:"));
            }
            else if (url.Scheme == from.SessionScheme)
            {
                return new Uri(url.OriginalString.Replace($"{from.SessionScheme}:", $"{to.SessionScheme}:"));
            }
            else if (url.Scheme == from.UserSessionScheme)
            {
                return new Uri(url.OriginalString.Replace($"{from.UserSessionScheme}:", $"{to.UserSessionScheme}:"));
            }

            return url;
        }

        public static string? MigrateURL(this string? str, IPlatformProfile from, IPlatformProfile to)
        {
            if (str == null)
            {
                return null;
            }

            if (Uri.TryCreate(str, UriKind.Absolute, out var url))
            {
                if (url.Scheme == from.DBScheme)
                {
                    return to.DBScheme + str.Substring(from.DBScheme.Length);
                }
                else if (url.Scheme == from.SessionScheme)
                {
                    return to.SessionScheme + str.Substring(from.SessionScheme.Length);
                }
                else if (url.Scheme == from.RecordScheme)
                {
                    return to.RecordScheme + str.Substring(from.RecordScheme.Length);
                }
                else if (url.Scheme == from.UserSessionScheme)
                {
                    return to.UserSessionScheme + str.Substring(from.UserSessionScheme.Length);
                }
            }

            return str;
        }

        /// <summary>
        /// Whole-string lookup: a value is mapped only when it equals a key under the table's
        /// comparer, otherwise it is returned as is.
        /// </summary>
        public static string? MigrateString(this string? str, IPlatformProfile from, IPlatformProfile to)
        {
            if (str == null)
            {
                return null;
            }

            if (GetMigrationStrings(from, to).TryGetValue(str, out var result))
            {
                return result;
            }

            return str;
        }

        public static string? MigrateSubStrings(this string? str, IPlatformProfile from, IPlatformProfile to)
        {
            if (str == null)
            {
                return null;
            }

            // Replacements run in the table's longest-first order, so shorter keys see text
            // already rewritten by longer ones, and a replacement value containing a later key is
            // rewritten again.
            foreach (var kp in GetMigrationStrings(from, to))
            {
                str = str.Replace(kp.Key, kp.Value);
            }

            return str;
        }
    }
}
