/*
 * Stand-in of the cloud service: the contacts it keeps, per owner and contact user.
 */
using BellaRia.Base;

namespace CloudServer;

public sealed partial class State
{
	/// <summary>ownerId → contactUserId → the owner's side of the contact.</summary>
	public readonly Dictionary<string, Dictionary<string, Contact>> Contacts = [];

	public List<Contact> ContactsOf(string ownerId) =>
		Contacts.TryGetValue(ownerId, out var contacts) ? contacts.Values.ToList() : [];
}
