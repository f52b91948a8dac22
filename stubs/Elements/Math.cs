// Stands in for the maker's library (Elements.Core): math and random helpers.
namespace Elements.Core;

public static class MathX
{
	public static int Min(int a, int b) => a < b ? a : b;

	public static int Max(int a, int b) => a > b ? a : b;

	public static DateTime Min(DateTime a, DateTime b) => a < b ? a : b;

	public static DateTime Max(DateTime a, DateTime b) => a > b ? a : b;

	/// <summary>Limits value to [min, max]; min wins when the range is empty.</summary>
	public static long Clamp(long value, long min, long max) => value > max ? Math.Max(max, min) : value < min ? min : value;
}

public static class RandomX
{
	private const string LettersAndDigitsChars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

	/// <summary>A random string of ASCII letters and digits (not for secrets).</summary>
	public static string LettersAndDigits(int length) => new(Random.Shared.GetItems<char>(LettersAndDigitsChars, length));
}
