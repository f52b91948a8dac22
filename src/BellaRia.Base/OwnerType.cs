/*
 * Owner kinds where Machine is the zero default and INVALID is 3.
 */
using Elements.Data;

namespace BellaRia.Base;

[DataModelType]
[OldAssembly("BellaRia.Base")]
public enum OwnerType
{
    Machine,
    User,
    Group,
    INVALID
}
