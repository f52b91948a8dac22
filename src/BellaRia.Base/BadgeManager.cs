/*
 * Reads and writes badge definitions through the cloud API, with a concurrent in-memory cache
 * keyed by owner and badge id. Successful GET and PUT calls refresh the cache, and later GetBadge
 * calls answer from it without a request. Failed calls never touch the cache.
 */
using Elements.Core;
using System.Collections.Concurrent;
using System.Net;
using System.Threading.Tasks;

namespace BellaRia.Base
{
    public class BadgeManager : BellaRiaModule
    {
        /// <summary>
        /// Keyed by the (owner, badge) pair, so the same badge id under two owners gives two
        /// entries.
        /// </summary>
        ConcurrentDictionary<EntityId, BadgeDefinition> _cachedBadges = new ConcurrentDictionary<EntityId, BadgeDefinition>();

        public BadgeManager(BellaRiaInterface cloud) : base(cloud)
        {

        }

        public async Task<CloudResult<BadgeDefinition>> GetBadge(string ownerId, string badgeId, bool allowCache = true)
        {
            EntityId key = new EntityId(ownerId, badgeId);
            // With allowCache false the cache is not read, but a successful fetch below still
            // overwrites the cached entry.
            if (allowCache && _cachedBadges.TryGetValue(key, out BadgeDefinition badge))
            {
                // A cache hit is wrapped as an OK result, so callers cannot tell it from a fresh
                // fetch.
                return new CloudResult<BadgeDefinition>(badge, HttpStatusCode.OK);
            }

            CloudResult<BadgeDefinition> result = await Api.GET<BadgeDefinition>($"owners/{ownerId}/badges/{badgeId}");
            if (result.IsOK)
            {
                // Insert-or-replace: the update delegate ignores the old value and always stores
                // the newly fetched entity.
                _cachedBadges.AddOrUpdate(key, result.Entity, delegate (EntityId _, BadgeDefinition _)
                {
                    return result.Entity;
                });
            }
            return result;
        }

        public async Task<CloudResult> UpdateBadge(BadgeDefinition badge)
        {
            EntityId key = new EntityId(badge.OwnerId, badge.Id);
            var result = await Api.PUT<BadgeDefinition>($"owners/{badge.OwnerId}/badges/{badge.Id}", badge);
            if (result.IsOK)
            {
                // The cache stores the badge object the caller sent, not anything returned by the
                // server, and only after the PUT reports success.
                _cachedBadges.AddOrUpdate(key, badge, delegate (EntityId _, BadgeDefinition _)
                {
                    return badge;
                });
            }
            return result;
        }
    }
}
