/*
 * Stand-in of the cloud service: the contact list over REST (jobs.md C1, row 31, contactPath
 * "contacts"): GET users/{userId}/contacts gives the caller's own sides (see ContactsState.cs).
 * Contacts are changed through the hub's UpdateContact (HubEndpoints.cs).
 */
using static CloudServer.Auth;

namespace CloudServer;

public static class ContactsEndpoints
{
	public static void MapContactsEndpoints(this WebApplication app)
	{
		app.MapGet("/users/{userId}/contacts", (HttpContext c, string userId) =>
			c.Locked(s => c.NotMe(userId) ?? Ok(s.ContactsOf(userId)))).NeedsUser();
	}
}
