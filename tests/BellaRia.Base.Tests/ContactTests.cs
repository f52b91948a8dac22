/*
 * Maps combinations of migration flags, acceptance and contact status to a contact's request,
 * interaction and hidden flags, one row per case.
 */
using Xunit;

namespace BellaRia.Base.Tests;

public class ContactTests
{
	[Theory]
	//          migrated counterpart accepted status                   request interact hidden
	[InlineData(false, false, true,  ContactStatus.Accepted,  false, true,  false)]
	[InlineData(false, false, true,  ContactStatus.Requested, true,  true,  false)]
	[InlineData(true,  true,  true,  ContactStatus.Requested, true,  true,  false)]
	[InlineData(true,  false, true,  ContactStatus.Requested, false, false, true)]
	[InlineData(true,  false, true,  ContactStatus.Accepted,  false, false, false)]
	[InlineData(true,  false, false, ContactStatus.Accepted,  false, false, true)]
	[InlineData(false, false, true,  ContactStatus.Ignored,   false, true,  true)]
	[InlineData(false, false, false, ContactStatus.Blocked,   false, false, true)]
	[InlineData(false, false, false, ContactStatus.SearchBlocked, false, false, true)]
	[InlineData(false, false, false, ContactStatus.None,      false, false, false)]
	public void StatusFlags(bool migrated, bool counterpart, bool accepted, ContactStatus status,
		bool isRequest, bool canInteract, bool hidden)
	{
		// When this side is migrated, a request or acceptance only counts if the counterpart is
		// migrated too. Otherwise the contact cannot be interacted with and a pending request is
		// hidden. An unaccepted Accepted contact is hidden, Ignored stays interactable but hidden,
		// and the Blocked and SearchBlocked rows are hidden.
		var c = new Contact { IsMigrated = migrated, IsCounterpartMigrated = counterpart, IsAccepted = accepted, ContactStatus = status };
		Assert.Equal((isRequest, canInteract, hidden), (c.IsContactRequest, c.CanBeInteractedWith, c.ShouldBeHidden));
	}
}
