/*
 * Four quota types, from Base at 0 through Unlimited at 3.
 */
namespace BellaRia.Base;

public enum QuotaType
{
	Base,
	Normal,
	Share,
	Unlimited
}
