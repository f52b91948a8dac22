/*
 * Defines the payloads the cloud service exchanges about stored assets: per-hash differences
 * between an asset set and what the server holds, the state of a chunked upload, queued variant
 * computations, and a lease-style lock. Properties carry both Newtonsoft and System.Text.Json name
 * attributes, so either serializer writes the same camelCase keys. Enums marked with string
 * converters travel by name and the others by number. ComputationLock is the only type with
 * behaviour: TryLock issues a random token, and the holder must present that token to TryExtend or
 * TryRelease.
 */
using Elements.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using BellaRia.Base;
using System;
using System.Collections.Generic;

namespace BellaRia.Base
{
    /// <summary>
    /// Opt-in serialization means Newtonsoft writes only members marked with JsonProperty. The
    /// MessagePack attribute with true keys each entry by its property name instead of by index, so
    /// renaming a property also changes the MessagePack payload.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    [MessagePack.MessagePackObject(true)]
    public class AssemblyInfo
    {
        [JsonProperty(PropertyName = "name")]
        [System.Text.Json.Serialization.JsonPropertyName("name")]
        public string Name { get; set; }

        [JsonProperty(PropertyName = "compatibilityHash")]
        [System.Text.Json.Serialization.JsonPropertyName("compatibilityHash")]
        public string CompatibilityHash { get; set; }
    }

    public class AssetDiff
    {
        /// <summary>
        /// No string converter is applied, so by default both serializers write this enum as a
        /// number (Added 0, Unchanged 1, Removed 2). Reordering or inserting members changes the
        /// meaning of stored or in-flight values.
        /// </summary>
        public enum Diff
        {
            Added,
            Unchanged,
            Removed
        }

        [JsonProperty(PropertyName = "hash")]
        [System.Text.Json.Serialization.JsonPropertyName("hash")]
        public string Hash { get; set; }
        [JsonProperty(PropertyName = "bytes")]
        [System.Text.Json.Serialization.JsonPropertyName("bytes")]
        public long Bytes { get; set; }
        [JsonProperty(PropertyName = "state")]
        [System.Text.Json.Serialization.JsonPropertyName("state")]
        public Diff State { get; set; }
        
        /// <summary>
        /// Nullable so an unknown upload status can be left out: when the value is null, Newtonsoft
        /// omits the key instead of writing null.
        /// </summary>
        [JsonProperty(PropertyName = "isUploaded", NullValueHandling = NullValueHandling.Ignore)]
        [System.Text.Json.Serialization.JsonPropertyName("isUploaded")]
        public bool? IsUploaded { get; set; }

        public override string ToString()
        {
            return $"{State} - {Hash} - {Elements.Core.UnitFormatting.FormatBytes(Bytes)} - Uploaded: {IsUploaded}";
        }
    }


    public class AssetMetadataRequest
    {
        public const int MAX_BATCH_SIZE = 32;

    }

    public class AssetUploadData
    {
        [JsonProperty(PropertyName = "hash")]
        [System.Text.Json.Serialization.JsonPropertyName("hash")]
        public string Hash { get; set; }

        [JsonProperty(PropertyName = "variant")]
        [System.Text.Json.Serialization.JsonPropertyName("variant")]
        public string Variant { get; set; }
        
        [JsonProperty(PropertyName = "id")]
        [System.Text.Json.Serialization.JsonPropertyName("id")]
        public string Id { get; set; }
        
        
        [JsonProperty(PropertyName = "ownerId")]
        [System.Text.Json.Serialization.JsonPropertyName("ownerId")]
        public string OwnerId { get; set; }

        [JsonProperty(PropertyName = "totalBytes")]
        [System.Text.Json.Serialization.JsonPropertyName("totalBytes")]
        public long TotalBytes { get; set; }

        [JsonProperty(PropertyName = "chunkSize")]
        [System.Text.Json.Serialization.JsonPropertyName("chunkSize")]
        public int ChunkSize { get; set; }

        [JsonProperty(PropertyName = "totalChunks")]
        [System.Text.Json.Serialization.JsonPropertyName("totalChunks")]
        public int TotalChunks { get; set; }


        [JsonProperty(PropertyName = "uploadState")]
        [System.Text.Json.Serialization.JsonPropertyName("uploadState")]
        [JsonConverter(typeof(StringEnumConverter))]
        [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
        public UploadState UploadState { get; set; }


        /// <summary>
        /// Set to the UTC time at construction. A deserializer that finds createdOn overwrites it,
        /// so an absent key leaves the time of deserialization rather than the default date.
        /// </summary>
        [JsonProperty(PropertyName = "createdOn")]
        [System.Text.Json.Serialization.JsonPropertyName("createdOn")]
        public DateTime CreatedOn { get; set; } = DateTime.UtcNow;


        [JsonProperty(PropertyName = "uploadKey")]
        [System.Text.Json.Serialization.JsonPropertyName("uploadKey")]
        public string UploadKey { get; set; }

        [JsonProperty(PropertyName = "uploadEndpoint")]
        [System.Text.Json.Serialization.JsonPropertyName("uploadEndpoint")]
        public string UploadEndpoint { get; set; }

        [JsonProperty(PropertyName = "isDirectUpload")]
        [System.Text.Json.Serialization.JsonPropertyName("isDirectUpload")]
        public bool IsDirectUpload { get; set; }

        [JsonProperty(PropertyName = "maxUploadConcurrency")]
        [System.Text.Json.Serialization.JsonPropertyName("maxUploadConcurrency")]
        public int MaxUploadConcurrency { get; set; }

        [JsonProperty(PropertyName = "chunks")]
        [System.Text.Json.Serialization.JsonPropertyName("chunks")]
        public List<AssetChunk> Chunks { get; set; }

        /// <summary>
        /// Derived and never serialized; the formula takes every chunk but the last as full and
        /// returns the remainder. For TotalBytes 2,500,000, ChunkSize 1,000,000 and TotalChunks 3,
        /// it gives 2,500,000 − 2,000,000 = 500,000. When TotalBytes divides evenly, the result
        /// equals ChunkSize.
        /// </summary>
        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public int LastChunkSize
        {
            get => (int)(TotalBytes - (ChunkSize * (TotalChunks - 1)));
        }


        public override string ToString() => $"AssetUploadData, Signature: {Hash}, Variant: {Variant}, OwnerId: {OwnerId}, TotalBytes: {TotalBytes}, ChunkSize: {ChunkSize}, TotalChunk: {TotalChunks}, UploadState: {UploadState}";
    }

    public class AssetVariantComputationTask
    {
        [JsonProperty(PropertyName = "assetSignature")]
        [System.Text.Json.Serialization.JsonPropertyName("assetSignature")]
        public string AssetSignature { get; set; }

        [JsonProperty(PropertyName = "variantId")]
        [System.Text.Json.Serialization.JsonPropertyName("variantId")]
        public string VariantId { get; set; }

        [JsonProperty(PropertyName = "entityType")]
        [System.Text.Json.Serialization.JsonPropertyName("entityType")]
        [JsonConverter(typeof(StringEnumConverter))]
        [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
        public AssetVariantEntityType EntityType { get; set; }
    }

    /// <summary>
    /// This is a value type, so TryLock, TryExtend and TryRelease change only the instance they are
    /// called on. Keep the lock in a variable, field or array element and mutate it there: a call
    /// through a property getter or a readonly field changes a temporary copy, and the stored lock
    /// stays as it was.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public struct ComputationLock
    {
        /// <summary>
        /// Because the members are marked with JsonProperty, Newtonsoft fills the private setters
        /// on load. Only Token and ExpireTimestamp are stored; IsLocked is recomputed on each read.
        /// </summary>
        [JsonProperty(PropertyName = "token")]
        public string Token { get; private set; }

        [JsonProperty(PropertyName = "timestamp")]
        public DateTime ExpireTimestamp { get; private set; }


        /// <summary>
        /// A blank or null token means unlocked, whatever the timestamp. Otherwise the lock holds
        /// up to and including the expiry instant. Once the clock passes that instant, the lock
        /// counts as free even though Token is still set.
        /// </summary>
        public bool IsLocked
        {
            get
            {
                if (string.IsNullOrWhiteSpace(Token))
                {
                    return false;
                }
                else
                {
                    return DateTime.UtcNow <= ExpireTimestamp;
                }
            }
        }

        /// <summary>
        /// Succeeds whenever IsLocked is false, which includes an expired lock. A new caller can
        /// therefore take over a lapsed lock, and the fresh token makes the previous holder's
        /// TryExtend and TryRelease fail.
        /// </summary>
        public bool TryLock(TimeSpan duration)
        {
            if (IsLocked)
            {
                return false;
            }
            else
            {
                Token = Guid.NewGuid().ToString();
                ExpireTimestamp = DateTime.UtcNow + duration;
                return true;
            }
        }

        /// <summary>
        /// Checks only the token, not expiry, so a holder whose lock has lapsed can still extend it
        /// if nobody has taken it since. The new expiry counts from now, not from the old expiry.
        /// </summary>
        public bool TryExtend(string token, TimeSpan duration)
        {
            if (token != Token)
            {
                return false;
            }

            ExpireTimestamp = DateTime.UtcNow + duration;
            return true;
        }

        /// <summary>
        /// Any token other than the current one, including a stale one after a takeover, leaves the
        /// lock untouched. Otherwise the lock returns to the default unlocked state.
        /// </summary>
        public bool TryRelease(string token)
        {
            if (Token != token)
            {
                return false;
            }

            Token = null;
            ExpireTimestamp = default;

            return true;
        }
    }

    [JsonObject(MemberSerialization.OptIn)]
    [Serializable]
    public class DBAsset
    {
        [JsonProperty(PropertyName = "hash")]
        [System.Text.Json.Serialization.JsonPropertyName("hash")]
        public string Hash { get; set; }

        [JsonProperty(PropertyName = "bytes")]
        [System.Text.Json.Serialization.JsonPropertyName("bytes")]
        public long Bytes { get; set; }

    }
}
