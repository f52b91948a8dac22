/*
 * Posts a visit record to the visits endpoint through the module's authenticated API client.
 */
using System.Threading.Tasks;

namespace BellaRia.Base;

public class VisitsManager : BellaRiaModule
{
    public VisitsManager(BellaRiaInterface cloud) : base(cloud)
    {
    }

    public Task<CloudResult> LogVisit(Visit visit)
    {
        return Api.POST("visits", visit, authenticate: true);
    }
}
