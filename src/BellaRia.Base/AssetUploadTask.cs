/*
 * An asset upload job, as AssetInterface.Create*AssetUploadTask hands it out: it is initialised once
 * with the owner, the asset's signature (its SHA-256 hash), the optional variant and where the bytes
 * come from (a file, a stream or a URL the service fetches itself), then RunUpload sends it. The
 * chunked protocol lives in AssetUploadTask<TChunkResult>.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Elements.Core;

namespace BellaRia.Base
{
    public abstract class AssetUploadTask
    {
        public BellaRiaInterface Cloud { get; private set; }

        public string OwnerId { get; private set; }

        public string Signature { get; private set; }

        public string? Variant { get; private set; }

        /// <summary>
        /// Size of the asset; -1 for a URL source whose size was not given, until RunUpload asks the URL.
        /// </summary>
        public long TotalBytes { get; protected set; }

        /// <summary>
        /// Receives the uploaded fraction (0 to 1) after each chunk.
        /// </summary>
        protected IProgressIndicator? progress;

        /// <summary>
        /// How many times a failed chunk is sent again.
        /// </summary>
        protected int retries;

        /// <summary>
        /// Exactly one source is set: a file path, a stream (read from its current position and left
        /// open) or a URL, whose ranges the service fetches itself.
        /// </summary>
        protected string? assetPath;
        protected Stream? assetStream;
        protected Uri? assetURL;

        public void InitializeWithFile(BellaRiaInterface cloud, string ownerId, string signature, string? variant, string assetPath, IProgressIndicator? progress, int retries)
        {
            this.assetPath = assetPath;
            Initialize(cloud, ownerId, signature, variant, progress, new FileInfo(assetPath).Length, retries);
        }

        public void InitializeWithStream(BellaRiaInterface cloud, string ownerId, string signature, string? variant, Stream assetStream, IProgressIndicator? progress, long? bytes, int retries)
        {
            this.assetStream = assetStream;
            Initialize(cloud, ownerId, signature, variant, progress, bytes ?? assetStream.Length - assetStream.Position, retries);
        }

        public void InitializeWithURL(BellaRiaInterface cloud, string ownerId, string signature, string? variant, Uri assetURL, IProgressIndicator? progress, long? bytes, int retries)
        {
            this.assetURL = assetURL;
            Initialize(cloud, ownerId, signature, variant, progress, bytes ?? -1, retries);
        }

        private void Initialize(BellaRiaInterface cloud, string ownerId, string signature, string? variant, IProgressIndicator? progress, long totalBytes, int retries)
        {
            Cloud = cloud;
            OwnerId = ownerId;
            Signature = signature;
            Variant = variant;
            TotalBytes = totalBytes;
            this.progress = progress;
            this.retries = Math.Max(0, retries);
            OnInitialize();
        }

        protected abstract void OnInitialize();

        /// <summary>
        /// Uploads the asset and waits until the service has processed it. The result is the service's
        /// final upload data, or the first failing answer (its Content holds the service's reason).
        /// </summary>
        public abstract Task<CloudResult<AssetUploadData>> RunUpload(CancellationToken cancellationToken = default);
    }
}
