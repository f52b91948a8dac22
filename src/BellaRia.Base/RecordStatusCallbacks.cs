/*
 * The progress callbacks of storing one migrated record: an asset was found to need uploading,
 * bytes were uploaded, an asset finished uploading, an asset is missing at the source, and the
 * migration of a record (by id) started or finished. Any of them may be left null.
 */
using System;

namespace BellaRia.Base
{
    public class RecordStatusCallbacks
    {
        public Action<AssetDiff> AssetToUploadAdded { get; set; }

        public Action<long> BytesUploaded { get; set; }

        public Action AssetUploaded { get; set; }

        public Action<string> AssetMissing { get; set; }

        public Action<string> MigrationStarted { get; set; }

        public Action<string> MigrationFinished { get; set; }
    }
}
