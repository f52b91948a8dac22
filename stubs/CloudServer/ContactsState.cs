/*
 * Stand-in of the cloud service: the contacts it keeps, per owner and contact user. Each user keeps
 * their own side: its ContactStatus is what the owner set, its IsAccepted whether the other side
 * is Accepted. Adding someone (Accepted) gives them a Requested side, which is a contact request
 * to them; a side that is Blocked is updated but its owner is not told.
 */
using BellaRia.Base;

namespace CloudServer;

public sealed partial class State
{
	/// <summary>ownerId → contactUserId → the owner's side of the contact.</summary>
	public readonly Dictionary<string, Dictionary<string, Contact>> Contacts = [];

	/// <summary>Copies of the owner's sides.</summary>
	public List<Contact> ContactsOf(string ownerId) =>
		Contacts.TryGetValue(ownerId, out var contacts) ? contacts.Values.Select(Copy).ToList() : [];

	public Contact? Side(string ownerId, string contactUserId) =>
		Contacts.TryGetValue(ownerId, out var contacts) ? contacts.GetValueOrDefault(contactUserId) : null;

	/// <summary>Whether the owner has accepted the user, i.e. shares status and sessions with them.</summary>
	public bool Accepts(string ownerId, string userId) => Side(ownerId, userId)?.ContactStatus == ContactStatus.Accepted;

	/// <summary>
	/// Sets the owner's side to the status the owner chose and updates the other side to match. Returns
	/// copies of the sides to tell their owners about; the other side is null when it is not to be told.
	/// </summary>
	public (Contact Owner, Contact? Other) SetContact(Account owner, Account other, ContactStatus status)
	{
		var theirs = Side(other.Id, owner.Id);
		var mine = Side(owner.Id, other.Id) ?? Put(new Contact { OwnerId = owner.Id, ContactUserId = other.Id });
		mine.ContactUsername = other.Username;
		mine.ContactStatus = status;
		mine.IsAccepted = theirs?.ContactStatus == ContactStatus.Accepted;
		if (theirs == null)
		{
			if (status != ContactStatus.Accepted)
				return (Copy(mine), null);
			theirs = Put(new Contact { OwnerId = other.Id, ContactUserId = owner.Id, ContactStatus = ContactStatus.Requested });
		}
		theirs.ContactUsername = owner.Username;
		theirs.IsAccepted = status == ContactStatus.Accepted;
		return (Copy(mine), theirs.ContactStatus == ContactStatus.Blocked ? null : Copy(theirs));
	}

	Contact Put(Contact contact)
	{
		if (!Contacts.TryGetValue(contact.OwnerId, out var contacts))
			Contacts[contact.OwnerId] = contacts = [];
		return contacts[contact.ContactUserId] = contact;
	}
}
