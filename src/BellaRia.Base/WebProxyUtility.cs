/*
 * Builds a WebProxy from a ProxyConfig. It can fill in the address and bypass list from the .NET
 * default proxy and, on Windows, from the current user's Internet Settings registry key.
 * CreateProxy drives the flow: it checks the BELLARIA_NO_PROXY switch, hydrates the config,
 * validates it and normalizes the address to an http URL. It then applies bypass domains,
 * credentials and local bypass. Registry values are parsed through RegistryProxyConfiguration and
 * GetDomainFromProxyOverride, and TestProxy sends one request through a built proxy.
 */
using System.Diagnostics.CodeAnalysis;
using Elements.Core;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.Win32;
using Microsoft.AspNetCore.SignalR.Client;
using static BellaRia.Base.ProxyConfig;
using Microsoft.AspNetCore.Http.Connections.Client;

namespace BellaRia.Base;

public class WebProxyUtility
{
    public const string BELLARIA_NO_PROXY = "BELLARIA_NO_PROXY";



    /// <summary>
    /// Maps CredentialStore to an ICredentials. A username and password are used only with
    /// UsernamePassword and are otherwise ignored with a warning. An unknown credential type
    /// throws.
    /// </summary>
    private static ICredentials SetupCredentials(ProxyConfig config)
    {
            if (config.CredentialStore != CredentialType.UsernamePassword
                && !string.IsNullOrEmpty(config.Username)
                && !string.IsNullOrEmpty(config.Password))
            {
                UniLog.Warning("A username and password was provided but credential store is not set to \"UsernamePassword\", the provided Username and Password will be ignored. If this is intentional, please omit the username & password values or set Credential store to \"UsernamePassword\"");
            }

            return config.CredentialStore switch
            {
                CredentialType.DefaultCredentials => CredentialCache.DefaultCredentials,
                CredentialType.DefaultNetworkCredentials => CredentialCache.DefaultNetworkCredentials,
                CredentialType.Kerberos => new CredentialCache { { config.Address, "Kerberos", CredentialCache.DefaultNetworkCredentials } },
                CredentialType.UsernamePassword => new NetworkCredential(config.Username, config.Password),
                _ => throw new Exception($"Unsupported credential type for Proxy initialization: {config.CredentialStore}"),
            };
    }

    public static WebProxy? CreateProxy(ProxyConfig config, IPlatformProfile profile = null)
    {

        if (config is null)
        {
            return null;
        }

        //ALWAYS DISABLE PROXIES FOR LOCALHOST TESTING
        var noProxy = Environment.GetEnvironmentVariable(BELLARIA_NO_PROXY);
        // Any non-empty value other than "false" in any casing disables proxies, so "0" or "no"
        // also disable them.
        if (!string.IsNullOrEmpty(noProxy) && !string.Equals(noProxy, "false", StringComparison.OrdinalIgnoreCase))
        {
            UniLog.Warning("Disabling proxy due to BELLARIA_NO_PROXY set in ENV, delete/set to false to re-enable proxies.");
            return null;
        }

        // Validation runs after hydration, so it judges the auto-detected address and bypass list
        // rather than only the values passed in.
        config = HydrateProxyConfiguration(config);

        if (config is null || !config.IsValid)
        {
            UniLog.Log("Invalid proxy configuration, aborting Setup");
            return null;
        }

        //final check to make sure we have valid URLs beofre constructing webproxy
        if (!config.Address.IsAbsoluteUri || !IsValidProxyScheme(config.Address.Scheme))
        {
            // An address that is relative or lacks an http or https scheme is rebuilt through its
            // string form; one already starting with "http" is left as it is.
            config.Address = MakeAbsolouteProxyAddress(config.Address);
        }

        var proxy = new WebProxy(config.Address);

        //Add Proxy Bypasses.
        if (config.BypassDomains != null && config.BypassDomains.Count > 0)
        {
            proxy.BypassList = config.BypassDomains.Where(domain => !string.IsNullOrEmpty(domain)).ToArray();
        }



        // Credentials are built after the address is normalized because the Kerberos case keys its
        // CredentialCache entry on config.Address.
        proxy.Credentials = SetupCredentials(config);

        proxy.BypassProxyOnLocal = config.LocalBypass;

        UniLog.Log($"Final Proxy url: {config.Address}");

        return proxy;
    }

    private static bool IsValidProxyScheme(string scheme)
    {
        return scheme == "http" || scheme == "https";
    }

    /// <summary>
    /// Goes through the string form, so a relative URI becomes absolute by gaining an http scheme.
    /// </summary>
    public static Uri MakeAbsolouteProxyAddress(Uri uri)
    {
        return new Uri(MakeAbsolouteProxyAddress(uri.ToString()), UriKind.Absolute);
    }

    public static string MakeAbsolouteProxyAddress(string str)
    {
        if (str.StartsWith("http") ||
            str.StartsWith("https"))
        {
            return str;
        }
        return "http://" + str;
    }

    /// <summary>
    /// Runs only when ShouldUseAutoDetect is set, and it modifies and returns the same config
    /// object. Values from the .NET default proxy are applied first. On Windows, any registry
    /// address or bypass list then overwrites them, so the registry wins where both are present.
    /// </summary>
    private static ProxyConfig HydrateProxyConfiguration(ProxyConfig initialConfig)
    {
        if (initialConfig.ShouldUseAutoDetect)
        {
           UniLog.Log("Auto-detecting Proxy Configuration");
            initialConfig = GenerateProxySettingsFromDefaultWebProxy(initialConfig);

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                UniLog.Log("Generating Proxy Configuration from Registry");
                var proxyRegistryConfig = GenerateProxyConfigFromRegistry(GetProxyConfigFromRegistry());
                UniLog.Log($"Fetched Proxy Configuration from Registry: {proxyRegistryConfig}");

                if (proxyRegistryConfig != null)
                {
                    if (proxyRegistryConfig.Address != null) // Overwrite if it exist in the registry
                    {
                        initialConfig.Address = proxyRegistryConfig.Address;
                    }

                    if (proxyRegistryConfig.BypassDomains != null)
                    {
                        initialConfig.BypassDomains = proxyRegistryConfig.BypassDomains;
                    }
                }
            }
        }

        return initialConfig;
    }

    /// <summary>
    /// Only a default proxy that is a WebProxy is used. Its address replaces the config's only when
    /// non-null. Its bypass list, minus empty entries, always replaces the config's list, even when
    /// it is empty.
    /// </summary>
    private static ProxyConfig GenerateProxySettingsFromDefaultWebProxy(ProxyConfig initialConfig)
    {
        var webRequestDefaultProxy = WebRequest.DefaultWebProxy;

        if (webRequestDefaultProxy is not null &&
            webRequestDefaultProxy is WebProxy urlBasedWebRequestDefaultProxy)
        {
            UniLog.Log("Retrieving Proxy info from .NET Default Proxy");
            if (urlBasedWebRequestDefaultProxy.Address != null)
            {
                initialConfig.Address = urlBasedWebRequestDefaultProxy.Address;
                UniLog.Log($"Overwriting Proxy address with .NET Defaults. {initialConfig.Address}");
            }

            initialConfig.BypassDomains = new List<string>(urlBasedWebRequestDefaultProxy.BypassList.Where(domain => !string.IsNullOrEmpty(domain)));

            return initialConfig;
        }

        return initialConfig;
    }

    private static RegistryProxyConfiguration? GetProxyConfigFromRegistry()
    {
        try
        {
            // A missing key leaves both values null through the null-conditional calls.
            using var internetSettingsKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default).OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Internet Settings\\");

            var proxyServer = internetSettingsKey?.GetValue("ProxyServer")?.ToString();
            var proxyOverride = internetSettingsKey?.GetValue("ProxyOverride")?.ToString();

            // Without a proxy server there is no registry configuration, whatever the overrides
            // say.
            if (string.IsNullOrEmpty(proxyServer))
            {
                return null;
            }

            return RegistryProxyConfiguration.From(proxyServer, proxyOverride);
        }
        catch (Exception e)
        {
            // Any failure is logged and treated as no registry configuration, including the
            // FormatException that From throws for an unparsable address.
            UniLog.Log("Error getting Proxy configuration from Registry: " + e.Message);
            return null;
        }
    }

    /// <summary>
    /// Returns null when no registry values were found. Otherwise it copies the server address and
    /// turns each semicolon-separated override into a bypass domain. It keeps only non-empty
    /// results that parse as a relative or absolute URI.
    /// </summary>
    public static ProxyConfig GenerateProxyConfigFromRegistry(RegistryProxyConfiguration? registryValues)
    {
        var proxyConfig = new ProxyConfig();

        if (!registryValues.HasValue)
        {
            return null;
        }
        if (registryValues.Value.ProxyServer != null)
        {
            proxyConfig.Address = registryValues.Value.ProxyServer;
        }
        if (!string.IsNullOrEmpty(registryValues.Value.ProxyOverride))
        {
            var proxyOverrides = registryValues.Value.ProxyOverride.Split(';');
            foreach (var proxyOverride in proxyOverrides)
            {
                var domain = GetDomainFromProxyOverride(proxyOverride);
                if (!string.IsNullOrEmpty(domain) && Uri.TryCreate(domain, UriKind.RelativeOrAbsolute, out _))
                {
                    proxyConfig.BypassDomains.Add(domain);
                }
            }
        }

        return proxyConfig;
    }

    /// <summary>
    /// An entry containing both '&lt;' and '&gt;' yields null. Otherwise the last non-empty piece
    /// between '*' characters is kept, with leading dots and surrounding spaces removed. For
    /// example, "*.example.com" gives "example.com", "10.1.*" gives "10.1.", and "*" gives an empty
    /// string that the caller drops.
    /// </summary>
    private static string GetDomainFromProxyOverride(string proxyOverride)
    {
        if (proxyOverride.Contains('<') && proxyOverride.Contains('>'))
        {
            return null;
        }

        var parts = proxyOverride.Split('*');

        string rightMostNonWildcardPart = "";

        for (int i = parts.Length - 1; i > -1; i--)
        {
            if (parts[i].Length > 0)
            {
                rightMostNonWildcardPart = parts[i];
                break;
            }
        }

        // Dots are trimmed before whitespace, so " .example.com" keeps its dot.
        rightMostNonWildcardPart = rightMostNonWildcardPart
            .TrimStart('.');

        return rightMostNonWildcardPart.Trim();
    }

    /// <summary>
    /// Sends one GET through the proxy, either to the fixed default host or to the profile's Domain
    /// when a profile is given. It returns true when a response arrives whose status is not 305
    /// UseProxy; request failures surface as exceptions from GetAsync.
    /// </summary>
    public static async Task<bool> TestProxy(WebProxy proxy, IPlatformProfile profile = null)
    {
        var uri = profile is null ? new Uri("http://google.com") : new Uri("http://" + profile?.Domain);
        using var httpClientHandler = new HttpClientHandler
        {
            Proxy = proxy
        };
        using var client = new HttpClient(httpClientHandler);
        using var response = await client.GetAsync(uri);

        return response is not null and { StatusCode: not HttpStatusCode.UseProxy };
    }


}
