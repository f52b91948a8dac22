using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Elements.Core;
using Elements.Assets;
using System.Threading.Tasks;
using System.Collections.Concurrent;

namespace BellaRia.Base
{
	public class CloudAccountDataStore : IAccountDataStore
	{
		private static readonly HashSet<string> CONFLICTING_IDS = new HashSet<string> { "R-Home", "R-Settings" };

		public readonly BellaRiaInterface Cloud;

		public string MigrationId { get; set; }
		public bool PreserveOldHome { get; set; }

		public string Name => Cloud.UserAgentProduct + " " + Cloud.UserAgentVersion;

		public string UserId => Cloud.Session.CurrentUserID;

		public string Username => Cloud.Session.CurrentUsername;

		public event Action<string> ProgressMessage;

		public int FetchedGroupCount { get; private set; }
		public IPlatformProfile PlatformProfile => Cloud.Platform;

		private Dictionary<string, int> _fetchedRecords = new Dictionary<string, int>();

		public int FetchedRecordCount(string ownerId)
		{
			_fetchedRecords.TryGetValue(ownerId, out int count);
			return count;
		}

		public CloudAccountDataStore(BellaRiaInterface cloud)
		{
			this.Cloud = cloud;
		}

		public virtual async Task Prepare()
		{
			await Cloud.Groups.UpdateCurrentUserMemberships().ConfigureAwait(false);
			var groups = new List<Group>();
			Cloud.Groups.GetCurrentGroups(groups);
			FetchedGroupCount = groups.Where(g => g.AdminUserId == Cloud.Session.CurrentUserID).Count();
		}

		public virtual async Task Complete() { }

		public virtual Task<User> GetUser()
		{
			return Task.FromResult(Cloud.CurrentUser);
		}

		public virtual async Task<List<ExitMessage>> GetExitMessages()
		{
			return (await Cloud.Users.GetExitMessages().ConfigureAwait(false)).Entity;
		}

		public virtual async Task<List<PatreonFundingEvent>> GetPatreonFundingEvents()
		{
			return (await Cloud.Users.GetPatreonFundingEvents().ConfigureAwait(false)).Entity;
		}

		public virtual async Task<List<Contact>> GetContacts()
		{
			CloudResult<List<Contact>> result = null;
			int attempt = 0;
			// Add retries due to HTTP/2 PROTOCOL_ERROR on slow systems
			while (attempt < 10)
			{
				result = await Cloud.Contacts.GetContacts().ConfigureAwait(false);
				if (result.IsOK)
				{
					return result.Entity;
				}
				else
				{
					await Task.Delay(TimeSpan.FromSeconds(attempt * 1.5)).ConfigureAwait(false);
					attempt++;
				}
			}
			throw new Exception("Could not fetch contacts after several attempts. Result: " + result?.ToString());
		}

		public virtual async IAsyncEnumerable<Message> GetMessages(string contactId, DateTime? from)
		{
			HashSet<string> processed = new HashSet<string>();
			DateTime lastSeen = from.GetValueOrDefault(new DateTime(2016, 1, 1));
			while (true)
			{
				CloudResult<List<Message>> result;
				int attempt = 0;
				do
				{
					result = await Cloud.Messages.GetMessages(lastSeen, 100, contactId, false).ConfigureAwait(false);
					if (result.State == HttpStatusCode.TooManyRequests)
					{
						// Short delay on repeat
						await Task.Delay(TimeSpan.FromSeconds(attempt + 1)).ConfigureAwait(false);
					}
					if (result.IsOK)
					{
						break;
					}
					attempt++;
				} while (attempt < 10);
				if (!result.IsOK)
				{
					// We still yield any message we have fetched before we yield the error message
					yield return new Message
					{
						Content = "<SYSTEM MESSAGE>\nMessages failed to fetch from the source API and were not migrated. You can attempt another migration later to see if the issue was resolved. We recommend logging into your account on the source infrastructure first to ensure that messages are loading.",
						SenderId = contactId,
						RecipientId = Cloud.CurrentUserID,
						OwnerId = Cloud.CurrentUserID,
						MessageType = MessageType.Text,
						SendTime = DateTime.UtcNow,
						LastUpdateTime = DateTime.UtcNow,
					};
					break;
				}
				var messages = result.Entity;
				if (messages != null)
					messages.RemoveAll(m => processed.Contains(m.Id));

				if (messages == null || messages.Count == 0)
				{
					// we don't have any more messages available, can stop fetching
					break;
				}

				foreach (var m in messages)
				{
					yield return m;

					// we track starting point for messages because things can shift due to concurrent messages
					if (m.SendTime >= lastSeen)
						lastSeen = m.SendTime;

					processed.Add(m.Id);
				}
			}
		}

		public virtual async IAsyncEnumerable<GroupData> GetGroups()
		{
			var memberships = await Cloud.Groups.GetUserGroupMemeberships().ConfigureAwait(false);
			foreach (var membership in memberships.Entity)
			{
				var groupResult = await Cloud.Groups.GetGroup(membership.GroupId).ConfigureAwait(false);
				if (groupResult.Entity.AdminUserId == Cloud.Session.CurrentUserID) // we only migrate groups that we are our own
				{
					var storageResult = await Cloud.Storage.GetStorage(membership.GroupId).ConfigureAwait(false);
					yield return new GroupData(groupResult.Entity, storageResult.Entity);
				}
			}
		}

		public virtual async Task<List<MemberData>> GetMembers(string groupId)
		{
			var result = await Cloud.Groups.GetGroupMembers(groupId).ConfigureAwait(false);
			var data = new List<MemberData>();
			foreach (var m in result.Entity)
			{
				var storageResult = await this.Cloud.Storage.GetMemberStorage(groupId, m.UserId).ConfigureAwait(false);
				data.Add(new MemberData(m, storageResult.Entity));
			}
			return data;
		}

		public virtual async Task<Record> GetRecord(string ownerId, string recordId)
		{
			return (await Cloud.Records.GetRecord<Record>(ownerId, recordId).ConfigureAwait(false)).Entity;
		}

		// searchProgressReport is an optional callback solely to report the infra search progress
		// It's intended to be used when this function is run in a separate thread to report progress back to the main thread
		public virtual async IAsyncEnumerable<Record> GetRecords(string ownerId, DateTime? from, Action<string> searchProgressReport = null)
		{
			var processed = new HashSet<string>();
			bool noNewRecords = false;

			// Search fetching in multiple passes
			for (int phase = 0; phase < 2; phase++)
			{
				var sortBy = phase / 2 == 0 ? SearchSortParameter.LastModificationDate : SearchSortParameter.CreationDate;
				var direction = ((phase & 1) == 0) ? SearchSortDirection.Descending : SearchSortDirection.Ascending;

				// When fetching from a given date, the ascending pass is skipped
				if (from != null && direction == SearchSortDirection.Ascending)
				{
					continue;
				}
				ProgressMessage?.Invoke($"Fetching records through search, phase {phase}");
				searchProgressReport?.Invoke($"Fetching records through search, phase {phase}");
				DateTime? lastDate = null;
				HashSet<string> fetchedInPass = new HashSet<string>();
				while (true) // We will at some point reach the end of records the search can give us
				{
					// We reset this due to the situation where we need to restart the search process multiple times due to duplicate dates
					int offset = 100;

					var parameters = new SearchParameters();
					parameters.ByOwner = ownerId;
					parameters.Private = true;
					parameters.SortBy = sortBy;
					parameters.SortDirection = direction;

					// All searches start at `from`
					if (from != null) parameters.MinDate = from;

					// But then depending on the direction we decide on the other limit
					// We want to use the information we got in previous searches to skip over as many records as possible
					if (direction == SearchSortDirection.Descending)
					{
						// This stops at the oldest record seen so far
						parameters.MaxDate = lastDate;
					}
					else
					{
						// We can start later because we got the older records already
						parameters.MinDate = lastDate;
					}

					var search = new RecordSearch<Record>(parameters, Cloud, false);
					DateTime? lastValue = null;

					while (true) // This fetches in additional batch in the current search
					{
						int countBefore = search.Records.Count;
						searchProgressReport?.Invoke($"Fetching records through search, phase {phase}, Fetching count: {offset} - {DateTime.UtcNow}, GroupFetched: {fetchedInPass.Count}");

						await search.EnsureResults(offset, 25, throwOnInfraError: true, processPendingChanges: 1000, timeout: TimeSpan.FromMinutes(5)).ConfigureAwait(false);
						offset += 100;

						// This is an edge case: since our sort is on the date, restarting the search from the last date
						// can loop forever when more records than the search limit share exactly the same date
						// To avoid this, we check if the dates on the newly fetched records are all the same
						// If they are, we just fetch more records by increasing the limit
						bool distinctDates = false;
						for (int i = countBefore; i < search.Records.Count; i++)
						{
							var r = search.Records[i];
							DateTime? curValue = (sortBy == SearchSortParameter.LastModificationDate) ? r.LastModificationTime : r.CreationTime;
							if (!lastValue.HasValue)
							{
								lastValue = curValue;
								continue;
							}
							if (lastValue != curValue)
							{
								distinctDates = true;
								break;
							}
						}
						// We can exit the loop once the fetched records span different dates, or we fetched everything we could
						if (distinctDates || !search.HasMoreResults) break;
					}

					// Cleared again as soon as this search gives us a record we haven't seen in this pass
					noNewRecords = true;

					searchProgressReport?.Invoke($"Fetching records through search, phase {phase}, Processing count: {offset} - {DateTime.UtcNow}, GroupFetched: {fetchedInPass.Count}");

					// Process downloaded records
					foreach (var r in search.Records)
					{
						// Track records fetched in this pass
						if (!fetchedInPass.Add(r.RecordId)) continue;

						noNewRecords = false;

						// In case we need to restart, we track the furthest record by modification date
						if (!lastDate.HasValue)	
							lastDate = r.LastModificationTime;
						else if (direction == SearchSortDirection.Descending)
							lastDate = MathX.Min(lastDate.Value, r.LastModificationTime);
						else
							lastDate = MathX.Max(lastDate.Value, r.LastModificationTime);

						// Skip records we already saw
						if (!processed.Add(r.RecordId)) continue;

						_fetchedRecords[ownerId] = processed.Count;

						yield return await FillRecordDetails(r).ConfigureAwait(false);
					}

					// We stop when a search gives us nothing new
					if (noNewRecords) break;
				}
			}

			// Once search fetching is done, fetch the records recursively
			// to pick up anything the search didn't return

			ProgressMessage?.Invoke($"Fetching records recursively for {ownerId}");
			searchProgressReport?.Invoke($"Fetching records recursively for {ownerId} - {DateTime.UtcNow}");

			int processedCount = 0;

			await foreach (var record in Cloud.Records.GetRecordsInHierarchy<Record>(ownerId, "Inventory").ConfigureAwait(false))
			{
				processedCount++;
				searchProgressReport?.Invoke($"Fetching records recursively for {ownerId}. Processed: {processedCount} - {DateTime.UtcNow}");

				if (!processed.Add(record.RecordId)) continue;

				_fetchedRecords[ownerId] = processed.Count;

				yield return await FillRecordDetails(record).ConfigureAwait(false);
			}
			ProgressMessage?.Invoke($"Completed record fetch for {ownerId}");
			searchProgressReport?.Invoke($"Completed record fetch for {ownerId} - {DateTime.UtcNow}");
		}

		public IAsyncEnumerable<RecordAuditInfo> GetRecordAuditLog(string ownerId)
		{
			return Cloud.Records.EnumerateRecordAuditLog(ownerId);
		}

		private async Task<Record> FillRecordDetails(Record r)
		{
			// Retry fetching a couple times because access settings might not have been propagated yet
			// We can also get fake HTTP/2 protocol errors on operations in infra for records with a lot of assets
			string lastError = "Failed to get record after several attempts";
			int attempt = 0;
			do
			{
				var result = await Cloud.Records.GetRecord<Record>(r.OwnerId, r.RecordId, allowCachedResult: false).ConfigureAwait(false);
				if (result.Entity == null)
				{
					// A record that no longer exists can still show up in search results, no point in retrying
					if (result.State == HttpStatusCode.NotFound) break;
					lastError = $"Could not get record: {r.OwnerId}:{r.RecordId}. Result: {result}";
				}
				else
				{
					return result.Entity;
				}
				attempt++;
			} while (attempt < 10);

			throw new Exception(lastError);
		}

		public virtual async Task<List<CloudVariableDefinition>> GetVariableDefinitions(string ownerId)
		{
			return (await Cloud.Variables.ListDefinitions(ownerId).ConfigureAwait(false)).Entity;
		}

		public virtual async Task<List<CloudVariable>> GetVariables(string ownerId)
		{
			return (await Cloud.Variables.GetAllByOwner(ownerId).ConfigureAwait(false)).Entity;
		}

		public virtual async Task<CloudVariable> GetVariable(string ownerId, string path)
		{
			return (await Cloud.Variables.Get(ownerId, path).ConfigureAwait(false))?.Entity;
		}

		public virtual async Task<DateTime> GetLatestMessageTime(string contactId)
		{
			int delay = 50;
			CloudResult lastResult = null;
			int attempt = 0;
			do
			{
				var result = await Cloud.Messages.GetMessages(null, 1, contactId, false).ConfigureAwait(false);
				lastResult = result;
				if (result.IsOK == false)
				{
					await Task.Delay(delay);
					delay *= 2;
				}
				else
				{
					if (result.Entity.Count > 0)
						return result.Entity[0].LastUpdateTime;
					else
						return new DateTime(2016, 1, 1);
				}
				attempt++;
			} while (attempt < 10);
			throw new Exception($"Failed to determine latest message time after several attempts for contactId: {contactId}. Result: {lastResult}");
		}

		public virtual async Task<DateTime?> GetLatestRecordTime(string ownerId)
		{
			SearchParameters parameters = new SearchParameters();
			parameters.ByOwner = ownerId;
			parameters.Private = true;
			parameters.SortBy = SearchSortParameter.LastModificationDate;
			parameters.SortDirection = SearchSortDirection.Descending;
			parameters.Count = 1;
			var results = await Cloud.Records.FindRecords<Record>(parameters, allowCachedResult: true).ConfigureAwait(false);
			if (results.IsOK && results.Entity.Records.Count == 1)
				return results.Entity.Records[0].LastModificationTime;
			return null;
		}

		public virtual async Task StoreDefinitions(List<CloudVariableDefinition> definitions, IAccountDataStore source)
		{
			foreach (var definition in definitions)
			{
				if (IdUtil.GetOwnerType(definition.DefinitionOwnerId) == OwnerType.User) // user
					definition.DefinitionOwnerId = this.UserId;

				var result = await Cloud.Variables.UpsertDefinition(definition).ConfigureAwait(false);
				ProgressMessage?.Invoke($"Stored variable definition {definition} - {result}");
			}
		}

		public virtual async Task StoreContact(Contact contact, IAccountDataStore source)
		{
			contact.OwnerId = UserId;

			if (await Cloud.Contacts.AddContact(contact))
			{
				ProgressMessage?.Invoke($"Stored contact {contact}");
			}
			else
			{
				throw new Exception($"Failed to store contact: {contact}");
			}
		}

		public virtual async Task StoreMessage(Message message, IAccountDataStore source)
		{
			message.OwnerId = UserId;
			var result = await Cloud.Messages.StoreMessage(message).ConfigureAwait(false);

			ProgressMessage?.Invoke($"Stored message {message} - {result}");
		}

		public virtual async Task StoreVariables(List<CloudVariable> variables, IAccountDataStore source)
		{
			foreach (var variable in variables)
			{
				if (IdUtil.GetOwnerType(variable.VariableOwnerId) == OwnerType.User) // user
					variable.VariableOwnerId = this.UserId;

				var result = await Cloud.Variables.Upsert(variable).ConfigureAwait(false);
				ProgressMessage?.Invoke($"Upserted variable {variable.ToString()} - {result}");
			}
		}

		public virtual async Task StoreGroup(Group group, Storage storage, IAccountDataStore source)
		{
			if (Cloud.Groups.IsCurrentUserMemberOfGroup(group.GroupId))
				return; // was already moved onto this group

			var result = await Cloud.Groups.CreateGroup(group).ConfigureAwait(false);
			ProgressMessage?.Invoke($"Creating Group {group.Name} ({group.GroupId}) - {result}");
		}

		public virtual async Task StoreMember(Group group, Member member, Storage storage, IAccountDataStore source)
		{
			var result = await Cloud.Groups.AddGroupMember(member).ConfigureAwait(false);
			ProgressMessage?.Invoke($"Adding Group Member {member.UserId} to {group.Name} ({group.GroupId}) - {result}");
		}

		public virtual async Task StoreUserData(User user)
		{
			await Cloud.Profile.UpdateProfile(user.Profile).ConfigureAwait(false);
		}

		public virtual Task StoreFundingEvent(PatreonFundingEvent fundingEvent)
		{
			// Patreon funding events are not migrated, infra generates them
			return Task.CompletedTask;
		}

		public Task StoreRecordAudit(RecordAuditInfo auditInfo)
		{
			// Record audit log not migrated, infra generates them
			return Task.CompletedTask;
		}

		public Task StoreExitMessage(ExitMessage message)
		{
			// Don't migrate exit messages
			return Task.CompletedTask;
		}

		public virtual async Task<StoreResultData> StoreRecord(Record record, IAccountDataStore source, RecordStatusCallbacks statusCallbacks, bool overwriteOnConflict)
		{
			statusCallbacks?.MigrationStarted.Invoke(record.RecordId);
			try
			{
				if (IdUtil.GetOwnerType(record.OwnerId) == OwnerType.User)
				{
					record.OwnerId = this.UserId; // Change the record owner to the migrated account always
					record.OwnerName = this.Username;
				}

				var sourceVersion = record.Version;
				// Only track the first migration version
				if (record.MigrationMetadata == null)
				{
					record.MigrationMetadata = new MigrationMetadata
					{
						MigrationId = this.MigrationId,
						SourceVersion = sourceVersion,
						MigratedOn = DateTime.UtcNow,
						MigrationSource = source.Name?.Trim()
					};
					// Track the original manifest before migration
					if (record.AssetManifest != null)
						record.MigrationMetadata.AssetManifest = new List<DBAsset>(record.AssetManifest);
				}

				// Apply the migration version
				record.Version = new RecordVersion(record.Version.GlobalVersion - 1, record.Version.LocalVersion, record.Version.LastModifyingUserId, record.Version.LastModifyingMachineId);

				// Records where we MUST fetch the original version to properly merge migrationMetadata
				if (CONFLICTING_IDS.Contains(record.RecordId))
				{
					// We use the independent fetch
					var existing = await Cloud.Records.GetRecord<Record>(record.OwnerId, record.RecordId, allowCachedResult: false).ConfigureAwait(false);
					if (existing.IsOK)
					{
						if (!overwriteOnConflict
							&& existing.Entity.MigrationMetadata != null && existing.Entity.MigrationMetadata.TargetVersion != null // This gets skipped when there is no migration metadata (first migration for that account, validating conflict makes it always resolve in migration, breaking everything)
							&& !RecordHelper.IsSameVersion(existing.Entity.Version, existing.Entity.MigrationMetadata.TargetVersion.Value))
						{
							// This record has been updated after the migration process has started
							// In other words, a user has somehow restarted migration and this one is in conflict
							return new StoreResultData(RecordStoreResult.Conflict, null);
						}
						record.Version = existing.Entity.Version;
						record.IncrementLocalVersion("MIGRATION", record.Version.LastModifyingUserId);
						record.MigrationMetadata.PreviousMigration = existing.Entity.MigrationMetadata;
						record.MigrationMetadata.TargetVersion = existing.Entity.Version;
					}
				}

				if (record.RecordId == "R-Home")
				{
					record.RecordId = "R-" + source.PlatformProfile.Abbreviation + "-Home";

					// When we are migrating Home, store the old home in a variable
					if (PreserveOldHome)
					{
						// Make up uri for the old home
						var variable = new CloudVariable();
						variable.VariableOwnerId = record.OwnerId;
						variable.Path = Cloud.Platform.FavoriteVariable(FavoriteEntity.Home);
						variable.Value = Cloud.Platform.GetRecordUri(record).ToString();

						await StoreVariables(new List<CloudVariable> { variable }, source).ConfigureAwait(false);
					}
				}

				if (record.AssetManifest != null)
				{
					// In case the manifest does not contain sizes
					foreach (var dbAsset in record.AssetManifest)
					{
						if (dbAsset.Bytes == 0)
						{
							dbAsset.Bytes = await source.GetAssetSize(dbAsset.Hash).ConfigureAwait(false);
						}
					}
					// Report assets without size as missing and remove them from the manifest, we can't upload them
					foreach (var dbAsset in record.AssetManifest)
					{
						if (dbAsset.Bytes == 0)
						{
							statusCallbacks?.AssetMissing?.Invoke(dbAsset.Hash);
						}
					}
					record.AssetManifest.RemoveAll(a => a.Bytes == 0);
				}
				else if (record.RecordType == "object" || record.RecordType == "world")
				{
					statusCallbacks?.AssetMissing?.Invoke($"AssetManifestMissing for: {record}");
				}

				string? lastError = null;
				int attempts = 0;
				do
				{
					var uploadTask = new AccountDataStoreUploadTask(Cloud, source, record);
					if (overwriteOnConflict)
					{
						// This allows us to migrate merge-compatible objects already present on the destination cloud
						uploadTask.ForceConflictSync = true;
						if (!CONFLICTING_IDS.Contains(record.RecordId)) // IMPORTANT: Don't overwrite home and settings, they need proper migration metadata merge
						{
							var result = await Cloud.Records.GetRecord<Record>(record.OwnerId, record.RecordId, allowCachedResult: false).ConfigureAwait(false);
							if (result.IsOK)
							{
								record.Version = result.Entity.Version;
							}
						}
					}

					uploadTask.AssetToUploadAdded += statusCallbacks.AssetToUploadAdded;
					uploadTask.BytesUploadedAdded += statusCallbacks.BytesUploaded;
					uploadTask.AssetUploaded += statusCallbacks.AssetUploaded;
					uploadTask.AssetMissing += statusCallbacks.AssetMissing;

					ProgressMessage?.Invoke($"Syncing record {record}...");
					try
					{
						Console.WriteLine("Running Record upload for: " + record?.ToString());
						await uploadTask.RunUpload(CancellationToken.None).ConfigureAwait(false);
						if (uploadTask.Failed)
						{
							ProgressMessage?.Invoke($"Sync failed (attempt {attempts}): {uploadTask.FailReason}");
							lastError = uploadTask.FailReason + $"\nSourceVersion: {sourceVersion}";
							if (uploadTask.FailReason.Contains("Conflict") || uploadTask.FailReason.Contains("Out of space"))
								break; // Retrying won't help
							await Task.Delay(TimeSpan.FromSeconds(attempts * 2)).ConfigureAwait(false); // Wait a bit and retry
						}
						else
						{
							if (uploadTask.WasAlreadySynced)
							{
								ProgressMessage?.Invoke("Already synced.");
								return new StoreResultData(RecordStoreResult.AlreadyExists, null);
							}
							else
							{
								ProgressMessage?.Invoke("Sync succeeded.");
								return new StoreResultData(RecordStoreResult.Stored, null);
							}
						}
					}
					catch (Exception e)
					{
						throw new Exception($"Exception when uploading record: {record.CombinedRecordId} ({record.Name}). SyncStage: {uploadTask.StageDescription}\n" + e, e);
					}

					attempts++;
				} while (attempts < 5);

				return new StoreResultData(RecordStoreResult.Error, lastError ?? "UNKNOWN REASON");
			}
			finally
			{
				statusCallbacks?.MigrationFinished.Invoke(record.RecordId);
			}
		}

		public virtual async Task DownloadAsset(string hash, string targetPath)
		{
			using (var client = new WebClient())
			{
				client.Proxy = Cloud.Proxy;
				await client.DownloadFileTaskAsync(Cloud.Assets.DBToHttp(new Uri(Cloud.Assets.DBScheme + ":///" + hash), DB_Endpoint.Default), targetPath);
			}
		}

		public virtual async Task<long> GetAssetSize(string hash)
		{
			var result = await Cloud.Assets.GetGlobalAssetInfo(hash).ConfigureAwait(false);
			if (result.IsOK)
			{
				return result.Entity.Bytes;
			}
			return 0;
		}

		public virtual async Task<string> GetAsset(string hash)
		{
			var tempPath = Path.GetTempFileName();
			await DownloadAsset(hash, tempPath).ConfigureAwait(false);
			return tempPath;
		}

		public virtual Task<AssetData> ReadAsset(string hash)
		{
			var url = Cloud.Assets.DBToHttp(new Uri(Cloud.Assets.DBScheme + ":///" + hash), DB_Endpoint.Default);
			return Task.FromResult((AssetData)url);
		}
	}
}
