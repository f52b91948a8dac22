/*
 * Classifies addresses as link-local or private and cuts public ones down to a prefix with an
 * IPMask. IPv4-mapped IPv6 addresses are turned into plain IPv4 first, so both forms give the same
 * result.
 */
using System.Net;
using System.Net.Sockets;

namespace BellaRia.Base;

public static class IPAddressExtensions
{
    public static bool IsLinkLocal(this IPAddress ipAddress)
    {
        if (ipAddress.IsIPv4MappedToIPv6)
            return IsLinkLocal(ipAddress.MapToIPv4());

        if (ipAddress.AddressFamily == AddressFamily.InterNetworkV6)
            return ipAddress.IsIPv6LinkLocal;

        var bytes = ipAddress.GetAddressBytes();
        return
            bytes[0] == 0xA9 &&
            bytes[1] == 0xFE;
    }

    public static bool IsPrivate(this IPAddress ipAddress)
    {
        if (ipAddress.IsIPv4MappedToIPv6)
            return IsPrivate(ipAddress.MapToIPv4());

        if (ipAddress.AddressFamily == AddressFamily.InterNetworkV6)
            return ipAddress.IsIPv6UniqueLocal;

        var bytes = ipAddress.GetAddressBytes();
        // Masking the second byte with 0xF0 keeps only its high four bits, so the test matches
        // second bytes 16 through 31.
        return
            bytes[0] == 10 || // 10.*
            (bytes[0] == 172 && (bytes[1] & 0xF0) == 16) || // 172.16-31.*
            (bytes[0] == 192 && bytes[1] == 168);
    }

    public static IPAddress Canonicalize(this IPAddress ipAddress)
    {
        if (ipAddress.IsIPv4MappedToIPv6)
            return ipAddress.MapToIPv4();
        return ipAddress;
    }

    /// <summary>
    /// Private and link-local addresses are returned whole, and all others keep only the mask's
    /// prefix.
    /// </summary>
    public static IPAddress Canonicalize(this IPAddress ipAddress, IPMask mask)
    {
        if (ipAddress.IsLinkLocal() || ipAddress.IsPrivate())
            return ipAddress.Canonicalize();
        return ipAddress.Canonicalize().Mask(mask);
    }

    public static IPAddress Mask(this IPAddress ipAddress, IPMask mask)
    {
        var maskBytes = ipAddress.AddressFamily == AddressFamily.InterNetwork ? mask.BytesV4 : mask.BytesV6;
        var ipBytes = ipAddress.GetAddressBytes();
        var maskedBytes = new byte[ipBytes.Length];
        for (int i = 0; i < ipBytes.Length; i++)
        {
            maskedBytes[i] = (byte) (ipBytes[i] & maskBytes[i]);
        }
        return new IPAddress(maskedBytes);
    }
}
