// Stands in for the maker's library (Elements.Core): token and password helpers.
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;

namespace Elements.Core;

public static class CryptoHelper
{
	private const string TokenChars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

	// Upper-case letters and digits without the look-alikes 0/O and 1/I/L.
	private const string ReadableTokenChars = "ABCDEFGHJKMNPQRSTUVWXYZ23456789";

	private const int MinPasswordLength = 8;

	/// <summary>A cryptographically random token of the given number of letters and digits.</summary>
	public static string GenerateCryptoToken(int length) => RandomNumberGenerator.GetString(TokenChars, length);

	/// <summary>Like GenerateCryptoToken, but only upper-case letters and digits that cannot be mistaken for one another.</summary>
	public static string GenerateReadableCryptoToken(int length) => RandomNumberGenerator.GetString(ReadableTokenChars, length);

	/// <summary>
	/// Derives a URL-safe token from an id: the SHA-256 hash of the id, or its HMAC-SHA-256 keyed
	/// with the salt when one is given, in unpadded base64url. The same input always gives the same token.
	/// </summary>
	public static string HashIDToToken(string id, string? salt = null)
	{
		ArgumentNullException.ThrowIfNull(id);
		byte[] data = Encoding.UTF8.GetBytes(id);
		byte[] hash = salt is null ? SHA256.HashData(data) : HMACSHA256.HashData(Encoding.UTF8.GetBytes(salt), data);
		return Base64Url.EncodeToString(hash);
	}

	/// <summary>A password is accepted when it has at least 8 characters, at least one letter and at least one digit.</summary>
	public static bool IsValidPassword(string? password)
		=> password is { Length: >= MinPasswordLength } && password.Any(char.IsLetter) && password.Any(char.IsDigit);
}
