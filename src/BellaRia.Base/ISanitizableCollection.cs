/*
 * Contract for a type to hand out the entities it wants sanitized as a non-generic sequence.
 */
using System.Collections;

namespace BellaRia.Base;

public interface ISanitizableCollection
{
    IEnumerable EntitiesToSanitize();
}
