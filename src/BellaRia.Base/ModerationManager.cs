/*
 * Asks the cloud whether a user is publicly banned and forwards realtime ban and mute notices to
 * subscribed handlers.
 */
using System;
using System.Threading.Tasks;

namespace BellaRia.Base
{
    /// <summary>
    /// Module that handles user moderation checks and notifications.
    /// </summary>
    public class ModerationManager : BellaRiaModule, IModerationClient
    {
        public event Action<string> OnUserPublicBanned;
        public event Action<string> OnUserMuted;
        public event Action<string> OnUserSpectatorBanned;

        public ModerationManager(BellaRiaInterface cloud) : base(cloud)
        {
        }

        public async Task<CloudResult<bool>> IsPublicBanned(string id)
        {
            CloudResult result = await this.Api.GET($"publicbans/{id}").ConfigureAwait(false);
            // The response body is parsed as a boolean: a body of "true" gives true, while an
            // empty, failed or unparseable body gives false, and the original state is kept in the
            // result.
            bool.TryParse(result.Content, out var isBanned);
            return new CloudResult<bool>(isBanned, result.State, result.Headers, result.RequestAttempts, result.Content);
        }

        // RealtimeHub messages to update clients data
        // Update bans with hub messages
        public Task UserPublicBanned(string userId)
        {
            // Handlers run synchronously here, so one that throws propagates out before any task
            // is returned.
            OnUserPublicBanned?.Invoke(userId);
            return Task.CompletedTask;
        }

        public Task UserMuteBanned(string userId)
        {
            OnUserMuted?.Invoke(userId);
            return Task.CompletedTask;
        }

        public Task UserSpectatorBanned(string userId)
        {
            OnUserSpectatorBanned?.Invoke(userId);
            return Task.CompletedTask;
        }
    }
}
