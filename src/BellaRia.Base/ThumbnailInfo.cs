/*
 * Holds the record of an uploaded thumbnail and can sign it with an RSA key. The caller sets Id,
 * often from GenerateID, and Timestamp, then calls Sign. Sign hashes the Id followed by the
 * timestamp text with SHA-256, signs it with PKCS#1 padding and stores the Base64 result in
 * Signature. Changing Id or Timestamp after Sign leaves the stored signature stale.
 */
using Newtonsoft.Json;
using System;
using System.Text;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using System.Globalization;

namespace BellaRia.Base;

public class ThumbnailInfo
{
    public static string GenerateID() => Guid.CreateVersion7().ToString() + ".webp";

    [JsonProperty(PropertyName = "id")]
    [JsonPropertyName("id")]
    public string Id { get; set; }
    [JsonProperty(PropertyName = "timestamp")]
    [JsonPropertyName("timestamp")]
    public DateTimeOffset Timestamp { get; set; }

    [Newtonsoft.Json.JsonIgnore]
    [System.Text.Json.Serialization.JsonIgnore]
    public string SignatureDataString => this.Id + this.Timestamp.ToString("o", CultureInfo.InvariantCulture);

    [Newtonsoft.Json.JsonIgnore]
    [System.Text.Json.Serialization.JsonIgnore]
    public byte[] SignatureData => Encoding.UTF8.GetBytes(this.SignatureDataString);

    [JsonProperty(PropertyName = "uploaderIP", NullValueHandling = NullValueHandling.Ignore)]
    [JsonPropertyName("uploaderIP")]
    public string UploaderIP { get; set; }

    [JsonProperty(PropertyName = "sessionId", NullValueHandling = NullValueHandling.Ignore)]
    [JsonPropertyName("sessionId")]
    public string SessionId { get; set; }

    [JsonProperty(PropertyName = "uploaderOwnerId", NullValueHandling = NullValueHandling.Ignore)]
    [JsonPropertyName("uploaderOwnerId")]
    public string UploaderOwnerId { get; set; }

    [JsonProperty(PropertyName = "signature")]
    [JsonPropertyName("signature")]
    public string Signature { get; set; }
    [JsonProperty(PropertyName = "uploadEndpoint")]
    [JsonPropertyName("uploadEndpoint")]
    public string UploadEndpoint { get; set; }

    public void Sign(RSAParameters key)
    {
        using RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
        rsa.ImportParameters(key);
        byte[] signature = rsa.SignData(this.SignatureData, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        Signature = Convert.ToBase64String(signature);
    }
}
