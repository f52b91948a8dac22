/*
 * Three preference levels for entity interfaces, with UserPreferred at 0 as the default.
 */
namespace BellaRia.Base;

public enum EntityInterfacePreference
{
	UserPreferred,
	UniversePreferred,
	UniverseOnly
}
