namespace BellaRia.Base
{
    /// <summary>
    /// A default listing settings that will accept all sessions it is provided.
    /// </summary>
    public class DefaultSessionListingSettings : ISessionListingSettings
    {
        public bool HasUniverse => false;
        public string UniverseId => null;

        public bool AcceptSession(SessionInfo sessionInfo)
        {
            return true;
        }
    }
}
