/*
 * A group member read from an account data store, together with the member's storage in the
 * group.
 */
namespace BellaRia.Base
{
    public readonly struct MemberData
    {
        public readonly Member member;
        public readonly Storage storage;

        public MemberData(Member member, Storage storage)
        {
            this.member = member;
            this.storage = storage;
        }
    }
}
