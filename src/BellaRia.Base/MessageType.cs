/*
 * Five message kinds, from Text at 0 through InviteRequest at 4.
 */
namespace BellaRia.Base;

public enum MessageType
{
	Text,
	Object,
	Sound,
	SessionInvite,
	InviteRequest
}
