/*
 * Names a record by its owner id and record id. It is an EntityId with the same value equality, so
 * it can key the session listeners and be compared with == and != .
 */
using MessagePack;

namespace BellaRia.Base;

[MessagePackObject(true)]
public class RecordId : EntityId
{
    [Newtonsoft.Json.JsonConstructor]
    [System.Text.Json.Serialization.JsonConstructor]
    [SerializationConstructor]
    public RecordId(string ownerId, string id) : base(ownerId, id)
    {
    }
}
