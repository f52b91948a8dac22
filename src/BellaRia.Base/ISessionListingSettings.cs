/*
 * Settings deciding whether a session is accepted, optionally tied to a universe.
 */
namespace BellaRia.Base;

public interface ISessionListingSettings
{
    public bool HasUniverse { get; }
    public string UniverseId { get; }
    public bool AcceptSession(SessionInfo sessionInfo);
}
