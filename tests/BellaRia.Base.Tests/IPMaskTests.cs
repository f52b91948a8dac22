/*
 * Checks how IPMask is built from prefix lengths and how the Canonicalize extension masks
 * addresses with PRIVACY_MASK. A single prefix length builds both an IPv4 mask, capped at 32 bits,
 * and a 16-byte IPv6 mask; lengths out of range throw. Canonicalize keeps private and link-local
 * addresses whole, also in IPv4-mapped form, and shortens public ones.
 */
using System.Net;
using Xunit;

namespace BellaRia.Base.Tests;

public class IPMaskTests
{
	[Theory]
	[InlineData(20, "FF-FF-F0-00")]
	[InlineData(32, "FF-FF-FF-FF")]
	[InlineData(40, "FF-FF-FF-FF")] // single-length form caps IPv4 at 32
	[InlineData(1, "80-00-00-00")]
	public void PrefixLength_FillsWholeThenPartialThenZeroBytes(int prefix, string v4)
	{
		var mask = new IPMask((byte)prefix);
		// A prefix sets that many leading one bits: 20 gives two full bytes, then F0 for the
		// remaining four bits, then a zero byte.
		Assert.Equal(v4, BitConverter.ToString(mask.BytesV4));
		Assert.Equal(16, mask.BytesV6.Length);
		// The IPv6 mask holds the same number of one bits, capped at 128.
		Assert.Equal(Math.Min(prefix, 128), mask.BytesV6.Sum(b => System.Numerics.BitOperations.PopCount(b)));
	}

	[Theory]
	[InlineData(0, 64)]
	[InlineData(33, 64)]
	[InlineData(24, 0)]
	[InlineData(24, 129)]
	[InlineData(0, null)]   // single-length form
	[InlineData(129, null)]
	public void BadPrefixLength_Throws(int v4, int? v6)
	{
		// With two lengths, IPv4 must be 1 to 32 and IPv6 1 to 128. The single form accepts 40 but
		// refuses 0 and 129.
		Assert.Throws<ArgumentOutOfRangeException>(() => v6 is { } l6 ? new IPMask((byte)v4, (byte)l6) : new IPMask((byte)v4));
	}

	[Theory]
	[InlineData("10.1.2.3", "10.1.2.3")]
	[InlineData("172.16.5.5", "172.16.5.5")]
	[InlineData("172.32.5.5", "172.32.5.0")]         // just outside 172.16/12
	[InlineData("192.168.1.9", "192.168.1.9")]
	[InlineData("169.254.1.1", "169.254.1.1")]       // link-local
	[InlineData("8.8.4.4", "8.8.4.0")]               // public
	[InlineData("::ffff:10.0.0.1", "10.0.0.1")]      // mapped private
	[InlineData("::ffff:8.8.4.4", "8.8.4.0")]        // mapped public
	[InlineData("::ffff:169.254.1.1", "169.254.1.1")] // mapped link-local: same result as plain form
	[InlineData("fe80::1234", "fe80::1234")]
	[InlineData("2001:db8:abcd:ef01::1", "2001:db8:ab00::")]
	public void Canonicalize_KeepsLocalWholeAndMasksPublic(string ip, string expected)
	{
		// Mapped addresses come back in plain IPv4 form. In these rows, a public IPv4 address
		// keeps its first three bytes and the public IPv6 example keeps its first five.
		Assert.Equal(IPAddress.Parse(expected), IPAddress.Parse(ip).Canonicalize(IPMask.PRIVACY_MASK));
	}
}
