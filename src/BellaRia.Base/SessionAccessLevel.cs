/*
 * Session access levels from Private at 0 to Anyone at 5. Friends and FriendsOfFriends alias 2 and
 * 3 but are marked Obsolete with error true, so referencing them fails to compile.
 */
using Elements.Core;
using Elements.Data;

namespace BellaRia.Base;

[DataModelType]
[OldAssembly("BellaRia.Base")]
public enum SessionAccessLevel
{
    Private,
    LAN,

    // Previously Friends
    Contacts,

    // previously FriendsOfFriends
    ContactsPlus,
    RegisteredUsers,
    Anyone,

    [Obsolete("Use Contacts instead.", true)]
    Friends = 2,

    [Obsolete("Use ContactsPlus instead.", true)]
    FriendsOfFriends = 3
}
