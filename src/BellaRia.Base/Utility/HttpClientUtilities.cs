/*
 * Creates HttpClient instances with shared defaults. The handler is either the caller's or a
 * SocketsHttpHandler built from the config and proxy, requests use HTTP/1.1 but may negotiate a
 * higher version, and the given user agent is sent.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using Elements.Core;

namespace BellaRia.Base.Utility;

public static class HttpClientUtilities
{
    public static HttpClient CreateHttpClient(BellaRiaConfig config, ProductInfoHeaderValue userAgent, WebProxy proxy = null, HttpMessageHandler handler = null, TimeSpan? timeOut = null)
    {
        handler ??= CreateDefaultHandler(config, proxy);

        var httpClient = new HttpClient(handler)
        {
            DefaultRequestVersion = HttpVersion.Version11,
            DefaultVersionPolicy = HttpVersionPolicy.RequestVersionOrHigher,
            Timeout = timeOut ?? Timeout.InfiniteTimeSpan
        };

        httpClient.DefaultRequestHeaders.UserAgent.Add(userAgent);

        return httpClient;
    }

    static SocketsHttpHandler CreateDefaultHandler(BellaRiaConfig config, WebProxy proxy)
    {
        var handler = new SocketsHttpHandler
        {
            MaxConnectionsPerServer = 16, //16 is a sane number
            PooledConnectionLifetime = TimeSpan.FromMinutes(15)
        };

        if (proxy != null)
        {
            handler.Proxy = proxy;
            handler.UseProxy = true;
        }

        // Only GZip is enabled; other response encodings are not decompressed.
        if (config.GZip)
        {
            handler.AutomaticDecompression = DecompressionMethods.GZip;
        }

        UniLog.Log($"HttpClient AutomaticDecompression: {handler.AutomaticDecompression}");

        return handler;
    }
}
