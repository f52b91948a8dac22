/*
 * Collects cloud variable read requests into batches and resolves each batch with one
 * CloudVariableManager.ReadBatch call. RunBatch copies every queued request into a pooled list,
 * sends it, and returns the list to the pool. It then gives each returned result to the queued
 * query with the same owner id and path. When the cloud call fails, it returns without setting any
 * query's result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Elements.Core;


namespace BellaRia.Base
{
    public class VariableReadBatchQuery : BatchQuery<VariableReadRequest, VariableReadResult<CloudVariable, CloudVariableDefinition>>
    {
        private CloudVariableManager variables;

        public VariableReadBatchQuery(CloudVariableManager variables) : base(VariableReadRequest.MAX_BATCH_SIZE, 0.25f)
        {
            if (variables == null)
            {
                throw new ArgumentNullException("variables");
            }
            this.variables = variables;
            DelaySeconds = 1f;
        }

        protected override async Task RunBatch(List<QueryResult> batch)
        {
            List<VariableReadRequest> requests = Pool.BorrowList<VariableReadRequest>();
            foreach (var item in batch)
            {
                requests.Add(item.query);
            }
            CloudResult<List<VariableReadResult<CloudVariable, CloudVariableDefinition>>> cloudResult = await variables.ReadBatch(requests).ConfigureAwait(continueOnCapturedContext: false);
            Pool.Return(ref requests);
            if (!cloudResult.IsOK)
            {
                return;
            }
            foreach (var result in cloudResult.Entity)
            {
                // FirstOrDefault matches only the first query with a given owner and path, so a
                // duplicate request queued in the same batch receives no result, and a query with
                // no matching result keeps none.
                QueryResult query = batch.FirstOrDefault((QueryResult q) => q.query.OwnerId == result.Variable.VariableOwnerId && q.query.Path == result.Variable.Path);
                if (query != null)
                {
                    query.result = result;
                }
            }
        }
    }
}
