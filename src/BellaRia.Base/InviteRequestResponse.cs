/*
 * Choices for answering an invite request: send an invite or add as contact.
 */
namespace BellaRia.Base;

public enum InviteRequestResponse
{
    SendInvite,
    AddAsContact
}
