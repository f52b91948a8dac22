/*
 * The least a record offers to generic code: the owner and the record id, which together name it.
 */
namespace BellaRia.Base;

public interface IRecord
{
    public string OwnerId { get; }

    public string RecordId { get; }
}
