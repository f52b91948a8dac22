/*
 * Six online states from Offline at 0 up to Sociable at 5, tagged with Elements data-model
 * attributes.
 */
using Elements.Core;
using Elements.Data;

namespace BellaRia.Base;

[DataModelType]
[OldAssembly("BellaRia.Base")]
public enum OnlineStatus
{
	Offline,
	Invisible,
	Away,
	Busy,
	Online,
	Sociable
}
