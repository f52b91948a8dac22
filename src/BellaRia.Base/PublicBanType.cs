/*
 * Public ban levels ordered Standard 0, Soft 1, Hard 2.
 */
namespace BellaRia.Base;

public enum PublicBanType
{
	Standard,
	Soft,
	Hard
}
