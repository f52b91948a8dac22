/*
 * Four credit kinds, Basic at 0 through Sponsor at 3, tagged with Elements data-model attributes.
 */
using Elements.Core;
using Elements.Data;

namespace BellaRia.Base;

[DataModelType]
[OldAssembly("BellaRia.Base")]
public enum CreditType
{
    Basic,
    Prominent,
    Spoken,
    Sponsor
}
