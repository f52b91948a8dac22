/*
 * Batches record lookups: RunBatch sends all queued ids in one GetRecords call and gives each
 * returned record to the query with the same owner and record id.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Elements.Core;

namespace BellaRia.Base;

public class RecordBatchQuery<R> : BatchQuery<RecordId, R> where R : class, IRecord, new()
{
    private RecordsManager records;

    public RecordBatchQuery(BellaRiaInterface cloud)
        : base(32, 0.25f)
    {
        records = cloud.Records;
    }

    public RecordBatchQuery(RecordsManager records)
        : base(32, 0.25f)
    {
        this.records = records;
    }

    protected override async Task RunBatch(List<QueryResult> batch)
    {
        var idsBorrowed = Pool.BorrowList<RecordId>();
        foreach (var item in batch)
        {
            idsBorrowed.Add(item.query);
        }

        CloudResult<List<R>> response = await records.GetRecords<R>(idsBorrowed).ConfigureAwait(false);
        Pool.Return(ref idsBorrowed);

        // A failed response sets no results. A query is matched only when both OwnerId and Id
        // agree, and with duplicate ids only the first matching query receives the record.
        if (response.IsOK)
        {
            foreach (var record in response.Entity)
            {
                var item = batch.FirstOrDefault((q) => q.query.OwnerId == record.OwnerId && q.query.Id == record.RecordId);
                if (item != null)
                    item.result = record;
            }
        }
    }
}
