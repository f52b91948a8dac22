/*
 * Seven ban kinds numbered 0 to 6, with the three Public members first.
 */
namespace BellaRia.Base;

public enum BanType
{
	PublicSoft,
	PublicStandard,
	PublicHard,
	Mute,
	Spectator,
	Account,
	Listing
}
