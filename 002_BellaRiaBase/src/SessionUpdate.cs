/*
 * The body of PUT sessions (SessionsManager.UpdateSessions). No member of it is read or written in
 * this library.
 */
namespace BellaRia.Base;

public class SessionUpdate
{
}
