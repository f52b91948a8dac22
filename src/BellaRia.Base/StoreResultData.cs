/*
 * The outcome of storing one record in an account data store, with the error text when it failed.
 */
namespace BellaRia.Base
{
    public readonly struct StoreResultData
    {
        public readonly RecordStoreResult result;
        public readonly string error;

        public StoreResultData(RecordStoreResult result, string error)
        {
            this.result = result;
            this.error = error;
        }
    }
}
