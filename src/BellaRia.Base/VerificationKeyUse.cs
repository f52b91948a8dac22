/*
 * Verification key uses, with NONE at 0 as the default.
 */
namespace BellaRia.Base;

public enum VerificationKeyUse
{
	NONE,
	CheckContact,
	AccessRecord,
	AccessBans
}
