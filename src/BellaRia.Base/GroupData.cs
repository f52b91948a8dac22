/*
 * A group read from an account data store, together with the group's storage.
 */
namespace BellaRia.Base
{
    public readonly struct GroupData
    {
        public readonly Group group;
        public readonly Storage storage;

        public GroupData(Group group, Storage storage)
        {
            this.group = group;
            this.storage = storage;
        }
    }
}
