/*
 * The branding and deployment data of one cloud platform that the client logic reads: names, the
 * well-known user and group ids, the URI schemes of its links, favourite-variable paths and record
 * links. PlatformProfile implements it.
 */
namespace BellaRia.Base;

public interface IPlatformProfile
{
    public string Name { get; }

    public string ShortNamePrefix { get; }

    public string Abbreviation { get; }

    public string Domain { get; }

    public string GroupId { get; }

    public string TeamGroupId { get; }

    public string ComputeGroupId { get; }

    public string AppUsername { get; }

    public string AppUserId { get; }

    public string DevBotUsername { get; }

    public string DevBotUserId { get; }

    public string AuthScheme { get; }

    public string AppScheme { get; }

    public string DBScheme { get; }

    public string SessionScheme { get; }

    public string RecordScheme { get; }

    public string UserSessionScheme { get; }

    public string FavoriteVariable(FavoriteEntity entity);

    public Uri GetRecordUri(IRecord record);
}
