/*
 * Mirrors each RSAParameters field as a byte-array property so that RSA key material can be stored
 * as JSON or MessagePack. The implicit operators convert in both directions, so code can pass
 * either type where the other is expected.
 */
using MessagePack;
using Newtonsoft.Json;
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace BellaRia.Base;

/// <summary>
/// With true, MessagePack keys each property by its name, so renaming a property changes the stored
/// key and stops older data from loading.
/// </summary>
[MessagePackObject(true)]
public class RSAParametersData
{
    [JsonProperty("Exponent")]
    [JsonPropertyName("Exponent")]
    public byte[] Exponent { get; set; }

    [JsonProperty("Modulus")]
    [JsonPropertyName("Modulus")]
    public byte[] Modulus { get; set; }

    [JsonProperty("P")]
    [JsonPropertyName("P")]
    public byte[] P { get; set; }

    [JsonProperty("Q")]
    [JsonPropertyName("Q")]
    public byte[] Q { get; set; }

    [JsonProperty("DP")]
    [JsonPropertyName("DP")]
    public byte[] DP { get; set; }

    [JsonProperty("DQ")]
    [JsonPropertyName("DQ")]
    public byte[] DQ { get; set; }

    [JsonProperty("InverseQ")]
    [JsonPropertyName("InverseQ")]
    public byte[] InverseQ { get; set; }

    [JsonProperty("D")]
    [JsonPropertyName("D")]
    public byte[] D { get; set; }

    /// <summary>
    /// Copies array references, not array contents, so both objects share the same arrays. A
    /// public-only key leaves P, Q, DP, DQ, InverseQ and D null, and those nulls carry over to the
    /// new object.
    /// </summary>
    public static implicit operator RSAParametersData(RSAParameters rsa) => new RSAParametersData()
    {
        Exponent = rsa.Exponent,
        Modulus = rsa.Modulus,
        P = rsa.P,
        Q = rsa.Q,
        DP = rsa.DP,
        DQ = rsa.DQ,
        InverseQ = rsa.InverseQ,
        D = rsa.D
    };
    /// <summary>
    /// The argument must not be null, because reading its properties would throw
    /// NullReferenceException.
    /// </summary>
    public static implicit operator RSAParameters(RSAParametersData data) => new RSAParameters()
    {
        Exponent = data.Exponent,
        Modulus = data.Modulus,
        P = data.P,
        Q = data.Q,
        DP = data.DP,
        DQ = data.DQ,
        InverseQ = data.InverseQ,
        D = data.D
    };
}
