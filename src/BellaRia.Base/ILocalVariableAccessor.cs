/*
 * Reads and writes locally kept cloud variables, with a default value supplied for reads.
 */
using System.Threading.Tasks;

namespace BellaRia.Base;

public interface ILocalVariableAccessor
{
    public Task<CloudVariable> ReadLocalVariable(string path, string defaultValue);
    
    public Task WriteLocalVariable(CloudVariable variable);
}
