/*
 * Three transfer types, with User2User at 0 as the default.
 */
namespace BellaRia.Base;

public enum TransferType
{
	User2User,
	Generation,
	Tip
}
