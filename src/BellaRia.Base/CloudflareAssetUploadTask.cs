/*
 * Uploads an asset in chunks for the generic chunked upload flow. InitiateUpload POSTs the total
 * size to get upload data, and CreateChunkUploadRequest builds a PUT for each chunk.
 * ProcessChunkUploadResult records each chunk's ETag in the shared parts list, and
 * FinalizeChunkUpload PATCHes the upload data back. In multipart mode the ETags are returned
 * sorted by index; in direct mode no parts are tracked.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using System.Web;
using System.Security.Cryptography;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Threading.Channels;

namespace BellaRia.Base
{
    public class CloudflareAssetUploadTask : AssetUploadTask<CloudflareChunkResult>
    {
        private string apiBaseUrl;

        /// <summary>
        /// Filled from chunk results that may arrive in parallel, which is why additions are taken
        /// under a lock.
        /// </summary>
        private List<AssetChunk> parts = new List<AssetChunk>();

        /// <summary>
        /// Clamps to at least one: a missing entity or a concurrency of zero both give 1.
        /// </summary>
        public override int MaxParallelChunks => Math.Max(1, UploadData?.Entity?.MaxUploadConcurrency ?? 1);
        
        protected override void OnInitialize()
        {
            apiBaseUrl = $"{Cloud.Assets.GetAssetBaseURL(OwnerId, Signature, Variant)}/upload";
        }

        protected override Task UploadInitiated(AssetUploadData data)
        {
            // Clears the list so a re-initiated upload never carries ETags from an earlier
            // attempt.
            parts.Clear();
            return Task.CompletedTask;
        }

        protected override HttpRequestMessage CreateChunkUploadRequest(int chunkIndex, byte[] data, int length)
        {
            var request = Cloud.Api.CreateRequest(UploadData.Entity.UploadEndpoint, HttpMethod.Put);
            request.Headers.Add("Upload-Key", UploadData.Entity.UploadKey);

            if (!UploadData.Entity.IsDirectUpload)
            {
                // Part numbers are one-based, so chunk 0 is sent as part 1.
                request.Headers.Add("Part-Number", (chunkIndex + 1).ToString());
            }
            else
            {
                request.Headers.Add("Upload-Timestamp", UploadData.Entity.CreatedOn.ToString("o"));
            }

            // With no buffer, the request carries no body and names assetURL plus a byte range for
            // the bytes.
            if (data == null)
            {
                if (assetURL == null)
                {
                    throw new InvalidOperationException("Data buffer is null and AssetURL is also null");
                }
                // The long cast keeps large offsets from overflowing. Chunk 3 with ChunkSize
                // 5,000,000 and length 5,000,000 gives the inclusive range 15,000,000–19,999,999.
                var offset = (long)chunkIndex * UploadData.Entity.ChunkSize;
                request.Headers.Add("From-URL", assetURL.ToString());
                request.Headers.Range = new RangeHeaderValue(offset, offset + length - 1);
            }
            else
            {
                var content = new ByteArrayContent(data, 0, length);
                content.Headers.ContentLength = length;
                request.Content = content;
            }

            return request;
        }

        protected override Task<CloudResult<AssetUploadData>> InitiateUpload()
        {
            return Cloud.Api.POST<AssetUploadData>($"{apiBaseUrl}?size={TotalBytes}");
        }

        protected override Task<CloudResult> FinalizeChunkUpload()
        {
            if (!UploadData.Entity.IsDirectUpload)
            {
                // Chunks can finish out of order when uploaded in parallel, so sorting by index
                // puts the parts back in order.
                parts.Sort((a, b) => a.Index.CompareTo(b.Index));
                UploadData.Entity.Chunks = parts;
            }

            return Cloud.Api.PATCH($"{apiBaseUrl}/{UploadData.Entity.Id}", UploadData.Entity);
        }

        protected override void ProcessChunkUploadResult(int chunkIndex, CloudflareChunkResult result)
        {
            if (UploadData.Entity.IsDirectUpload)
            {
                return;
            }
            
            lock (parts)
            {
                parts.Add(new AssetChunk
                {
                    Index = chunkIndex,
                    Key = result.ETag
                });
            }
        }

        public override ValueTask<CloudResult<AssetUploadData>> WaitForAssetFinishProcessing()
        {
            return WaitForAssetFinishProcessing($"{apiBaseUrl}/{UploadData.Entity.Id}");
        }

    }
}
