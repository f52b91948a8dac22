/*
 * Moves one account's data from a source IAccountDataStore to a target store in a fixed order:
 * user profile, funding events, exit messages, contacts with message history, user-owned variables
 * and records, then each selected group with its members and owned data, finishing with
 * target.Complete. Progress leaves through ProgressMessagePosted, which also relays both stores'
 * own messages, and through the shared Status object that every phase updates. ContactsCompleted,
 * UserOwnedCompleted and GroupsCompleted let a repeated Transfer call on the same instance skip
 * finished phases. Records are stored in parallel, so counters on per-owner status objects are
 * changed under a lock on that object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using System.Threading.Tasks;
using System.Threading;

using EnumsNET;

using Timer = System.Threading.Timer;
using System.Threading.Tasks.Dataflow;


namespace BellaRia.Base;

/// <summary>
/// Controller that facilitates transferring account data from one source to another.
/// </summary>
public class AccountTransferController
{
  public string ProgressMessage { get; private set; }

  public AccountMigrationStatus Status { get; private set; } = new AccountMigrationStatus();


  public event Action<string> ProgressMessagePosted;

  IAccountDataStore source;
  IAccountDataStore target;
  AccountMigrationConfig config;

  public bool ContactsCompleted { get; set; }

  public bool UserOwnedCompleted { get; set; }
  public HashSet<string> GroupsCompleted { get; set; } = new HashSet<string>();

  public AccountTransferController(IAccountDataStore source, IAccountDataStore target, string migrationId, AccountMigrationConfig config)
  {
    this.source = source;
    this.target = target;
    // Both stores receive the same migration id, so they share it for the whole transfer.
    this.source.MigrationId = migrationId;
    this.target.MigrationId = migrationId;
    this.config = config;

    // Store messages are forwarded to subscribers without changing ProgressMessage, which only
    // SetProgressMessage sets.
    this.source.ProgressMessage += (str) =>
    {
      ProgressMessagePosted?.Invoke(str);
    };

    this.target.ProgressMessage += (str) =>
    {
      ProgressMessagePosted?.Invoke(str);
    };

    // Only a cloud target receives the PreserveOldHome setting.
    if (target is CloudAccountDataStore cloud)
    {
      cloud.PreserveOldHome = config.PreserveOldHome;
    }
  }

  private void SetProgressMessage(string message)
  {
    this.ProgressMessage = message;
    this.ProgressMessagePosted?.Invoke(message);
  }

  /// <summary>
  /// Accepts every record, though TransferRecords still consults it before queuing each one.
  /// </summary>
  private bool ProcessRecord(Record record)
  {
    return true;
  }

  /// <summary>
  /// Contacts pointing at the target platform's app user or dev bot are skipped unless the source
  /// uses the same id; for example, a target app user id that differs from the source's is filtered
  /// out.
  /// </summary>
  private bool ProcessContact(Contact contact)
  {
    if (contact.ContactUserId == this.target.PlatformProfile.AppUserId && this.source.PlatformProfile.AppUserId != this.target.PlatformProfile.AppUserId)
      return false; // don't import messages from app to user

    if (contact.ContactUserId == this.target.PlatformProfile.DevBotUserId && source.PlatformProfile.DevBotUserId != this.target.PlatformProfile.DevBotUserId)
      return false; // don't import dev bot messages

    return true;
  }

  private bool ProcessGroup(Group group)
  {
    // A null or empty list means every group is migrated; otherwise only listed group ids pass.
    if (config.GroupsToMigrate == null || config.GroupsToMigrate.Count == 0)
      return true;

    return config.GroupsToMigrate.Contains(group.GroupId);
  }


  /// <summary>
  /// Returns true only when every enabled phase and target.Complete finish. Cancellation returns
  /// false at the next checkpoint, and any exception is caught, stored in Status.Error with phase
  /// "Error", and returns false. The finally block always stamps CompletedOn and clears the current
  /// names.
  /// </summary>
  public async Task<bool> Transfer(CancellationToken cancellationToken)
  {
    try
    {
      this.Status.Phase = "Setup";
      SetProgressMessage("Beginning transfer");
      this.Status.StartedOn = DateTimeOffset.UtcNow;

      SetProgressMessage("Preparing data source");
      await this.source.Prepare().ConfigureAwait(false);

      SetProgressMessage("Preparing data target");
      await this.target.Prepare().ConfigureAwait(false);
      this.Status.CurrentlyMigratingName = this.source.Username;

      if (config.MigrateUserProfile)
      {
        await this.TransferUserProfileData().ConfigureAwait(false);
      }

      if (this.config.MigrateFundingEvents)
      {
        await this.TransferFundingEvents().ConfigureAwait(false);
      }

      if (this.config.MigrateExitMessages)
      {
        await this.TransferExitMessages().ConfigureAwait(false);
      }

      // Contacts and user-owned data are marked complete only after an uncancelled run, so a later
      // call retries them if cancelled midway.
      if (this.config.MigrateContacts && !this.ContactsCompleted)
      {
        await TransferContacts(cancellationToken).ConfigureAwait(false);
        if (cancellationToken.IsCancellationRequested) return false;
        this.ContactsCompleted = true;
      }

      if (cancellationToken.IsCancellationRequested) return false;

      if (this.UserOwnedCompleted == false)
      {
        // User-owned data uses the configured record and variable lists; groups pass null so all
        // their items are transferred.
        await this.TransferOwned(this.source.UserId, this.Status.UserRecordsStatus, this.Status.UserVariablesStatus, this.config.RecordsToMigrate, this.config.VariablesToMigrate, cancellationToken).ConfigureAwait(false);
        if (cancellationToken.IsCancellationRequested) return false;
        this.UserOwnedCompleted = true;
      }

      if (cancellationToken.IsCancellationRequested) return false;

      if (config.MigrateGroups)
      {
        await foreach (var groupData in this.source.GetGroups().ConfigureAwait(false))
        {
          Status.Phase = "Groups";
          if (cancellationToken.IsCancellationRequested) return false;
          var group = groupData.group;
          // Groups are streamed, so the total is refreshed on every iteration instead of being set
          // once.
          this.Status.TotalGroupCount = this.source.FetchedGroupCount;

          if (ProcessGroup(group))
          {
            var groupStatus = this.Status.GetGroupStatus(group.GroupId, group.Name);

            this.Status.CurrentlyMigratingName = group.Name;

            SetProgressMessage($"Transferring group {group.Name} ({group.GroupId})");
            // The group and its members are stored on every pass, even when the group is already
            // in GroupsCompleted; only its owned records and variables are skipped.
            await this.target.StoreGroup(group, groupData.storage, this.source).ConfigureAwait(false);
            if (cancellationToken.IsCancellationRequested) return false;

            Status.Phase = "Group Members";
            await TransferMembers(group, groupStatus, cancellationToken).ConfigureAwait(false);
            if (cancellationToken.IsCancellationRequested) return false;

            if (this.GroupsCompleted.Contains(group.GroupId) == false)
            {
              Status.Phase = "Group Records";
              await TransferOwned(group.GroupId, groupStatus.RecordsStatus, groupStatus.VariablesStatus, null, null, cancellationToken).ConfigureAwait(false);
              if (cancellationToken.IsCancellationRequested) return false;
              // The id is added together with the counter increment, so MigratedGroupCount rises
              // once per group id.
              this.GroupsCompleted.Add(group.GroupId);
              Status.MigratedGroupCount += 1;
            }
          }
        }
      }
      Status.Phase = "Finalizing";
      if (cancellationToken.IsCancellationRequested) return false;

      SetProgressMessage("Finishing up transfer...");
      // Reached only after all phases, so a cancelled or failed run never calls Complete.
      await this.target.Complete().ConfigureAwait(false);

      SetProgressMessage("Transfer complete");
      Status.Phase = "Complete";
      return true;
    }
    catch (Exception ex)
    {
      Status.Phase = "Error";
      Status.Error = ex.ToString();
      return false;
    }
    finally
    {
      Status.CompletedOn = DateTimeOffset.UtcNow;
      Status.CurrentlyMigratingName = null;
      Status.CurrentlyMigratingItem = null;
    }
  }

  public async Task TransferUserProfileData()
  {
    this.Status.Phase = "Migrating user profile";
    this.SetProgressMessage(this.Status.Phase);
    var user = await this.source.GetUser().ConfigureAwait(false);
    // A null user, event list or exit message list ends that phase quietly with nothing stored.
    if (user == null)
      return;
    await this.target.StoreUserData(user).ConfigureAwait(false);
  }

  public async Task TransferFundingEvents()
  {
    this.Status.Phase = "Migrating funding events";
    this.SetProgressMessage(this.Status.Phase);
    var events = await this.source.GetPatreonFundingEvents().ConfigureAwait(false);
    if (events == null)
      return;

    foreach (var evt in events)
    {
      await this.target.StoreFundingEvent(evt).ConfigureAwait(false);
    }
  }

  public async Task TransferExitMessages()
  {
    this.Status.Phase = "Migrating exit messages";
    this.SetProgressMessage(this.Status.Phase);
    var exitMessages = await this.source.GetExitMessages().ConfigureAwait(false);
    if (exitMessages == null)
      return;

    foreach (var exitMessage in exitMessages)
    {
      await this.target.StoreExitMessage(exitMessage).ConfigureAwait(false);
    }
  }

  /// <summary>
  /// Runs variable definitions, variables, then records for one owner, checking cancellation
  /// between steps. Records are always transferred for owners that are not users, while a user's
  /// records also need MigrateUserRecords.
  /// </summary>
  public async Task TransferOwned(string ownerId, RecordMigrationStatus recordsStatus, VariableMigrationStatus variablesStatus, List<string> recordsToMigrate, List<string> variablesToMigrate, CancellationToken cancellationToken)
  {
    if (config.MigrateCloudVariableDefinitions)
    {
      Status.Phase = "Cloud Variable Definitions";
      await TransferVariableDefinitions(ownerId, variablesStatus, cancellationToken).ConfigureAwait(false);
    }

    if (cancellationToken.IsCancellationRequested) return;

    Status.Phase = "Cloud Variables";
    if (config.MigrateCloudVariables)
    {
      // With an explicit list, only named variables the source returns are stored; names that come
      // back null are dropped silently.
      if (variablesToMigrate?.Count > 0)
      {
        var variables = new List<CloudVariable>();
        foreach (var variable in variablesToMigrate)
        {
          CloudVariable cloudVariable = await this.source.GetVariable(ownerId, variable).ConfigureAwait(false);
          if (cloudVariable != null)
            variables.Add(cloudVariable);
        }

        // favorites map
        var favorites = new Dictionary<string, string>();
        // Maps each source favorite-variable path to the target's path for the same
        // FavoriteEntity, skipping pairs where either is null or both match. For example, source
        // path A paired with target path B renames a fetched variable at A to B before storing.
        // Only this explicit-list branch applies the mapping.
        foreach (var favorite in EnumsNET.Enums.GetValues<FavoriteEntity>(EnumMemberSelection.All))
        {
          var srcFavorite = source.PlatformProfile.FavoriteVariable(favorite);
          var targetFav = target.PlatformProfile.FavoriteVariable(favorite);
          if (srcFavorite != null && targetFav != null && srcFavorite != targetFav)
          {
            favorites.Add(srcFavorite, targetFav);
          }
        }

        foreach (var variable in variables)
        {
          if (favorites.TryGetValue(variable.Path, out var otherPath))
          {
            variable.Path = otherPath;
          }
        }

        await this.target.StoreVariables(variables, this.source).ConfigureAwait(false);
        // Counts the variables actually stored, not the number of names requested.
        variablesStatus.MigratedVariableCount = variables.Count;
      }
      else
      {
        await TransferVariables(ownerId, variablesStatus, cancellationToken).ConfigureAwait(false);
      }
    }

    if (cancellationToken.IsCancellationRequested) return;

    Status.Phase = "Records";
    if (config.MigrateUserRecords || IdUtil.GetOwnerType(ownerId) != OwnerType.User)
    {
      if (recordsToMigrate?.Count > 0)
      {
        // save selected records
        await TransferSelectedRecords(ownerId, recordsStatus, recordsToMigrate).ConfigureAwait(false);
      }
      else
      {
        // save all records
        await TransferRecords(ownerId, recordsStatus, config.OnlyNewRecords, cancellationToken).ConfigureAwait(false);
      }

      if (config.MigrateRecordAuditLog)
      {
        // transfer record audit log
        await TransferRecordAuditLog(ownerId).ConfigureAwait(false);
      }
    }
  }

  /// <summary>
  /// Streams audit entries for one owner and stores each as it arrives, posting a progress message
  /// per entry.
  /// </summary>
  private async Task TransferRecordAuditLog(string ownerId)
  {
    Status.Phase = "Record Audit Log";
    this.SetProgressMessage("Transferring record audit log for " + ownerId);
    await foreach (var auditInfo in source.GetRecordAuditLog(ownerId).ConfigureAwait(false))
    {
      this.SetProgressMessage($"Transferring record audit log: {auditInfo}");
      await this.target.StoreRecordAudit(auditInfo).ConfigureAwait(false);
    }
  }

  /// <summary>
  /// Stores chosen records one at a time with one shared callback set; records the source returns
  /// as null are skipped and not logged as failures.
  /// </summary>
  private async Task TransferSelectedRecords(string ownerId, RecordMigrationStatus recordsStatus, List<string> recordsToMigrate)
  {
    var callbacks = SetupCallbacks(recordsStatus);
    recordsStatus.TotalRecordCount = recordsToMigrate.Count;
    recordsStatus.Updated();

    foreach (var recordID in recordsToMigrate)
    {
      var record = await this.source.GetRecord(ownerId, recordID).ConfigureAwait(false);
      if (record != null)
      {
        Status.CurrentlyMigratingItem = $"Record {record.Name} ({record.CombinedRecordId})";
        var result = await this.target.StoreRecord(record, this.source, callbacks, config.ForceOverwrite).ConfigureAwait(false);
        // A conflict is counted in ConflictedRecordCount and also logged in FailedRecords; an
        // error is only logged.
        if (result.result == RecordStoreResult.Error || result.result == RecordStoreResult.Conflict)
        {
          if (result.result == RecordStoreResult.Conflict)
          {
            lock (recordsStatus)
            {
              recordsStatus.ConflictedRecordCount++;
              recordsStatus.Updated();
            }
          }

          HandleRecordError(recordsStatus, record, result.error);
        }
        else
        {
          // Only Stored and AlreadyExists change a counter; any other result just marks the status
          // updated.
          lock (recordsStatus)
          {
            recordsStatus.Updated();
            switch (result.result)
            {
              case RecordStoreResult.Stored:
                recordsStatus.MigratedRecordCount++;
                break;
              case RecordStoreResult.AlreadyExists:
                recordsStatus.AlreadyMigratedRecordCount++;
                break;
            }
          }
        }
      }
    }
  }

  public async Task TransferVariables(string ownerId, VariableMigrationStatus status, CancellationToken cancellationToken)
  {
    this.SetProgressMessage("Transferring variables for " + ownerId + "...");
    var variables = await this.source.GetVariables(ownerId).ConfigureAwait(false);

    // Cancellation is checked only between fetching and storing; once StoreVariables starts, the
    // whole list is sent.
    if (cancellationToken.IsCancellationRequested) return;

    await this.target.StoreVariables(variables, this.source).ConfigureAwait(false);
    status.MigratedVariableCount = variables.Count;
    this.SetProgressMessage($"Transferred {variables.Count} variables");
  }

  public async Task TransferVariableDefinitions(string ownerId, VariableMigrationStatus status, CancellationToken cancellationToken)
  {
    this.SetProgressMessage("Transferring variable definitions for " + ownerId + "...");
    // Definitions are fetched and stored with no cancellation check.
    var definitions = await this.source.GetVariableDefinitions(ownerId).ConfigureAwait(false);
    await this.target.StoreDefinitions(definitions, this.source).ConfigureAwait(false);
    status.MigratedVariableDefinitionCount = definitions.Count;
    this.SetProgressMessage($"Transferred {definitions.Count} variable definitions");
  }

  /// <summary>
  /// Each callback changes the given per-owner status under a lock on it, because records are
  /// stored concurrently; AssetMissing instead registers the hash on the overall Status. For
  /// example, AssetToUploadAdded with a 2048-byte diff raises AssetsToUpload by 1 and BytesToUpload
  /// by 2048.
  /// </summary>
  private RecordStatusCallbacks SetupCallbacks(RecordMigrationStatus status)
  {
    return new RecordStatusCallbacks
    {
      AssetToUploadAdded = (AssetDiff diff) =>
      {
        lock (status)
        {
          status.AssetsToUpload++;
          status.BytesToUpload += diff.Bytes;
          status.Updated();
        }
      },
      BytesUploaded = (bytes) =>
      {
        lock (status)
        {
          status.BytesUploaded += bytes;
          status.Updated();
        }
      },
      AssetUploaded = () =>
      {
        lock (status)
        {
          status.AssetsUploaded++;
          status.Updated();
        }
      },
      AssetMissing = (string hash) =>
      {
        this.Status.RegisterMissingAsset(hash);
      },
      MigrationStarted = (id) =>
      {
        lock (status)
        {
          status.CurrentlyMigratingRecords.Add(id);
          status.Updated();
        }
      },
      MigrationFinished = (id) =>
      {
        lock (status)
        {
          status.CurrentlyMigratingRecords.Remove(id);
          status.Updated();
        }
      }
    };
  }

  public async Task TransferRecords(string ownerId, RecordMigrationStatus status, bool onlyNew, CancellationToken cancellationToken)
  {
    DateTime? latestTime = null;
    // With onlyNew, fetching starts one day before the target's latest record time as an overlap;
    // if subtracting the day throws, as at DateTime.MinValue, null is passed instead, as when
    // onlyNew is false.
    if (onlyNew)
    {
      latestTime = await this.target.GetLatestRecordTime(ownerId).ConfigureAwait(false);
      if (latestTime != null)
      {
        try
        {
          latestTime = latestTime.Value.AddDays(-1);
        }
        catch
        {
          latestTime = null;
          // Ignore overflow 
        }
      }
    }

    var limitString = onlyNew ? $" from {latestTime}" : "";

    this.SetProgressMessage("Transferring records for " + ownerId + limitString);
    var count = 0;

    // Stores up to 8 records at once in any order; each job checks cancellation and Status.Abort
    // first, so queued records are dropped once either is set.
    var recordProcessing = new ActionBlock<Record>(async r =>
    {
      if (cancellationToken.IsCancellationRequested || Status.Abort) return;

      this.Status.CurrentlyMigratingItem = $"Record {r.Name} ({r.CombinedRecordId})";

      try
      {
        var result = await this.target.StoreRecord(r, this.source, SetupCallbacks(status), config.ForceOverwrite).ConfigureAwait(false);
        if (result.result == RecordStoreResult.Error || result.result == RecordStoreResult.Conflict)
        {
          if (result.result == RecordStoreResult.Conflict)
          {
            lock (status)
            {
              status.ConflictedRecordCount++;
              status.Updated();
            }
          }

          // "Out of space" sets Status.Abort and throws; the catch below logs the record and
          // rethrows because Abort is set, which faults the block so awaiting Completion throws
          // into Transfer's handler.
          if (result.error != null && result.error.Contains("Out of space"))
          {
            Status.Error = "Out of space";
            Status.Abort = true;
            throw new Exception("Out of space");
          }

          HandleRecordError(status, r, result.error);
          return;
        }

        lock (status)
        {
          status.Updated();
          switch (result.result)
          {
            case RecordStoreResult.Stored:
              status.MigratedRecordCount++;
              break;
            case RecordStoreResult.AlreadyExists:
              status.AlreadyMigratedRecordCount++;
              break;
          }
        }
      }
      catch (Exception ex)
      {
        Console.WriteLine($"EXCEPTION PROCESSING RECORD\n{r}\n{ex}");
        HandleRecordError(status, r, ex.ToString());
        if (Status.Abort) throw;
        return;
      }

      // Only records whose store did not fail reach here; a progress message is posted at every
      // hundredth, e.g. at 100 and 200.
      if (Interlocked.Increment(ref count) % 100 == 0)
      {
        this.SetProgressMessage($"Transferred {count} records...");
      }
    }, new ExecutionDataflowBlockOptions { MaxDegreeOfParallelism = 8, EnsureOrdered=false });

    // The search callback publishes the source's search phase text into the status.
    await foreach (var r in this.source.GetRecords(ownerId, latestTime, (msg) =>
    {
      status.RecordSearchPhase = msg;
      status.Updated();
    }).ConfigureAwait(false))
    {
      if (cancellationToken.IsCancellationRequested) break;
      // The total is refreshed from the source's fetch count for each record, since records are
      // streamed.
      status.TotalRecordCount = source.FetchedRecordCount(ownerId);
      status.Updated();
      if (ProcessRecord(r) == false)
        continue;

      recordProcessing.Post(r);

      // Waits in 100 ms steps while more than 16 records are queued, so the stream is not read far
      // ahead of storage.
      while (recordProcessing.InputCount > 16)
      {
        await Task.Delay(100);
      }
    }

    // Completing and then awaiting Completion waits for every queued record and throws if the
    // block faulted.
    recordProcessing.Complete();
    await recordProcessing.Completion.ConfigureAwait(false);

    this.SetProgressMessage($"Transferred {count} records.");
  }

  public async Task TransferContacts(CancellationToken cancellationToken)
  {
    Status.Phase = "Contacts";
    this.SetProgressMessage("Transfering contacts");

    // The same list is walked twice: once to store contacts and once for message history.
    var contacts = await source.GetContacts().ConfigureAwait(false);
    Status.TotalContactCount = contacts.Count;
    var contactIdMapping = new Dictionary<string, string>();

    foreach (var contact in contacts)
    {
      if (cancellationToken.IsCancellationRequested) return;
      if (ProcessContact(contact) == false)
        continue;

      Status.CurrentlyMigratingItem = "Contact: " + contact.ContactUsername;

      // The id is kept before StoreContact, which can change ContactUserId; mapping the resulting
      // id back to this original lets message history be read from the source under the old id.
      // Only the first mapping per id is kept.
      var originalContactId = contact.ContactUserId;

      await target.StoreContact(contact, source);

      this.SetProgressMessage($"Transferred {contact.ContactUsername} ({contact.ContactUserId})");

      if (contactIdMapping.ContainsKey(contact.ContactUserId) == false)
      {
        contactIdMapping.Add(contact.ContactUserId, originalContactId);
      }
    }

    if (this.config.MigrateMessageHistory)
    {
      Status.Phase = "Message History";
      foreach (var contact in contacts)
      {
        if (cancellationToken.IsCancellationRequested) return;
        if (ProcessContact(contact) == false)
          continue;
        // Once any message contains "<SYSTEM MESSAGE>", MessagesFailed stops message transfer for
        // the remaining contacts, though they are still counted as migrated.
        if (Status.MessagesFailed == false)
          await TransferMessages(contact, contactIdMapping[contact.ContactUserId], cancellationToken).ConfigureAwait(false);
        Status.MigratedContactCount++;
      }
    }
    // Overwrites the running count so the final value equals the total, skipped contacts included.
    Status.MigratedContactCount = Status.TotalContactCount;
  }

  public async Task TransferMessages(Contact contact, string contactId, CancellationToken cancellationToken)
  {
    var latestTime = await this.target.GetLatestMessageTime(contact.ContactUserId).ConfigureAwait(false);
    // Fetching starts ten minutes before the target's newest message for this contact, giving an
    // overlap.
    latestTime = latestTime.AddMinutes(-10);
    this.SetProgressMessage($"Fetching messages from {contact.ContactUserId} from {latestTime}...");

    int count = 0;

    await foreach (var message in this.source.GetMessages(contactId, latestTime).ConfigureAwait(false))
    {
      if (cancellationToken.IsCancellationRequested) return;

      Status.CurrentlyMigratingItem = $"Message {message.Id} ({message.SendTime})";

      // Sets OtherUserId to the target-side contact id before storing.
      message.OtherUserId = contact.ContactUserId;
      await this.target.StoreMessage(message, this.source).ConfigureAwait(false);
      Status.MigratedMessageCount++;
      if ((++count) % 100 == 0)
      {
        this.SetProgressMessage($"Transferred {count} messages...");
      }
    
      // Checked after storing, so the message carrying the marker is itself stored.
      if (message.Content?.Contains("<SYSTEM MESSAGE>") ?? false)
      {
        Status.MessagesFailed = true;
      }
    }

    this.SetProgressMessage($"Transferred {count} messages.");
  }

  public async Task TransferMembers(Group group, GroupMigrationStatus groupStatus, CancellationToken cancellationToken)
  {
    this.SetProgressMessage("Transferring members for " + group.GroupId);
    var members = await this.source.GetMembers(group.GroupId).ConfigureAwait(false);

    foreach (var m in members)
    {
      if (cancellationToken.IsCancellationRequested) return;
      this.Status.CurrentlyMigratingItem = "Member " + m.member.UserId + " of " + group.Name;

      await this.target.StoreMember(group, m.member, m.storage, this.source).ConfigureAwait(false);
      groupStatus.MigratedMemberCount = groupStatus.MigratedMemberCount + 1;
    }

    this.SetProgressMessage($"Transferred {members.Count} members.");
  }

  private void HandleRecordError(RecordMigrationStatus status, Record record, string error)
  {
    // FailedRecords is created lazily and appended under the status lock, since record jobs run
    // concurrently.
    lock (status)
    {
      if (status.FailedRecords == null)
        status.FailedRecords = new List<RecordMigrationFailure>();
      status.FailedRecords.Add(new RecordMigrationFailure { RecordId = record.RecordId, OwnerId = record.OwnerId, RecordName = record.Name, RecordPath = record.Path, FailureReason = error });
    }
  }
}
