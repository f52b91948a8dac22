/*
 * Uploads one record read from an account data store to the cloud by supplying store-specific
 * steps to RecordUploadTaskBase. Asset bytes are read from the source store by signature, and no
 * local files are staged. Before upload, the record's asset URL, thumbnail URL and tags are
 * rewritten from the source platform profile to the cloud's platform. Storing the synced record
 * afterwards does nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using BellaRia.Base;

namespace BellaRia.Base;

/// <summary>
/// Class that syncs files from local account records to the cloud.
/// </summary>
public class AccountDataStoreUploadTask : RecordUploadTaskBase<Record>
{
  private IAccountDataStore source;
  public AccountDataStoreUploadTask(BellaRiaInterface cloud, IAccountDataStore source, Record record) : base(cloud, record, appendMigrationSuffix: false)
  {
    this.source = source;
  }

  protected override async ValueTask<AssetData?> ReadFile(string signature)
  {
    return await source.ReadAsset(signature).ConfigureAwait(false);
  }

  protected override Task<bool> PrepareFilesForUpload(CancellationToken cancellationToken)
  {
    return Task.FromResult(true);
  }

  protected override Task<bool> PrepareRecord(CancellationToken cancelationToken)
  {
    Record.AssetURI = MigrationHelper.MigrateURL(Record.AssetURI, this.source.PlatformProfile, this.Cloud.Platform);
    Record.ThumbnailURI = MigrationHelper.MigrateURL(Record.ThumbnailURI, this.source.PlatformProfile, this.Cloud.Platform);
    if (Record.Tags != null)
    {
      // A set is used, so two tags that migrate to the same string collapse into one.
      var nextTags = new HashSet<string>();
      foreach (var tag in Record.Tags)
      {
        nextTags.Add(MigrationHelper.MigrateSubStrings(tag, this.source.PlatformProfile, this.Cloud.Platform));
      }
      Record.Tags = nextTags;
    }
    return Task.FromResult(true);
  }

  protected override Task StoreSyncedRecord(Record record)
  {
    return Task.CompletedTask;
  }
}
