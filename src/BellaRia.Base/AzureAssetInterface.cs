/*
 * Assets kept in Azure blob storage (config tag "azure"): the settings of HttpAssetInterface name
 * its blob container and CDN URLs. Uploads go through the service's chunked upload as well, which
 * hands out the endpoint the chunks go to.
 */
namespace BellaRia.Base;

public class AzureAssetInterface : HttpAssetInterface
{
}
