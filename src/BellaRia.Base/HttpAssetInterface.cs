/*
 * The asset interface of a cloud whose stored assets are served over HTTP from base URLs set in its
 * config: an asset is at {assetsEndpoint}{signature} (video playback may use {videoEndpoint}), a
 * thumbnail at {thumbnailsEndpoint}{id}. Uploads go through the service's chunked upload
 * (CloudflareAssetUploadTask), which tells the client where to send the chunks. The storage kinds
 * (CloudflareAssetInterface, AzureAssetInterface) differ only in these settings.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Text.Json.Serialization;

namespace BellaRia.Base;

public abstract class HttpAssetInterface : AssetInterface
{
    [JsonProperty(PropertyName = "assetsEndpoint")]
    [JsonPropertyName("assetsEndpoint")]
    public string AssetsEndpoint { get; set; }

    /// <summary>
    /// Where videos are streamed from; the assets endpoint when not set.
    /// </summary>
    [JsonProperty(PropertyName = "videoEndpoint")]
    [JsonPropertyName("videoEndpoint")]
    public string? VideoEndpoint { get; set; }

    [JsonProperty(PropertyName = "thumbnailsEndpoint")]
    [JsonPropertyName("thumbnailsEndpoint")]
    public string ThumbnailsEndpoint { get; set; }

    public override Uri DBToHttp(Uri productDBUri, DB_Endpoint endpoint)
    {
        var baseUrl = endpoint == DB_Endpoint.Video && !string.IsNullOrEmpty(VideoEndpoint) ? VideoEndpoint : AssetsEndpoint;
        return Combine(baseUrl, DBSignature(productDBUri));
    }

    public override Uri ThumbnailToHttp(ThumbnailInfo thumbnail)
    {
        return Combine(ThumbnailsEndpoint, thumbnail.Id);
    }

    /// <summary>
    /// The MIME type the asset is served with, in ContentType.
    /// </summary>
    public override Task<CloudResult> GetAssetMime(string hash)
    {
        return Api.HEAD(DBToHttp(GenerateURL(hash), DB_Endpoint.Default).AbsoluteUri);
    }

    protected override AssetUploadTask CreateEmptyAssetUploadTask()
    {
        return new CloudflareAssetUploadTask();
    }

    public override Task<CloudResult<ThumbnailInfo>> UploadThumbnail(string path, string session)
    {
        return Api.POST_File<ThumbnailInfo>($"thumbnails?sessionId={Uri.EscapeDataString(session)}", path, "image/webp");
    }

    /// <summary>
    /// The signatures of the asset's stored variants ({hash}&amp;{variant}), which GenerateURL takes.
    /// </summary>
    public override Task<CloudResult<List<string>>> GetAvailableVariants(string hash)
    {
        return Api.GET<List<string>>($"assets/{hash.ToLower()}/variants");
    }

    private static Uri Combine(string baseUrl, string name)
    {
        return new Uri(baseUrl.TrimEnd('/') + "/" + Uri.EscapeDataString(name));
    }
}
