/*
 * Network node preferences, with Any at 0 as the default.
 */
namespace BellaRia.Base;

public enum NetworkNodePreference
{
	Any,
	UniversePreferred,
	UniverseOnly
}
