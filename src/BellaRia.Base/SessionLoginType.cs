/*
 * Session login types where UNKNOWN is 0 and SAML2 aliases Saml2, so both are 2.
 */
namespace BellaRia.Base;

public enum SessionLoginType
{
	UNKNOWN,
	Password,
	Saml2,
	Migration,
	SAML2 = Saml2,
}
