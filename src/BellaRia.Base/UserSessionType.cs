/*
 * Eight user session types, from Unknown at 0 through Offline at 7.
 */
namespace BellaRia.Base;

public enum UserSessionType
{
	Unknown,
	GraphicalClient,
	ChatClient,
	Headless,
	Bot,
	Out,
	WebSocket,
	Offline,
}
