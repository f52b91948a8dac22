/*
 * Config reference kinds where Undefined aliases Invalid, so both are 0.
 */
namespace BellaRia.Base;

public enum ConfigReferenceType
{
	Invalid,
	ConfigId,
	ChannelId,
	Undefined = Invalid,
}
