/*
 * Abstract base for the asset side of the cloud client. It builds and parses database URIs in the
 * platform's DB scheme, downloads asset data over HTTP, and wraps REST calls for asset info, typed
 * metadata, variants and the asset-computation queue. Initialize must run once with the owning
 * BellaRiaInterface before anything else is used, since Api, CurrentUser, CurrentUserID and
 * DBScheme all read through Cloud. The concrete subclasses named by the JSON type discriminators
 * supply the storage-specific parts: mapping DB URIs and thumbnails to HTTP, MIME lookup,
 * thumbnail upload, variant listing, and the empty upload task that the Create*AssetUploadTask
 * methods initialize.
 */
using Elements.Assets;
using Elements.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json.Serialization;
using System.Diagnostics.CodeAnalysis;

namespace BellaRia.Base;

/// <summary>
/// Contains methods for interacting with assets
/// </summary>
[JsonDerivedType(typeof(CloudflareAssetInterface), "cloudflare")]
[JsonDerivedType(typeof(AzureAssetInterface), "azure")]
public abstract class AssetInterface
{
    /// <summary>
    /// Null until Initialize sets it, and excluded from JSON so it is never written or read with
    /// the subclass's settings.
    /// </summary>
    [JsonIgnore]
    public BellaRiaInterface Cloud { get; private set; }

    /// <summary>
    /// These pass-throughs dereference Cloud, so reading them before Initialize throws a
    /// NullReferenceException.
    /// </summary>
    [JsonIgnore]
    public ApiClient Api => Cloud.Api;
    [JsonIgnore]
    public User CurrentUser => Cloud.Session.CurrentUser;
    [JsonIgnore]
    public string CurrentUserID => Cloud.Session.CurrentUserID;

    /// <summary>
    /// A second call throws even with the same instance, so one backend object stays bound to the
    /// first BellaRiaInterface it was given.
    /// </summary>
    public void Initialize(BellaRiaInterface cloud)
    {
        if (Cloud != null)
        {
            throw new InvalidOperationException("AssetBackend has already been initialized");
        }
        this.Cloud = cloud;
    }

    /// <summary>
    /// Every scheme check in this class compares against this platform value, so those checks also
    /// depend on Initialize having run.
    /// </summary>
    [JsonIgnore]
    public string DBScheme => Cloud.Platform.DBScheme;

    /// <summary>
    /// GatherAsset calls this with DB_Endpoint.Default to turn a generated DB URI into the HTTP URL
    /// it downloads from.
    /// </summary>
    public abstract Uri DBToHttp(Uri productDBUri, DB_Endpoint endpoint);
    public abstract Uri ThumbnailToHttp(ThumbnailInfo thumbnail);

    /// <summary>
    /// Turns the signature into an extension-less DB URI, maps it to HTTP through the subclass, and
    /// returns the response body as a stream that the caller must dispose. A non-success status or
    /// an HttpRequestException gives null; other exceptions, such as cancellation from the
    /// 30-minute token, propagate.
    /// </summary>
    public async Task<Stream> GatherAsset(string signature)
    {
        try
        {
            HttpRequestMessage request = Api.CreateRequest(DBToHttp(GenerateURL(signature), DB_Endpoint.Default));

            // Set download timeout and get the response
            using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(30));
            // ResponseHeadersRead completes once the headers arrive, so the body is not buffered
            // here and is read through the returned stream.
            var response = await Api.Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                // The response is disposed only on this path, because no stream is handed out to
                // the caller.
                response.Dispose();
                return null;
            }

            // return the stream
            return await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
        }
        catch (HttpRequestException)
        {
            // Network failures give the same null result as a bad status, so callers cannot tell
            // them apart.
            return null;
        }
    }

    public Uri FilterDatabaseURL(Uri assetURL)
    {
        // Temporary fix for URLs with proper extensions
        if (assetURL.Scheme == DBScheme && assetURL.Segments.Length >= 2 && assetURL.Segments[1].Contains("."))
        {
            assetURL = new Uri($"{DBScheme}:///{Path.GetFileNameWithoutExtension(assetURL.Segments[1])}{assetURL.Query}");
        }

        return assetURL;
    }

    public Uri GenerateURL(string signature)
    {
        return GenerateURLWithExtension(signature, null);
    }  

    public Uri GenerateURLWithExtension(string signature, string? extension)
    {
        if (!string.IsNullOrEmpty(extension) && extension[0] != '.')
        {
            extension = "." + extension;
        }

        return new Uri($"{DBScheme}:///{signature}{extension}");
    }

    public abstract Task<CloudResult> GetAssetMime(string hash);

    /// <summary>
    /// Keeps the same scheme check, null result and legacy remapping as the overload below, and
    /// discards the extension.
    /// </summary>
    public string DBSignature(Uri dbUri, bool ignoreScheme = false)
    {
        return DBSignature(dbUri, out _, ignoreScheme);
    }

    /// <summary>
    /// Throws ArgumentException for a foreign scheme unless ignoreScheme is set. Returns null, with
    /// a null extension, when the URI has no file segment.
    /// </summary>
    public string? DBSignature(Uri dbUri, out string? extension, bool ignoreScheme = false)
    {
        if (!ignoreScheme && dbUri.Scheme != DBScheme)
        {
            throw new ArgumentException($"{dbUri} is not a Database URI");
        }

        if (dbUri.Segments.Length < 2)
        {
            extension = null;
            return null;
        }

        var filename = dbUri.Segments[1];
        // Path.GetExtension keeps the leading dot and gives an empty string, not null, when the
        // file name has none.
        extension = Path.GetExtension(filename);
        var signature = Path.GetFileNameWithoutExtension(filename);

        // Fix any legacy asset paths
        // the db scheme can be migrated above without this, but if it's not in the same format...
        if (signature.Length < 30)
        {
            signature = LegacyAssetMap.MapLegacySignature(signature);
        }

        return signature;
    }

    /// <summary>
    /// Strips the leading '?'. A URI with no query gives null rather than an empty string.
    /// </summary>
    public string? DBQuery(Uri dbUri)
    {
        if (string.IsNullOrWhiteSpace(dbUri.Query))
        {
            return null;
        }

        return dbUri.Query.Substring(1);
    }

    /// <summary>
    /// First path segment with the raw query appended, for example abc.png?x=1. Null when there is
    /// no file segment.
    /// </summary>
    public string? DBFilename(Uri dbUri)
    {
        if (dbUri.Segments.Length < 2)
        {
            return null;
        }

        return dbUri.Segments[1] + dbUri.Query;
    }

    /// <summary>
    /// Rejects null, blank and non-absolute strings before the scheme and segment checks of the Uri
    /// overload.
    /// </summary>
    public bool IsValidDBUri(string uri)
    {
        if (string.IsNullOrWhiteSpace(uri))
        {
            return false;
        }

        if (!Uri.TryCreate(uri, UriKind.Absolute, out var assetURI))
        {
            return false;
        }

        return IsValidDBUri(assetURI);
    }

    /// <summary>
    /// Only the scheme and the presence of a file segment are checked here.
    /// </summary>
    public bool IsValidDBUri(Uri uri)
    {
        if (uri.Scheme != DBScheme)
        {
            return false;
        }

        // we need to have an asset file
        // other invalid paths could fail the signature
        if (uri.Segments.Length < 2)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Reports whether DBSignature would send this URI through LegacyAssetMap. The length is
    /// measured on the file name without its extension.
    /// </summary>
    public bool IsLegacyDB(Uri uri)
    {
        if (uri.Scheme != DBScheme)
        {
            return false;
        }

        // we need to have an asset file
        // other invalid paths could fail the signature
        if (uri.Segments.Length < 2)
        {
            return false;
        }

        var filename = uri.Segments[1];
        var signature = Path.GetFileNameWithoutExtension(filename);

        // the db scheme can be migrated above without this, but if it's not in the same format...
        return signature.Length < 30;
    }

    /// <summary>
    /// Lowercases the hash before building the path. The owner-scoped GetAssetInfo passes the hash
    /// as given.
    /// </summary>
    public Task<CloudResult<AssetInfo>> GetGlobalAssetInfo(string hash)
    {
        return Api.GET<AssetInfo>($"assets/{hash.ToLower()}");
    }

    public Task<CloudResult<AssetInfo>> GetUserAssetInfo(string hash)
    {
        return GetAssetInfo(CurrentUserID, hash);
    }

    /// <summary>
    /// Routes by the owner type parsed from the ID. Any type other than user or group throws
    /// synchronously instead of returning a failed CloudResult.
    /// </summary>
    public Task<CloudResult<AssetInfo>> GetAssetInfo(string ownerId, string hash)
    {
        if(IdUtil.GetOwnerType(ownerId) == OwnerType.User)
        {
            return Api.GET<AssetInfo>($"users/{ownerId}/assets/{hash}");
        }
        else if(IdUtil.GetOwnerType(ownerId) == OwnerType.Group)
        {
            return Api.GET<AssetInfo>($"groups/{ownerId}/assets/{hash}");
        }
        else
        {
            throw new Exception("Invalid ownerId");
        }
    }

    /// <summary>
    /// Checks if an existing asset has a valid shader
    /// </summary>
    /// <param name="hash"></param>
    /// <returns>True if the asset is a valid shader, false otherwise</returns>
    public async Task<bool> IsValidShader(string hash)
    {
        // Any non-OK result counts as not a valid shader, including failures unrelated to the
        // shader itself.
        if ((await Api.GET($"shaders/{hash}").ConfigureAwait(false)).IsOK)
            return true;
        else
            return false;
    }

    /// <summary>
    /// Each Create* method below passes Cloud into the new task, so Initialize on this object must
    /// have run first.
    /// </summary>
    protected abstract AssetUploadTask CreateEmptyAssetUploadTask();

    /// <summary>
    /// The path, owner, variant and retry count, 5 by default, are handed to the task as given.
    /// </summary>
    public AssetUploadTask CreateFileAssetUploadTask(string ownerId, string signature, string? variant, string assetPath, IProgressIndicator? progress = null, int retries = 5)
    {
        var task = CreateEmptyAssetUploadTask();
        task.InitializeWithFile(Cloud, ownerId, signature, variant, assetPath, progress, retries);
        return task;
    }

    public AssetUploadTask CreateStreamAssetUploadTask(string ownerId, string signature, string? variant, Stream assetStream, IProgressIndicator? progress = null, long? bytes = null, int retries = 5)
    {
        var task = CreateEmptyAssetUploadTask();
        task.InitializeWithStream(Cloud, ownerId, signature, variant, assetStream, progress, bytes, retries);
        return task;
    }

    public AssetUploadTask CreateURLAssetUploadTask(string ownerId, string signature, string? variant, Uri assetURL, IProgressIndicator? progress = null, long? bytes = null, int retries = 5)
    {
        var task = CreateEmptyAssetUploadTask();
        task.InitializeWithURL(Cloud, ownerId, signature, variant, assetURL, progress, bytes, retries);
        return task;
    }

    /// <summary>
    /// Goes through DBSignature, so a non-DB URI throws ArgumentException and a short legacy
    /// signature is remapped before the lookup.
    /// </summary>
    public Task<CloudResult> GetAssetMime(Uri url)
    {
        return GetAssetMime(DBSignature(url));
    }

    /// <summary>
    /// Builds the owner-scoped relative path, joining the lowercased hash and an optional variant
    /// with '&amp;'. For example, user ID U, hash ABC and variant v1 give
    /// users/U/assets/abc&amp;v1. Unknown owner types throw.
    /// </summary>
    public string GetAssetBaseURL(string ownerId, string hash, string? variant)
    {
        hash = hash.ToLower();
        var variantHash = hash;
        if (variant != null)
        {
            variantHash = variantHash + "&" + variant;
        }

        if (IdUtil.GetOwnerType(ownerId) == OwnerType.User)
        {
            return $"users/{ownerId}/assets/{variantHash}";
        }
        else if (IdUtil.GetOwnerType(ownerId) == OwnerType.Group)
        {
            return $"groups/{ownerId}/assets/{variantHash}";
        }
        else
        {
            throw new Exception("Invalid ownerId");
        }
    }

    public abstract Task<CloudResult<ThumbnailInfo>> UploadThumbnail(string path, string session);

    /// <summary>
    /// The signature comes from DBSignature, so non-DB URIs throw and legacy signatures are
    /// remapped first.
    /// </summary>
    public Task<CloudResult<List<string>>> GetAvailableVariants(Uri dbUrl)
    {
        var hash = DBSignature(dbUrl);
        return GetAvailableVariants(hash);
    }

    /// <summary>
    /// Retrieves a list of available variants for the specified asset hash
    /// </summary>
    /// <param name="hash"></param>
    /// <returns>A list of available variants (e.g hash&a9t0x5gq&a9t0x5gq), or null in case of an error</returns>
    public abstract Task<CloudResult<List<string>>> GetAvailableVariants(string hash);

    /// <summary>
    /// Batch form that POSTs the hash list to assets/{segment}. A T outside the six types
    /// GetMetadataURLSegment knows throws NotImplementedException before any request is sent.
    /// </summary>
    public Task<CloudResult<List<T>>> GetAssetMetadata<T>(List<string> hashes) where T : class, IAssetMetadata, new()
    {
        var type = typeof(T);
        var url = "assets/" + GetMetadataURLSegment(type);

        return Api.POST<List<T>>(url, hashes);
    }

    /// <summary>
    /// Maps the runtime variant type to the matching typed GET and widens the result to
    /// IAssetMetadata. Variant types with no metadata class throw.
    /// </summary>
    public async Task<CloudResult<IAssetMetadata>> GetAssetMetadata(AssetVariantType variantType, string hash)
    {
        switch (variantType)
        {
            case AssetVariantType.Bitmap:
                return (await GetAssetMetadata<BitmapMetadata>(hash).ConfigureAwait(false)).AsResult<IAssetMetadata>();
            case AssetVariantType.Cubemap:
                return (await GetAssetMetadata<CubemapMetadata>(hash).ConfigureAwait(false)).AsResult<IAssetMetadata>();
            case AssetVariantType.Volume:
                return (await GetAssetMetadata<VolumeMetadata>(hash).ConfigureAwait(false)).AsResult<IAssetMetadata>();
            case AssetVariantType.Mesh:
                return (await GetAssetMetadata<MeshMetadata>(hash).ConfigureAwait(false)).AsResult<IAssetMetadata>();
            case AssetVariantType.Shader:
                return (await GetAssetMetadata<ShaderMetadata>(hash).ConfigureAwait(false)).AsResult<IAssetMetadata>();
            case AssetVariantType.GaussianSplat:
                return (await GetAssetMetadata<GaussianSplatMetadata>(hash).ConfigureAwait(false)).AsResult<IAssetMetadata>();
            default:
                throw new Exception("Unsupported metadata type: " + variantType);
        }
    }

    /// <summary>
    /// Single-asset form, sent as GET assets/{hash}/{segment}. The hash is used as given.
    /// </summary>
    public Task<CloudResult<T>> GetAssetMetadata<T>(string hash) where T : class, IAssetMetadata, new()
    {
        var type = typeof(T);
        var url = "assets/" + hash + "/" + GetMetadataURLSegment(type);

        return Api.GET<T>(url);
    }

    /// <summary>
    /// The descriptor's runtime type picks the endpoint, and its VariantIdentifier goes into the
    /// path. The checks run in order, so the first matching type wins. Unsupported descriptors
    /// throw, and a null descriptor fails at GetType.
    /// </summary>
    public Task<CloudResult<List<string>>> RequestAssetVariant(string hash, IAssetVariantDescriptor descriptor)
    {
        if (descriptor is Texture2DVariantDescriptor t2d)
            return Api.POST<List<string>>($"assets/{hash}/bitmapVariant/{t2d.VariantIdentifier}");
        if (descriptor is CubemapVariantDescriptor cubeMap)
            return Api.POST<List<string>>($"assets/{hash}/cubemapVariant/{cubeMap.VariantIdentifier}");
        if (descriptor is Texture3DVariantDescriptor t3d)
            return Api.POST<List<string>>($"assets/{hash}/volumeVariant/{t3d.VariantIdentifier}");
        if (descriptor is ShaderVariantDescriptor shaderVariant)
            return Api.POST<List<string>>($"assets/{hash}/shaderVariant/{shaderVariant.VariantIdentifier}");
        if (descriptor is MeshVariantDescriptor meshVariant)
            return Api.POST<List<string>>($"assets/{hash}/meshVariant/{meshVariant.VariantIdentifier}");
        if (descriptor is GaussianSplatVariantDescriptor splatVariant)
            return Api.POST<List<string>>($"assets/{hash}/gaussianSplatVariant/{splatVariant.VariantIdentifier}");

        throw new Exception("Unsupported variant descriptor: " + descriptor.GetType());
    }

    /// <summary>
    /// Dispatches on the metadata's runtime type to the matching PUT, keyed by its AssetIdentifier.
    /// The supported types match those of GetMetadataURLSegment.
    /// </summary>
    public Task<CloudResult> StoreAssetMetadata(IAssetMetadata metadata)
    {
        if (metadata is BitmapMetadata bitmapMetadata)
            return StoreBitmapMetadata(metadata.AssetIdentifier, bitmapMetadata);
        if (metadata is CubemapMetadata cubemapMetadata)
            return StoreCubemapMetadata(metadata.AssetIdentifier, cubemapMetadata);
        if (metadata is VolumeMetadata volumeMetadata)
            return StoreVolumeMetadata(metadata.AssetIdentifier, volumeMetadata);
        if (metadata is MeshMetadata meshMetadata)
            return StoreMeshMetadata(metadata.AssetIdentifier, meshMetadata);
        if (metadata is ShaderMetadata shaderMetadata)
            return StoreShaderMetadata(metadata.AssetIdentifier, shaderMetadata);
        if (metadata is GaussianSplatMetadata splatMetadata)
            return StoreGaussianSplatMetadata(metadata.AssetIdentifier, splatMetadata);

        throw new Exception("Unsupported metadata type: " + metadata.GetType());     
    }

    public Task<CloudResult<BitmapMetadata>> GetBitmapMetadata(string hash)
    {
        return Api.GET<BitmapMetadata>($"assets/{hash}/bitmapMetadata");
    }

    /// <summary>
    /// Sends the same request that GetAssetMetadata&lt;BitmapMetadata&gt;(hashes) builds.
    /// </summary>
    public Task<CloudResult<List<BitmapMetadata>>> GetBitmapMetadata(List<string> hashes)
    {
        return Api.POST<List<BitmapMetadata>>($"assets/bitmapMetadata", hashes);
    }

    public Task<CloudResult> StoreBitmapMetadata(string hash, BitmapMetadata metadata)
    {
        return Api.PUT($"assets/{hash}/bitmapMetadata", metadata);
    }

    public Task<CloudResult<CubemapMetadata>> GetCubemapMetadata(string hash)
    {
        return Api.GET<CubemapMetadata>($"assets/{hash}/cubemapMetadata");
    }

    public Task<CloudResult<List<CubemapMetadata>>> GetCubemapMetadata(List<string> hashes)
    {
        return Api.POST<List<CubemapMetadata>>($"assets/cubemapMetadata", hashes);
    }

    public Task<CloudResult> StoreCubemapMetadata(string hash, CubemapMetadata metadata)
    {
        return Api.PUT($"assets/{hash}/cubemapMetadata", metadata);
    }

    public Task<CloudResult> StoreVolumeMetadata(string hash, VolumeMetadata metadata)
    {
        return Api.PUT($"assets/{hash}/volumeMetadata", metadata);
    }

    public Task<CloudResult> StoreMeshMetadata(string hash, MeshMetadata metadata)
    {
        return Api.PUT($"assets/{hash}/meshMetadata", metadata);
    }

    public Task<CloudResult> StoreShaderMetadata(string hash, ShaderMetadata metadata)
    {
        return Api.PUT($"assets/{hash}/shaderMetadata", metadata);
    }

    public Task<CloudResult> StoreGaussianSplatMetadata(string hash, GaussianSplatMetadata metadata)
    {
        return Api.PUT($"assets/{hash}/gaussianSplatMetadata", metadata);
    }

    /// <summary>
    /// Asks the processing queue for one computation job tagged with AssetUtil.COMPUTE_VERSION and
    /// passes usePoisonQueue as a query flag. The content type is nullable, so callers must handle
    /// an empty result.
    /// </summary>
    public Task<CloudResult<ExternalQueueObject<AssetVariantComputationTask>?>> GetAssetComputationTask(bool usePoisonQueue = false)
    {
        return Api.GET<ExternalQueueObject<AssetVariantComputationTask>?>($"processing/assetComputations?computeVersion={AssetUtil.COMPUTE_VERSION}&usePoisonQueue={usePoisonQueue}", null, false);
    }

    /// <summary>
    /// On success, the response content replaces the task's PopReceipt. The same task object must
    /// then be passed to FinishAssetComputation, which sends that receipt.
    /// </summary>
    public async Task<CloudResult> ExtendAssetComputationTask(ExternalQueueObject<AssetVariantComputationTask> task)
    {
        var response = await Api.PATCH("processing/assetComputations", task);
        // update the pop receipt if everything went OK
        if (response.IsOK)
        {
            task.PopReceipt = response.Content;
        }
        return response;
    }

    public Task<CloudResult> FinishAssetComputation(ExternalQueueObject<AssetVariantComputationTask> task)
    {
        // Id and PopReceipt are escaped for the query. BlobKey is added only when non-empty, and
        // QueueName only when non-null and without escaping.
        var url = $"processing/assetComputations/{Uri.EscapeDataString(task.Id)}?popReceipt={Uri.EscapeDataString(task.PopReceipt)}";

        if (!string.IsNullOrEmpty(task.BlobKey))
        {
            url += $"&blobKey={Uri.EscapeDataString(task.BlobKey)}";
        }

        if (task.QueueName != null)
        {
            url += $"&queueName={task.QueueName}";
        }

        return Api.DELETE(url);
    }

    public Task<CloudResult> FinishVariantComputation(string hash, string variantId)
    {
        return Api.POST($"processing/assetComputations/{hash}/{variantId}");
    }

    /// <summary>
    /// Matches exact types only, so a subclass of a metadata type throws NotImplementedException.
    /// </summary>
    private static string GetMetadataURLSegment(Type type)
    {
        if (type == typeof(BitmapMetadata))
        {
            return "bitmapMetadata";
        }
        else if (type == typeof(CubemapMetadata))
        {
            return "cubemapMetadata";
        }
        else if (type == typeof(VolumeMetadata))
        {
            return "volumeMetadata";
        }
        else if (type == typeof(MeshMetadata))
        {
            return "meshMetadata";
        }
        else if (type == typeof(ShaderMetadata))
        {
            return "shaderMetadata";
        }
        else if (type == typeof(GaussianSplatMetadata))
        {
            return "gaussianSplatMetadata";
        }
        else
        {
            throw new NotImplementedException("Unsupported metadata type: " + type);
        }
    }
}
