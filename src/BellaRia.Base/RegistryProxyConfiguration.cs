/*
 * Holds a proxy server address and an override string taken from the registry, with From turning a
 * raw address string into an absolute Uri.
 */
using System;

namespace BellaRia.Base;

public readonly struct RegistryProxyConfiguration
{
    public readonly string ProxyOverride;
    public readonly Uri ProxyServer;

    public RegistryProxyConfiguration(Uri proxyServer, string proxyOverride)
    {
        ProxyOverride = proxyOverride ?? string.Empty;
        ProxyServer = proxyServer;
    }

    public static RegistryProxyConfiguration From(string proxyServer = "", string proxyOverride = "")
    {
        if (proxyServer == null)
        {
            throw new ArgumentNullException(nameof(proxyServer));
        }

        if (Uri.TryCreate(WebProxyUtility.MakeAbsolouteProxyAddress(proxyServer), UriKind.Absolute, out var proxyServerUri))
        {
            return new RegistryProxyConfiguration(proxyServerUri, proxyOverride);
        }

        throw new FormatException("Invalid proxy server address");
    }
}
