/*
 * Batches asset metadata lookups: RunBatch sends all queued hashes in one service call and writes
 * each returned entry into the query whose hash matches its AssetIdentifier.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Elements.Assets;
using Elements.Core;

namespace BellaRia.Base;

public class MetadataBatchQuery<M> : BatchQuery<string, M> where M : class, IAssetMetadata, new()
{
    private AssetInterface assetInterface;

    public MetadataBatchQuery(BellaRiaInterface cloud)
        : base(32, 0.25f)
    {
        assetInterface = cloud.Assets;
    }

    protected override async Task RunBatch(List<QueryResult> batch)
    {
        List<string> hashes = Pool.BorrowList<string>();
        foreach (var item in batch)
        {
            hashes.Add(item.query);
        }
        var response = await assetInterface.GetAssetMetadata<M>(hashes).ConfigureAwait(false);
        Pool.Return(ref hashes);
        // A failed response sets no results, and queries whose hash is not returned are left
        // untouched. With duplicate hashes, only the first matching query receives the entry.
        if (response.IsOK)
        {
            foreach (var metadata in response.Entity)
            {
                var item = batch.FirstOrDefault((q) => q.query == metadata.AssetIdentifier);
                if (item != null)
                {
                    item.result = metadata;
                }
            }
        }
    }
}
