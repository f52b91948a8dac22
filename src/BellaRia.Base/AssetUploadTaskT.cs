/*
 * The chunked upload: start it (InitiateUpload: the service answers the chunk size and count), send
 * the chunks with at most MaxParallelChunks in flight, each sent again up to `retries` times when it
 * fails, hand each chunk's parsed answer to ProcessChunkUploadResult, finalise (FinalizeChunkUpload)
 * and poll until the service has processed the asset. A subclass says how each step is sent.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace BellaRia.Base
{
    public abstract class AssetUploadTask<TChunkResult> : AssetUploadTask where TChunkResult : class
    {
        private static readonly TimeSpan ChunkTimeout = TimeSpan.FromMinutes(60);
        private static readonly TimeSpan ProcessingTimeout = TimeSpan.FromMinutes(30);

        /// <summary>
        /// The service's answer to InitiateUpload: the upload's id, key, endpoint and chunking.
        /// </summary>
        public CloudResult<AssetUploadData> UploadData { get; private set; }

        public abstract int MaxParallelChunks { get; }

        private long uploadedBytes;
        private volatile bool chunkFailed;

        protected abstract Task<CloudResult<AssetUploadData>> InitiateUpload();

        protected abstract Task UploadInitiated(AssetUploadData data);

        /// <summary>
        /// data is null for a URL source: the request then names the range for the service to fetch.
        /// data may be longer than length (the buffers are pooled).
        /// </summary>
        protected abstract HttpRequestMessage CreateChunkUploadRequest(int chunkIndex, byte[] data, int length);

        /// <summary>
        /// Called once for each chunk the service accepted, in the order they complete.
        /// </summary>
        protected abstract void ProcessChunkUploadResult(int chunkIndex, TChunkResult result);

        protected abstract Task<CloudResult> FinalizeChunkUpload();

        public abstract ValueTask<CloudResult<AssetUploadData>> WaitForAssetFinishProcessing();

        public override async Task<CloudResult<AssetUploadData>> RunUpload(CancellationToken cancellationToken = default)
        {
            if (TotalBytes < 0)
            {
                // the size of a URL source is what the URL reports
                using var head = new HttpRequestMessage(HttpMethod.Head, assetURL);
                using var response = await Cloud.Api.Client.SendAsync(head, cancellationToken).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode || response.Content.Headers.ContentLength == null)
                {
                    return new CloudResult<AssetUploadData>(null, response.StatusCode, content: $"The size of {assetURL} is unknown");
                }
                TotalBytes = response.Content.Headers.ContentLength.Value;
            }

            UploadData = await InitiateUpload().ConfigureAwait(false);
            if (UploadData.IsError)
            {
                return UploadData;
            }

            await UploadInitiated(UploadData.Entity).ConfigureAwait(false);
            var failure = await UploadChunks(UploadData.Entity, cancellationToken).ConfigureAwait(false);
            if (failure != null)
            {
                return new CloudResult<AssetUploadData>(null, failure);
            }

            var finalized = await FinalizeChunkUpload().ConfigureAwait(false);
            if (finalized.IsError)
            {
                return new CloudResult<AssetUploadData>(null, finalized);
            }

            return await WaitForAssetFinishProcessing().ConfigureAwait(false);
        }

        /// <summary>
        /// Reads the source in order, one chunk at a time, and starts each chunk's upload once fewer
        /// than MaxParallelChunks are in flight. Returns the first failed chunk's answer, or null.
        /// </summary>
        private async Task<CloudResult?> UploadChunks(AssetUploadData data, CancellationToken cancellationToken)
        {
            uploadedBytes = 0;
            chunkFailed = false;
            var source = assetStream ?? (assetPath != null ? File.OpenRead(assetPath) : null);
            var gate = new SemaphoreSlim(Math.Max(1, MaxParallelChunks));
            var uploads = new List<Task<CloudResult>>();
            try
            {
                for (int i = 0; i < data.TotalChunks && !chunkFailed; i++)
                {
                    await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
                    int length = i == data.TotalChunks - 1 ? data.LastChunkSize : data.ChunkSize;
                    byte[]? buffer = null;
                    if (source != null)
                    {
                        buffer = ArrayPool<byte>.Shared.Rent(length);
                        try
                        {
                            await source.ReadExactlyAsync(buffer, 0, length, cancellationToken).ConfigureAwait(false);
                        }
                        catch
                        {
                            ArrayPool<byte>.Shared.Return(buffer);
                            gate.Release();
                            throw;
                        }
                    }
                    uploads.Add(UploadChunk(i, buffer, length, gate));
                }
            }
            finally
            {
                // the chunks in flight end before their source goes away
                await Task.WhenAll(uploads).ConfigureAwait(false);
                if (assetStream == null)
                {
                    source?.Dispose();
                }
            }

            return uploads.Select(u => u.Result).FirstOrDefault(r => r.IsError);
        }

        private async Task<CloudResult> UploadChunk(int chunkIndex, byte[]? data, int length, SemaphoreSlim gate)
        {
            try
            {
                CloudResult<TChunkResult> result;
                int attempt = 0;
                do
                {
                    result = await Cloud.Api.RunRequest<TChunkResult>(() => CreateChunkUploadRequest(chunkIndex, data, length), ChunkTimeout, false).ConfigureAwait(false);
                }
                while (result.IsError && attempt++ < retries);

                if (result.IsOK)
                {
                    ProcessChunkUploadResult(chunkIndex, result.Entity);
                    progress?.Report((float)(Interlocked.Add(ref uploadedBytes, length) / (double)Math.Max(1, TotalBytes)));
                }
                else
                {
                    chunkFailed = true;
                }
                return result;
            }
            finally
            {
                if (data != null)
                {
                    ArrayPool<byte>.Shared.Return(data);
                }
                gate.Release();
            }
        }

        /// <summary>
        /// Polls the upload's state at url until the service has left UploadingChunks and Finalizing,
        /// waiting 100 ms at first and up to 2 s between polls. The answer is returned as it is (an
        /// error, or the data whose UploadState is Uploaded or Failed); after 30 minutes it is a
        /// RequestTimeout.
        /// </summary>
        protected async ValueTask<CloudResult<AssetUploadData>> WaitForAssetFinishProcessing(string url)
        {
            var deadline = DateTime.UtcNow + ProcessingTimeout;
            int delay = 100;
            while (true)
            {
                var result = await Cloud.Api.GET<AssetUploadData>(url).ConfigureAwait(false);
                if (result.IsError || result.Entity.UploadState is not (UploadState.UploadingChunks or UploadState.Finalizing))
                {
                    return result;
                }
                if (DateTime.UtcNow >= deadline)
                {
                    return new CloudResult<AssetUploadData>(result.Entity, HttpStatusCode.RequestTimeout, content: $"The upload of {Signature} was not processed in time");
                }
                await Task.Delay(delay).ConfigureAwait(false);
                delay = Math.Min(delay * 2, 2000);
            }
        }
    }
}
