/*
 * Three network node types: LNL_NAT is 0, LNL_Relay is 1 and Universe is 2.
 */
namespace BellaRia.Base;

public enum NetworkNodeType
{
	LNL_NAT,
	LNL_Relay,
	Universe,
}
