/*
 * The legacy Patreon data carried with a migrated user (MigratedUserData.PatreonData). No member of
 * it is read or written in this library.
 */
namespace BellaRia.Base;

public class LegacyUserPatreonData
{
}
