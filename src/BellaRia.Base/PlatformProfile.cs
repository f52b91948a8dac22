/*
 * Describes one branded deployment of the service and turns its names into links. The name-based
 * constructor derives domains, group and user IDs and link schemes from three strings, while
 * deserialized profiles carry these values as stored. The Get*Uri methods build record, inventory
 * and session links from those fields. IsValidRecordUri gates ExtractRecordID and
 * ExtractRecordPath, which parse the same shapes back. A static list holds profiles loaded from
 * disk by LoadLegacyProfiles and is replaced wholesale on each load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Web;
using Elements.Core;
using Renderite.Shared;

namespace BellaRia.Base;

public class PlatformProfile : IPlatformProfile
{
    /// <summary>
    /// Query key that marks a record link as linked; the extract methods set isLinked when its
    /// value is true in any letter case.
    /// </summary>
    public const string LINKED_RECORD_KEY = "linked";

    public static readonly IPlatformProfile RESONITE = new PlatformProfile("Resonite", "Res", "RVR");
    /// <summary>
    /// The object initializer runs after the constructor, so only the properties listed here are
    /// replaced; GroupId, the other user names and IDs, and every link scheme still derive from the
    /// constructor arguments.
    /// </summary>
    public static readonly IPlatformProfile DURIAN = new PlatformProfile("Everion", "Ever", "EVR")
    {
        Name = "Durian",
        ShortNamePrefix = "Duri",
        Abbreviation = "DUR",
        PoliciesPage = "https://dorvovo.example/",
        GitHubProfile = "DorvoVo",
        GitHubIssuesRepository = "DurianPrelaunch",
        AppUsername = "Durian",
        AppUserId = "U-Durian",
        WebRecordEndpoint = "https://everion-api.example/open/world",
		WebSessionEndpoint = "https://everion-api.example/open/session",
        Email = "hello@durian.example",
        DiscordInviteUrl = "discord.gg/NotApplicable"
    };
    private static List<IPlatformProfile> _legacyProfiles = [];

    public static IEnumerable<IPlatformProfile> LegacyProfiles => _legacyProfiles;

    /// <summary>
    /// Clears the list first, so a new load discards earlier profiles even if it then fails. Only
    /// files directly in path with the .platformProfile extension are read. A file that fails to
    /// read or parse is logged and skipped, while a missing directory throws from EnumerateFiles
    /// after the list is already empty.
    /// </summary>
    public static void LoadLegacyProfiles(string path)
    {
        _legacyProfiles = [];
     
        foreach (var filePath in Directory.EnumerateFiles(path, "*.platformProfile"))
        {
            try {
                var json = File.ReadAllText(filePath);
                // Deserialization goes through the parameterless constructor, so nothing is
                // derived: any property absent from the file stays null.
                var platformProfile = JsonSerializer.Deserialize<PlatformProfile>(json);
                _legacyProfiles.Add(platformProfile);
            }
            catch (Exception ex) {
                UniLog.Warning($"Exception loading legacy profile: {filePath}\n{ex}");
            }
        }
    }

    [JsonPropertyName("name")]
    public string Name { get; set; }

    [JsonPropertyName("shortNamePrefix")]
    public string ShortNamePrefix { get; set; }

    [JsonPropertyName("abbreviation")]
    public string Abbreviation { get; set; }

    [JsonPropertyName("domain")]
    public string Domain { get; set; }

    [JsonPropertyName("wiki")]
    public string Wiki { get; set; }

    [JsonPropertyName("moderationURL")]
    public string ModerationUrl { get; set; }

    [JsonPropertyName("supportURL")]
    public string SupportUrl { get; set; }

    [JsonPropertyName("policiesPage")]
    public string PoliciesPage { get; set; }

    [JsonPropertyName("studioNameShort")]
    public string StudioNameShort { get; set; }

    [JsonPropertyName("studioNameLong")]
    public string StudioNameLong { get; set; }

    [JsonPropertyName("email")]
    public string Email { get; set; }

    [JsonPropertyName("discordInviteURL")]
    public string DiscordInviteUrl { get; set; }

    [JsonPropertyName("patreonURL")]
    public string PatreonUrl { get; set; }

    [JsonPropertyName("gitHubProfile")]
    public string GitHubProfile { get; set; }

    [JsonPropertyName("gitHubIssuesRepository")]
    public string GitHubIssuesRepository { get; set; }

    [JsonPropertyName("webRecordEndpoint")]
    public string WebRecordEndpoint { get; set; }

	[JsonPropertyName("webSessionEndpoint")]
	public string WebSessionEndpoint { get; set;}

    [JsonPropertyName("groupId")]
    public string GroupId { get; set; }

    [JsonPropertyName("teamGroupId")]
    public string TeamGroupId { get; set; }

    [JsonPropertyName("computeGroupId")]
    public string ComputeGroupId { get; set; }

    [JsonPropertyName("networkGroupId")]
    public string NetworkGroupId { get; set; }

    [JsonPropertyName("appUsername")]
    public string AppUsername { get; set; }

    [JsonPropertyName("devBotUsername")]
    public string DevBotUsername { get; set; }

    [JsonPropertyName("computeUsername")]
    public string ComputeUsername { get; set;}

	[JsonPropertyName("networkUsername")]
	public string NetworkUsername { get; set;}

    [JsonPropertyName("appUserId")]
    public string AppUserId { get; set; }

    [JsonPropertyName("devBotUserId")]
    public string DevBotUserId { get; set; }

    [JsonPropertyName("computeUserId")]
    public string ComputeUserId { get; set;}

	[JsonPropertyName("networkUserId")]
	public string NetworkUserId { get; set;}

    [JsonPropertyName("authScheme")]
    public string AuthScheme { get; set; }

    [JsonPropertyName("appScheme")]
    public string AppScheme { get; set; }

    [JsonPropertyName("dbScheme")]
    public string DBScheme { get; set; }

    [JsonPropertyName("sessionScheme")]
    public string SessionScheme { get; set; }

    [JsonPropertyName("recordScheme")]
    public string RecordScheme { get; set; }

    [JsonPropertyName("userSessionScheme")]
    public string UserSessionScheme { get; set; }

    [JsonIgnore]
    public string BaseInventoryUrl => RecordScheme + ":///" + GroupId + "/Inventory/";

    public string SteamAppId     => "STEAM_APP_ID";
    public long   DiscordAppId   => 0L;

    public PlatformProfile()
    {
    }

    /// <summary>
    /// Derives every other field from the three arguments. Example: name "My Platform" and prefix
    /// "MyP" give the path token myplatform for the domain and invite links, GroupId G-My Platform
    /// with the space kept, AppUserId U-My Platform, RecordScheme myprec and SessionScheme
    /// mypsession. The prefix is lower-cased for the schemes because Uri.Scheme is always lower
    /// case and IsValidRecordUri compares it exactly.
    /// </summary>
    public PlatformProfile(string name, string shortNamePrefix, string abbreviation)
    {
        Name = name;
        ShortNamePrefix = shortNamePrefix;
        Abbreviation = abbreviation;

        var namePath = name.Replace(" ", "").ToLower();

        Domain = namePath + ".com";
        Wiki = "https://wiki." + Domain;
        Email = "hello@" + Domain;
        ModerationUrl = "moderation." + Domain;
        SupportUrl = "support." + Domain;
        PoliciesPage = "https://policies." + Domain;
        WebRecordEndpoint = "https://go." + Domain + "/record";
        WebSessionEndpoint = "https://go." + Domain + "/session";

        DiscordInviteUrl = "discord.gg/" + namePath;
        PatreonUrl = "https://patreon.com/" + namePath;

        GroupId = "G-" + name;
        TeamGroupId = GroupId + "-Team";
        ComputeGroupId = GroupId + "-Compute";
		NetworkGroupId = GroupId + "-Network";

        AppUsername = name;
        DevBotUsername = name + " DevBot";
        ComputeUsername = name + " Compute";
		NetworkUsername = name + " Network";

        AppUserId = "U-" + name;
        DevBotUserId = AppUserId + "-DevBot";
        ComputeUserId = AppUserId + "-Compute";
		NetworkUserId = AppUserId + "-Network";

        AuthScheme = shortNamePrefix.ToLower();
        AppScheme = name.ToLower();
        DBScheme = shortNamePrefix.ToLower() + "db";
        SessionScheme = shortNamePrefix.ToLower() + "session";
        RecordScheme = shortNamePrefix.ToLower() + "rec";
        UserSessionScheme = shortNamePrefix.ToLower() + "usersession";

        StudioNameLong = "DorvoVo Studios";
        StudioNameShort = "IXDATOR";
    }

    /// <summary>
    /// Indexed by the integer value of FavoriteEntity; a null entry keeps the default name for that
    /// value.
    /// </summary>
    [JsonPropertyName("favoriteVariableOverrides")]
    public string[] FavoriteVariableOverrides { get; set; }

    //overrides in case we want to rename favorite variables
    public string FavoriteVariable(FavoriteEntity entity)
    {
        // Example: with overrides [null, "Home"], the entity whose value is 1 gives GroupId.Home.
        // Value 0, or any value past the array's end, falls back to GroupId.Favorites.<enum name>.
        var enumValue = (int)entity;
        if (FavoriteVariableOverrides != null && enumValue < FavoriteVariableOverrides.Length)
        {
            //null means inherit
            var overrideName = FavoriteVariableOverrides[enumValue];
            if (overrideName != null)
            {
                return GroupId + "." + overrideName;
            }
        }

        return VariablePath($"Favorites.{entity}");
    }

    public string VariablePath(string subpath)
    {
        return GroupId + "." + subpath;
    }

    public Uri GetRecordUri(string ownerId, string recordId)
    {
        // With the triple slash the host is empty, so owner and record become path segments;
        // ExtractRecordID reads them back in that layout.
        return new Uri($"{RecordScheme}:///{ownerId}/{recordId}");
    }

    public Uri GetRecordWebUri(string ownerId, string recordId)
    {
	    // The endpoint is used as given and the ids are inserted unescaped; a result that is not a
	    // valid URI makes the Uri constructor throw.
	    return new Uri($"{WebRecordEndpoint}/{ownerId}/{recordId}");
    }

    public Uri GetRecordUri(RecordId recordId)
    {
        return GetRecordUri(recordId.OwnerId, recordId.Id);
    }

    public Uri GetRecordUri(IRecord record)
    {
        return GetRecordUri(record.OwnerId, record.RecordId);
    }

    public Uri GetRecordWebUri(RecordId recordId)
    {
	    return GetRecordWebUri(recordId.OwnerId, recordId.Id);
    }

    public Uri GetRecordWebUri(IRecord record)
    {
	    return GetRecordWebUri(record.OwnerId, record.RecordId);
    }
    
    public Uri GetInventoryItemUri(string itemPath)
    {
        return new Uri(BaseInventoryUrl + itemPath);
    }

    public Uri GetSpawnObjectUri(string itemPath)
    {
        return new Uri(BaseInventoryUrl + "SpawnObjects/" + itemPath);
    }

    /// <summary>
    /// recordPath may hold several slash-separated parts; ExtractRecordPath joins them back
    /// together.
    /// </summary>
    public Uri GetRecordPath(string recordPath)
    {
        return new Uri(RecordScheme + ":///" + GroupId + "/" + recordPath);
    }

    /// <summary>
    /// The owner is always this profile's GroupId, unlike the two-argument overload.
    /// </summary>
    public Uri GetRecordUri(string recordId)
    {
        return new Uri($"{RecordScheme}:///{GroupId}/{recordId}");
    }

    public Uri GetSessionUri(string sessionId)
    {
        return new Uri(SessionScheme + ":///" + sessionId);
    }

    public Uri GetSessionWebUri(string sessionId)
    {
	    return new Uri(WebSessionEndpoint + "/" + sessionId);
    }

    public bool ExtractRecordID(Uri recordUri, out string ownerId, out string recordId)
    {
	    // Calls the full overload and discards its linked flag.
	    return ExtractRecordID(recordUri, out ownerId, out recordId, out _);
    }

    public bool ExtractRecordID(Uri recordUri, out string ownerId, out string recordId, out bool isLinked)
    {
        ownerId = null;
		recordId = null;
		isLinked = false;
		
        if (!IsValidRecordUri(recordUri))
        {
            return false;
        }

        if (recordUri.Segments.Length != 3)
        {
            return false;
        }

        ownerId = recordUri.Segments[1];
        if (string.IsNullOrEmpty(ownerId))
        {
            return false;
        }
        // Owner segments carry their trailing slash; this drops it, so U-a/ becomes U-a.
        ownerId = ownerId.Substring(0, ownerId.Length - 1);


        recordId = recordUri.Segments[2];
        if (string.IsNullOrEmpty(recordId))
        {
            return false;
        }

        if (!RecordHelper.IsValidRecordID(recordId))
        {
            return false;
        }

        // ParseQueryString ignores the leading question mark; an absent key yields null, which
        // leaves isLinked false.
        var qs = System.Web.HttpUtility.ParseQueryString(recordUri.Query);
        isLinked = string.Equals(qs[LINKED_RECORD_KEY], "true", StringComparison.InvariantCultureIgnoreCase);
        return true;
    }

    public bool ExtractRecordPath(Uri recordUri, out string ownerId, out string recordPath)
    {
		return ExtractRecordPath(recordUri, out ownerId, out recordPath, out _);
    }

    /// <summary>
    /// Unlike ExtractRecordID, the segment count is not capped and the record part is not
    /// validated.
    /// </summary>
    public bool ExtractRecordPath(Uri recordUri, out string ownerId, out string recordPath, out bool isLinked)
    {
	    ownerId = null;
		recordPath = null;
		isLinked = false;

        if (!IsValidRecordUri(recordUri))
        {
            return false;
        }
        
        ownerId = recordUri.Segments[1];
        if (string.IsNullOrEmpty(ownerId))
        {
            return false;
        }
        ownerId = ownerId.Substring(0, ownerId.Length - 1);

        var path = new System.Text.StringBuilder();
        for (int i = 2; i < recordUri.Segments.Length; i++)
        {
            path.Append(recordUri.Segments[i]);
        }
        recordPath = path.ToString();

        var qs = System.Web.HttpUtility.ParseQueryString(recordUri.Query);
        isLinked = string.Equals(qs[LINKED_RECORD_KEY], "true", StringComparison.InvariantCultureIgnoreCase);
        return true;
    }

    [JsonIgnore]
    public IEnumerable<string> PlatformVariables 
    {
        get
        {
            // Yields the full path of every FavoriteEntity value through FavoriteVariable, so an
            // override replaces its default path and a null or missing entry keeps the default.
            foreach (FavoriteEntity entity in Enum.GetValues(typeof(FavoriteEntity)))
            {
                yield return FavoriteVariable(entity);
            }
        }
    }

    public bool IsPlatformOwnerId(string ownerId)
    {
        // Exact, case-sensitive comparison against the main, team and compute group IDs.
        return ownerId == GroupId
            || ownerId == TeamGroupId
            || ownerId == ComputeGroupId;
    }

    public bool IsValidRecordUri(Uri recordUri)
    {
        if (recordUri == null)
        {
            return false;
        }
        
        // Uri.Scheme is lower case, so this matches only when RecordScheme is lower case too.
        if (recordUri.Scheme != RecordScheme)
        {
            return false;
        }

        var segments = recordUri.Segments;
        // Requires the root plus at least two segments; the extract methods rely on this before
        // reading Segments[1].
        if (segments.Length < 3)
        {
            return false;
        }

        return true;
    }

    public bool IsValidSessionUri(Uri sessionUri)
    {
        if (sessionUri == null)
        {
            return false;
        }

        if (sessionUri.Scheme != SessionScheme)
        {
            return false;
        }

        var segments = sessionUri.Segments;
        if (segments.Length != 2)
        {
            return false;
        }

        var id = segments[1];
        return id.StartsWith("S-");
    }
}
