/*
 * Assets kept in Cloudflare-backed storage (config tag "cloudflare"): the settings of
 * HttpAssetInterface name its CDN URLs.
 */
namespace BellaRia.Base;

public class CloudflareAssetInterface : HttpAssetInterface
{
}
