/*
 * Where the bytes of an asset to upload come from. Here that is a URL the asset can be read from;
 * a Uri converts to it explicitly.
 */
using System;

namespace BellaRia.Base;

public class AssetData
{
    public Uri URL { get; }

    private AssetData(Uri url)
    {
        URL = url;
    }

    /// <summary>
    /// A null Uri converts to null.
    /// </summary>
    public static explicit operator AssetData(Uri url) => url == null ? null : new AssetData(url);
}
