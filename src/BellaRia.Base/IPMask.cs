/*
 * Holds a network-prefix mask as byte arrays for both IPv4 and IPv6. The mask is either built from
 * prefix lengths or given directly, and IPAddressExtensions.Mask applies it.
 */
using System;

namespace BellaRia.Base;

/// <summary>
/// A prefix mask, for taking the prefix and rounding off the suffix
/// </summary>
public readonly struct IPMask
{
    /// <summary>
    /// SECURITY_MASK keeps the full IPv4 address and the first 56 bits of IPv6. PRIVACY_MASK keeps
    /// a /24 for IPv4 and a /40 for IPv6.
    /// </summary>
    public static readonly IPMask
        SECURITY_MASK = new IPMask(32, 56),
        PRIVACY_MASK = new IPMask(24, 40);

    public byte[] BytesV4 { get; }

    public byte[] BytesV6 { get; }

    /// <param name="bytesV4">Four bytes (IPV4 specification is four bytes).</param>
    public IPMask(byte[] bytesV4, byte[] bytesV6)
    {
        // The arrays are stored as given, after only their lengths are checked.
        ArgumentOutOfRangeException.ThrowIfNotEqual(bytesV4.Length, 4);
        ArgumentOutOfRangeException.ThrowIfNotEqual(bytesV6.Length, 16);
        BytesV4 = bytesV4;
        BytesV6 = bytesV6;
    }

    public IPMask(byte prefixLengthV4, byte prefixLengthV6)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(prefixLengthV4, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(prefixLengthV4, 32);
        ArgumentOutOfRangeException.ThrowIfLessThan(prefixLengthV6, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(prefixLengthV6, 128);
        BytesV4 = PrefixLengthToBytes(prefixLengthV4, 4);
        BytesV6 = PrefixLengthToBytes(prefixLengthV6, 16);
    }

    public IPMask(byte prefixLength)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(prefixLength, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(prefixLength, 128);
        BytesV4 = PrefixLengthToBytes(Math.Min(prefixLength, (byte) 32), 4);
        BytesV6 = PrefixLengthToBytes(prefixLength, 16);
    }

    /// <summary>
    /// Fills whole 0xFF bytes while 8 or more bits remain, then one partial byte, then zeros.
    /// Example: 20 bits over 4 bytes gives FF, FF, F0, 00, because the third byte is ~(0xFF
    /// &gt;&gt; 4) and each later byte is ~(0xFF &gt;&gt; 0), which is 0.
    /// </summary>
    internal static byte[] PrefixLengthToBytes(byte prefixLength, byte byteCount)
    {
        ArgumentOutOfRangeException.ThrowIfGreaterThan(prefixLength, byteCount * 8);
        var bytes = new byte[byteCount];
        for (int i = 0; i < byteCount; ++i)
        {
            if (prefixLength >= 8)
            {
                bytes[i] = 0xFF;
                prefixLength -= 8;
            }
            else
            {
                bytes[i] = (byte)(~(0xFF >> prefixLength)); // ~ is necessary to flip the bit endianness, since MSB goes first
                prefixLength = 0;
            }
        }
        return bytes;
    }
}
