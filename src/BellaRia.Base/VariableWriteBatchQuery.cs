/*
 * Batches cloud variable writes in the same shape as the read batch, but the queued item is the
 * CloudVariable itself and DelaySeconds is 5 rather than 1. RunBatch sends all queued variables
 * through one WriteBatch call and gives each queued write the returned variable whose owner id and
 * path match. On a failed call no write gets a result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Elements.Core;


namespace BellaRia.Base
{
    public class VariableWriteBatchQuery : BatchQuery<CloudVariable, CloudVariable>
    {
        private CloudVariableManager variables;

        public VariableWriteBatchQuery(CloudVariableManager variables) : base(32, 0.25f)
        {
            if (variables == null)
            {
                throw new ArgumentNullException("variables");
            }
            this.variables = variables;
            DelaySeconds = 5f;
        }

        protected override async Task RunBatch(List<QueryResult> batch)
        {
            List<CloudVariable> requests = Pool.BorrowList<CloudVariable>();
            foreach (var item in batch)
            {
                requests.Add(item.query);
            }
            CloudResult<List<CloudVariable>> cloudResult = await variables.WriteBatch(requests).ConfigureAwait(continueOnCapturedContext: false);
            Pool.Return(ref requests);
            if (!cloudResult.IsOK)
            {
                return;
            }
            foreach (var result in cloudResult.Entity)
            {
                // A queued write with no matching returned variable, or a later duplicate of the
                // same owner and path, is left without a result.
                QueryResult query = batch.FirstOrDefault((QueryResult q) => q.query.VariableOwnerId == result.VariableOwnerId && q.query.Path == result.Path);
                if (query != null)
                {
                    query.result = result;
                }
            }
        }
    }
}
