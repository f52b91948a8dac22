/*
 * Client callbacks reporting that a user received a public, mute or spectator ban.
 */
using System.Threading.Tasks;

namespace BellaRia.Base;

public interface IModerationClient
{
    public Task UserPublicBanned(string userId);

    public Task UserMuteBanned(string userId);

    public Task UserSpectatorBanned(string userId);
}
