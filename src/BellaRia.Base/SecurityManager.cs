/*
 * Holds the RSA key pair used to sign hashes for the active session, and wraps cloud calls for
 * one-time keys, contact checks, TOTP setup and IP allow-listing. GenerateCryptoData builds a
 * 2048-bit provider on a pool thread. The session code later passes that result to
 * ActivateSession, which keeps the provider and its public parameters until Reset disposes them.
 * Between Reset and the next activation the provider field is null.
 */
using System;
using System.Net;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace BellaRia.Base;

/// <summary>
/// Pairs a provider with its exported public parameters so both travel from GenerateCryptoData to
/// ActivateSession as one value.
/// </summary>
public readonly struct CryptoData
{
	public readonly RSACryptoServiceProvider provider;
	public readonly RSAParameters parameters;

	public CryptoData(RSACryptoServiceProvider provider, RSAParameters parameters)
	{
		this.provider = provider;
		this.parameters = parameters;
	}
}

public class SecurityManager : BellaRiaModule
{
	private RSACryptoServiceProvider _cryptoProvider;

	public SecurityManager(BellaRiaInterface cloud) : base(cloud) { }

	internal void ActivateSession(CryptoData cryptoData)
	{
		_cryptoProvider = cryptoData.provider;
		PublicKey = cryptoData.parameters;
	}

	/// <summary>
	/// Disposes the held provider and clears both it and the public key, so the next session needs
	/// freshly generated crypto data.
	/// </summary>
	internal void Reset()
	{
		_cryptoProvider?.Dispose();
		_cryptoProvider = null;
		PublicKey = default;
	}

	public RSAParameters PublicKey { get; private set; }

	public static Task<CryptoData> GenerateCryptoData()
	{
		return Task.Run(() =>
		{
			var cryptoProvider = new RSACryptoServiceProvider(2048);
			// Passing false exports only the public components, not the private key.
			var parameters = cryptoProvider.ExportParameters(false);
			return new CryptoData(cryptoProvider, parameters);
		});
	}

	public byte[] SignHash(byte[] hash)
	{
		// The input must already be a SHA-256 digest; it is signed with PKCS#1 v1.5 padding using
		// the session's private key.
		return _cryptoProvider.SignHash(hash, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
	}

	public Task<CloudResult<OneTimeVerificationKey>> CreateKey(string baseId, VerificationKeyUse use, int expirationSeconds = 0)
	{
		// Example: baseId "a b" and expiration 60 give
		// keyUse=<use>&baseKeyId=a%20b&expirationSeconds=60; a blank baseId or a non-positive
		// expiration is left out of the query.
		var query = $"keyUse={use}";
		if (!string.IsNullOrWhiteSpace(baseId))
			query += "&baseKeyId=" + Uri.EscapeDataString(baseId);

		if (expirationSeconds > 0)
			query += $"&expirationSeconds={expirationSeconds}";

		return Api.POST<OneTimeVerificationKey>($"users/{CurrentUserID}/onetimekeys?{query}");
	}

	public async Task<CloudResult<bool>> CheckContact(CheckContactData data)
	{
		var result = await Api.POST($"users/{data.OwnerId}/checkContact", data).ConfigureAwait(false);
		// Only a 200 status yields true; any other status yields false and carries the response
		// content along.
		if (result.State == HttpStatusCode.OK)
			return new CloudResult<bool>(true, result.State, result.Headers, result.RequestAttempts);

		return new CloudResult<bool>(false, result.State, result.Headers, result.RequestAttempts, result.Content);
	}

	public Task<CloudResult<TOTP_Key>> InitializeTOTP()
	{
		return Api.POST<TOTP_Key>($"users/{CurrentUserID}/totp");
	}

	public Task<CloudResult> ActivateTOTP(string code)
	{
		return Api.PATCH($"users/{CurrentUserID}/totp?code={code}");
	}
	public Task<CloudResult> DeactivateTOTP(string code)
	{
		return Api.DELETE($"users/{CurrentUserID}/totp", null, code);
	}

	public async ValueTask EnsureIPAllowed()
	{
		// With no client access key set, the allow-IP request is skipped entirely.
		if (string.IsNullOrEmpty(Api.SecretClientAccessKey)) return;
		await TemporarilyAllowIP().ConfigureAwait(false);
	}

	public Task<CloudResult> TemporarilyAllowIP()
	{
		return Api.POST($"security/allowip");
	}
}
