/*
 * Tracks the progress of an account migration as JSON-serializable objects, with every stored
 * property given the same name for Newtonsoft.Json and System.Text.Json. AccountMigrationTask
 * holds one AccountMigrationStatus per run in RunStatuses plus an aggregate Status. UpdateStatus
 * rebuilds that aggregate from the runs, first refreshing the last run's throughput through
 * UpdateStats. Group progress is kept as GroupMigrationStatus entries looked up by owner id, each
 * with its own record and variable counters. Failed records are RecordMigrationFailure items,
 * deduplicated by owner and record id. Computed totals are marked ignored for both libraries, so
 * they are never written to JSON.
 */
using Elements.Core;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BellaRia.Base
{
	/// <summary>
	/// Progress counters for one run, or the merged view across all runs when used as
	/// AccountMigrationTask.Status.
	/// </summary>
	public class AccountMigrationStatus
	{
		[JsonProperty(PropertyName = "phase")]
        [System.Text.Json.Serialization.JsonPropertyName("phase")]
        public string Phase
		{
			get;
			set;
		}

		[JsonProperty(PropertyName = "startedOn")]
        [System.Text.Json.Serialization.JsonPropertyName("startedOn")]
        public DateTimeOffset? StartedOn
		{
			get;
			set;
		}

		/// <summary>
		/// Null whenever either timestamp is null, because the lifted subtraction yields null; a
		/// run started at 10:00 and completed at 10:45 gives 45 minutes.
		/// </summary>
		[System.Text.Json.Serialization.JsonIgnore]
		[Newtonsoft.Json.JsonIgnore]
		public TimeSpan? TotalTime => CompletedOn - StartedOn;

		[JsonProperty(PropertyName = "completedOn")]
        [System.Text.Json.Serialization.JsonPropertyName("completedOn")]
        public DateTimeOffset? CompletedOn
		{
			get;
			set;
		}

		[JsonProperty(PropertyName = "userRecordsStatus")]
        [System.Text.Json.Serialization.JsonPropertyName("userRecordsStatus")]
        public RecordMigrationStatus UserRecordsStatus
		{
			get;
			set;
		} = new RecordMigrationStatus();

		[JsonProperty(PropertyName = "userVariablesStatus")]
        [System.Text.Json.Serialization.JsonPropertyName("userVariablesStatus")]
        public VariableMigrationStatus UserVariablesStatus
		{
			get;
			set;
		} = new VariableMigrationStatus();

		[JsonProperty(PropertyName = "recordsPerMinute")]
        [System.Text.Json.Serialization.JsonPropertyName("recordsPerMinute")]
        public double RecordsPerMinute
		{
			get;
			set;
		}

		[JsonProperty(PropertyName = "currentlyMigratingName")]
        [System.Text.Json.Serialization.JsonPropertyName("currentlyMigratingName")]
        public string CurrentlyMigratingName
		{
			get;
			set;
		}

		[JsonProperty(PropertyName = "currentlyMigratingItem")]
        [System.Text.Json.Serialization.JsonPropertyName("currentlyMigratingItem")]
        public string CurrentlyMigratingItem
		{
			get;
			set;
		}

		[JsonProperty(PropertyName = "totalContactCount")]
        [System.Text.Json.Serialization.JsonPropertyName("totalContactCount")]
        public int TotalContactCount
		{
			get;
			set;
		}
		
		[JsonProperty(PropertyName = "migratedContactCount")]
        [System.Text.Json.Serialization.JsonPropertyName("migratedContactCount")]
        public int MigratedContactCount
		{
			get;
			set;
		}
		
		[JsonProperty(PropertyName = "migratedMessageCount")]
        [System.Text.Json.Serialization.JsonPropertyName("migratedMessageCount")]
        public int MigratedMessageCount
		{
			get;
			set;
		}

		[JsonProperty(PropertyName = "totalGroupCount")]
        [System.Text.Json.Serialization.JsonPropertyName("totalGroupCount")]
        public int TotalGroupCount
		{
			get;
			set;
		}

		[JsonProperty(PropertyName = "migratedGroupCount")]
        [System.Text.Json.Serialization.JsonPropertyName("migratedGroupCount")]
        public int MigratedGroupCount
		{
			get;
			set;
		}

		/// <summary>
		/// A set, so registering the same hash twice keeps a single entry.
		/// </summary>
		[JsonProperty(PropertyName = "missingAssets")]
        [System.Text.Json.Serialization.JsonPropertyName("missingAssets")]
        public HashSet<string> MissingAssets
		{
			get;
			set;
		} = new HashSet<string>();

		[JsonProperty(PropertyName = "error")]
        [System.Text.Json.Serialization.JsonPropertyName("error")]
        public string Error
		{
			get;
			set;
		}

		[JsonProperty(PropertyName = "messagesFailed")]
        [System.Text.Json.Serialization.JsonPropertyName("messagesFailed")]
        public bool MessagesFailed
		{
			get;
			set;
		}

		[JsonProperty(PropertyName = "abort")]
        [System.Text.Json.Serialization.JsonPropertyName("abort")]
        public bool Abort
		{
			get;
			set;
		}

		[JsonProperty(PropertyName = "groupStatuses")]
        [System.Text.Json.Serialization.JsonPropertyName("groupStatuses")]
        public List<GroupMigrationStatus> GroupStatuses
		{
			get;
			set;
		}

		/// <summary>
		/// Adds take a lock on the set instance, so concurrent calls to this method run one at a
		/// time; duplicates are dropped by the set.
		/// </summary>
		public void RegisterMissingAsset(string hash)
		{
			lock(MissingAssets)
			{
				MissingAssets.Add(hash);
			}
		}
		
		/// <summary>
		/// Matches on ownerId alone, and groupName is stored only when no entry with that owner
		/// exists yet; an existing entry's GroupName is left as is. GroupStatuses is created on
		/// first use, so callers always get a non-null entry that is already in the list.
		/// </summary>
		public GroupMigrationStatus GetGroupStatus(string ownerId, string groupName)
		{
			var status = GroupStatuses?.FirstOrDefault(s => s.OwnerId == ownerId);
			
			if(status == null)
			{
				if(GroupStatuses == null)
					GroupStatuses = new List<GroupMigrationStatus>();
				
				status = new GroupMigrationStatus()
				{
					OwnerId = ownerId,
					GroupName = groupName
				};
				
				GroupStatuses.Add(status);
			}
			
			return status;
		}

		/// <summary>
		/// Sums member counts over all group entries, and gives 0 when there is no group list.
		/// </summary>
		[System.Text.Json.Serialization.JsonIgnore]
		[Newtonsoft.Json.JsonIgnore]
		public int TotalMigratedMemberCount => GroupStatuses?.Sum(g => g.MigratedMemberCount) ?? 0;

		/// <summary>
		/// Adds the user-level count to each group's count, and treats a missing group list as 0.
		/// </summary>
		[System.Text.Json.Serialization.JsonIgnore]
		[Newtonsoft.Json.JsonIgnore]
		public int TotalMigratedVariableCount => UserVariablesStatus.MigratedVariableCount + (GroupStatuses?.Sum(g => g.VariablesStatus.MigratedVariableCount) ?? 0);
		[System.Text.Json.Serialization.JsonIgnore]
		[Newtonsoft.Json.JsonIgnore]
		public int TotalMigratedVariableDefinitionCount => UserVariablesStatus.MigratedVariableDefinitionCount + (GroupStatuses?.Sum(g => g.VariablesStatus.MigratedVariableDefinitionCount) ?? 0);

		/// <summary>
		/// User-level total plus each group's total; 120 user records and groups with 30 and 50
		/// give 200.
		/// </summary>
		[System.Text.Json.Serialization.JsonIgnore]
		[Newtonsoft.Json.JsonIgnore]
		public int TotalRecordCount
		{
			get
			{
				var total = UserRecordsStatus.TotalRecordCount;
				if(GroupStatuses != null)
					total += GroupStatuses.Sum(g => g.RecordsStatus.TotalRecordCount);
				return total;
			}
		}
		
		[System.Text.Json.Serialization.JsonIgnore]
		[Newtonsoft.Json.JsonIgnore]
		public int TotalProcessedRecordCount
		{
			get
			{
				var total = UserRecordsStatus.TotalProcessedRecordCount;
				if(GroupStatuses != null)
					total += GroupStatuses.Sum(g => g.RecordsStatus.TotalProcessedRecordCount);
				return total;
			}
		}
		
		/// <summary>
		/// Counts failure entries rather than reading a stored counter, and treats a null list as
		/// empty at either level.
		/// </summary>
		[System.Text.Json.Serialization.JsonIgnore]
		[Newtonsoft.Json.JsonIgnore]
		public int TotalFailedRecordCount
		{
			get
			{
				var total = (UserRecordsStatus.FailedRecords?.Count ?? 0);
				if(GroupStatuses != null)
					total += GroupStatuses.Sum(g => g.RecordsStatus.FailedRecords?.Count ?? 0);
				return total;
			}
		}

		/// <summary>
		/// Private fields, so neither JSON library persists them by default; a deserialized status
		/// starts with no snapshot, and its first UpdateStats call only records a baseline.
		/// </summary>
		private DateTime? _lastSnapshot;
		private int _lastMigratedRecords;

		/// <summary>
		/// Recomputes RecordsPerMinute at most once every 2.5 minutes, from the change in
		/// TotalProcessedRecordCount since the last snapshot. On the first call there is no
		/// snapshot, so passedMinutes is null, the lifted &gt;= comparison is false and only the
		/// baseline is stored. Calls inside the window change nothing and leave the previous rate
		/// in place.
		/// </summary>
		public void UpdateStats()
		{
			var now = DateTime.UtcNow;
			var passedTime = now - _lastSnapshot;
			var passedMinutes = passedTime?.TotalMinutes;
			
			const double minTime = 2.5;
			
			if(passedMinutes >= minTime)
			{
				var migratedRecords = TotalProcessedRecordCount;
				var recordsPassed = migratedRecords - _lastMigratedRecords;
				
				// An int count divided by a double gives a fractional rate; 500 records over 2.5
				// minutes yields 200.
				RecordsPerMinute = recordsPassed / passedMinutes.Value;
				
				_lastMigratedRecords = migratedRecords;
				_lastSnapshot = DateTime.UtcNow;
			}
			else if(passedMinutes == null)
			{
				_lastMigratedRecords = TotalProcessedRecordCount;
				_lastSnapshot = DateTime.UtcNow;
			}
		}
	}
	
	/// <summary>
	/// A migration job for one owner, persisting its settings, state, completion markers and the
	/// per-run history that UpdateStatus aggregates.
	/// </summary>
	public class AccountMigrationTask
	{
		[JsonProperty(PropertyName = "ownerId")]
        [System.Text.Json.Serialization.JsonPropertyName("ownerId")]
        public string OwnerId
		{
			get;
			set;
		}
		
		[JsonProperty(PropertyName = "id")]
        [System.Text.Json.Serialization.JsonPropertyName("id")]
        public string TaskId
		{
			get;
			set;
		}
		
		[JsonProperty(PropertyName = "name")]
        [System.Text.Json.Serialization.JsonPropertyName("name")]
        public string Name
		{
			get;
			set;
		}
		
		[JsonProperty(PropertyName = "description")]
        [System.Text.Json.Serialization.JsonPropertyName("description")]
        public string Description
		{
			get;
			set;
		}

		/// <summary>
		/// Both converters write the enum as its name rather than its numeric value.
		/// </summary>
		[Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
		[System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
		[JsonProperty(PropertyName = "state")]
        [System.Text.Json.Serialization.JsonPropertyName("state")]
        public MigrationState State
		{
			get;
			set;
		}
		
		[JsonProperty(PropertyName = "estimatedQueuePosition")]
        [System.Text.Json.Serialization.JsonPropertyName("estimatedQueuePosition")]
        public int? EstimatedQueuePosition
		{
			get;
			set;
		}

		/// <summary>
		/// Defaults to construction time; a deserialized value replaces it when the JSON includes
		/// createdOn.
		/// </summary>
		[JsonProperty(PropertyName = "createdOn")]
        [System.Text.Json.Serialization.JsonPropertyName("createdOn")]
        public DateTimeOffset CreatedOn {
			get;
			set;
		} = DateTimeOffset.UtcNow;

		[JsonProperty(PropertyName = "startCount")]
        [System.Text.Json.Serialization.JsonPropertyName("startCount")]
        public int StartCount
		{
			get;
			set;
		}

		[JsonProperty(PropertyName = "config")]
        [System.Text.Json.Serialization.JsonPropertyName("config")]
        public AccountMigrationConfig Config
		{
			get;
			set;
		} = new AccountMigrationConfig();

		[JsonProperty(PropertyName = "status")]
        [System.Text.Json.Serialization.JsonPropertyName("status")]
        public AccountMigrationStatus Status
		{
			get;
			set;
		} = new AccountMigrationStatus();

		[JsonProperty(PropertyName = "lastError")]
        [System.Text.Json.Serialization.JsonPropertyName("lastError")]
        public string LastError
		{
			get;
			set;
		}

		[JsonProperty(PropertyName = "contactsCompleted")]
        [System.Text.Json.Serialization.JsonPropertyName("contactsCompleted")]
        public bool ContactsCompleted
		{
			get;
			set;
		}

		[JsonProperty(PropertyName = "userOwnedCompleted")]
        [System.Text.Json.Serialization.JsonPropertyName("userOwnedCompleted")]
        public bool UserOwnedCompleted
		{
			get;
			set;
		}
		
		[JsonProperty(PropertyName = "groupsCompleted")]
        [System.Text.Json.Serialization.JsonPropertyName("groupsCompleted")]
        public HashSet<string> GroupsCompleted
		{
			get;
			set;
		} = new HashSet<string>();

		/// <summary>
		/// One status per run; UpdateStatus treats the last entry as the current run.
		/// </summary>
		[JsonProperty(PropertyName = "runStatuses")]
        [System.Text.Json.Serialization.JsonPropertyName("runStatuses")]
        public List<AccountMigrationStatus> RunStatuses
		{
			get;
			set;
		} = new List<AccountMigrationStatus>();
		
		/// <summary>
		/// Rebuilds Status from RunStatuses. Progress counters take the highest value any single
		/// run reported, while byte and asset figures are summed across runs. For example, runs
		/// reporting 40 and 100 migrated records give 100, and 10 and 5 uploaded assets give 15.
		/// Returns at once when there are no runs, leaving Status unchanged.
		/// </summary>
		public void UpdateStatus()
		{
			if(RunStatuses.Count == 0)
				return;
			
			var lastStatus = RunStatuses.Last();
			
			// Only an unfinished last run gets its throughput refreshed; completed runs keep their
			// final rate.
			if(lastStatus.CompletedOn == null)
				lastStatus.UpdateStats();
			
			Status.Abort = RunStatuses.Any(s => s.Abort);
			// LINQ Min and Max over nullable values skip nulls. StartedOn becomes the earliest
			// known start and CompletedOn the latest completion of any run, which can be set while
			// the last run has not completed.
			Status.StartedOn = RunStatuses.Min(s => s.StartedOn);
			Status.CompletedOn = RunStatuses.Max(s => s.CompletedOn);
			
			// User Records
			Status.UserRecordsStatus.TotalRecordCount = RunStatuses.Max(s => s.UserRecordsStatus.TotalRecordCount);
			Status.UserRecordsStatus.MigratedRecordCount = RunStatuses.Max(s => s.UserRecordsStatus.MigratedRecordCount);
			Status.UserRecordsStatus.AlreadyMigratedRecordCount = RunStatuses.Max(s => s.UserRecordsStatus.AlreadyMigratedRecordCount);
			Status.UserRecordsStatus.ConflictedRecordCount = RunStatuses.Max(s => s.UserRecordsStatus.ConflictedRecordCount);
			
			Status.UserRecordsStatus.BytesToUpload = RunStatuses.Sum(s => s.UserRecordsStatus.BytesToUpload);
			Status.UserRecordsStatus.BytesUploaded = RunStatuses.Sum(s => s.UserRecordsStatus.BytesUploaded);
			
			Status.UserRecordsStatus.AssetsToUpload = RunStatuses.Sum(s => s.UserRecordsStatus.AssetsToUpload);
			Status.UserRecordsStatus.AssetsUploaded = RunStatuses.Sum(s => s.UserRecordsStatus.AssetsUploaded);
			
			// Failed Records
			if(Status.UserRecordsStatus.FailedRecords == null)
				Status.UserRecordsStatus.FailedRecords = new List<RecordMigrationFailure>();
			
			// The list is rebuilt on every call; clearing it keeps failures from earlier calls
			// from being listed twice.
			Status.UserRecordsStatus.FailedRecords.Clear();
			
			// Keys are OwnerId:RecordId. The set is shared with the group pass below, so each
			// failure is listed once in the whole aggregate, where it is first met: user records
			// before groups, earlier runs before later ones.
			var processed = new HashSet<string>();
			
			foreach(var status in RunStatuses)
			{
				if(status.UserRecordsStatus.FailedRecords != null)
				{
					foreach(var fail in status.UserRecordsStatus.FailedRecords)
					{
						if(processed.Add(fail.OwnerId + ":" + fail.RecordId))
							Status.UserRecordsStatus.FailedRecords.Add(fail);
					}
				}
			}
			
			// User Variables
			Status.UserVariablesStatus.MigratedVariableCount = RunStatuses.Max(s => s.UserVariablesStatus.MigratedVariableCount);
			Status.UserVariablesStatus.MigratedVariableDefinitionCount = RunStatuses.Max(s => s.UserVariablesStatus.MigratedVariableDefinitionCount);
			
			// Contacts
			Status.TotalContactCount = RunStatuses.Max(s => s.TotalContactCount);
			Status.MigratedContactCount = RunStatuses.Max(s => s.MigratedContactCount);
			Status.MigratedMessageCount = RunStatuses.Max(s => s.MigratedMessageCount);
		
			// Groups
			Status.TotalGroupCount = RunStatuses.Max(s => s.TotalGroupCount);
			Status.MigratedGroupCount = RunStatuses.Max(s => s.MigratedGroupCount);
			
			// Activity
			Status.CurrentlyMigratingName = lastStatus.CurrentlyMigratingName;
			// Activity fields and the rate are copied from the last run only, not merged across
			// runs.
			Status.CurrentlyMigratingItem = lastStatus.CurrentlyMigratingItem;
			Status.RecordsPerMinute = lastStatus.RecordsPerMinute;
			
			// Groups
			if(Status.GroupStatuses != null)
			{
				// Zeroes the member count and the fields that MergeStatus adds to, because the
				// loop below builds them up again from every run and would otherwise double them
				// on each call. The max-merged record and variable counts are not reset, so they
				// never fall below a value seen in an earlier call.
				foreach(var gs in Status.GroupStatuses)
				{
					gs.MigratedMemberCount = 0;
					
					gs.RecordsStatus.AssetsToUpload = 0;
					gs.RecordsStatus.AssetsUploaded = 0;
					gs.RecordsStatus.BytesToUpload = 0;
					gs.RecordsStatus.BytesUploaded = 0;
					gs.RecordsStatus.FailedRecords?.Clear();
				}
			}
			
			foreach(var s in RunStatuses)
			{
				if(s.GroupStatuses != null)
				{
					foreach(var rgs in s.GroupStatuses)
					{
						// Creates the aggregate entry for a group the first time any run reports
						// it, matched by owner id.
						var gs = Status.GetGroupStatus(rgs.OwnerId, rgs.GroupName);
						
						// The member count keeps the highest value any run reported.
						gs.MigratedMemberCount = MathX.Max(gs.MigratedMemberCount, rgs.MigratedMemberCount);
						
						if(gs.RecordsStatus.FailedRecords == null)
							gs.RecordsStatus.FailedRecords = new List<RecordMigrationFailure>();
						
						if(rgs.RecordsStatus.FailedRecords != null)
						{
							foreach(var rf in rgs.RecordsStatus.FailedRecords)
							{
								if(processed.Add(rf.OwnerId + ":" + rf.RecordId))
									gs.RecordsStatus.FailedRecords.Add(rf);
							}
						}
						
						MergeStatus(gs.RecordsStatus, rgs.RecordsStatus);
						MergeStatus(gs.VariablesStatus, rgs.VariablesStatus);
					}
				}
			}
		}
		
		/// <summary>
		/// Keeps the larger of each variable counter, so merging the same source twice changes
		/// nothing.
		/// </summary>
		public void MergeStatus(VariableMigrationStatus target, VariableMigrationStatus source)
		{
			target.MigratedVariableCount = MathX.Max(target.MigratedVariableCount, source.MigratedVariableCount);
			target.MigratedVariableDefinitionCount = MathX.Max(target.MigratedVariableDefinitionCount, source.MigratedVariableDefinitionCount);
		}

		/// <summary>
		/// Counts and TotalRecordCount keep the larger value, while the asset and byte figures are
		/// added. Merging the same source twice therefore changes the result, so callers must zero
		/// those four fields before re-merging, as UpdateStatus does.
		/// </summary>
		public void MergeStatus(RecordMigrationStatus target, RecordMigrationStatus source)
		{
			target.MigratedRecordCount = MathX.Max(target.MigratedRecordCount, source.MigratedRecordCount);
			target.AlreadyMigratedRecordCount = MathX.Max(target.AlreadyMigratedRecordCount, source.AlreadyMigratedRecordCount);
			target.ConflictedRecordCount = MathX.Max(target.ConflictedRecordCount, source.ConflictedRecordCount);
			
			target.TotalRecordCount = MathX.Max(target.TotalRecordCount, source.TotalRecordCount);
			
			target.AssetsToUpload += source.AssetsToUpload;
			target.AssetsUploaded += source.AssetsUploaded;
			target.BytesToUpload += source.BytesToUpload;
			target.BytesUploaded += source.BytesUploaded;
		}
	}

	/// <summary>
	/// Per-group progress, identified by OwnerId when looked up through GetGroupStatus.
	/// </summary>
	public class GroupMigrationStatus
	{
		[JsonProperty(PropertyName = "ownerId")]
        [System.Text.Json.Serialization.JsonPropertyName("ownerId")]
        public string OwnerId
		{
			get;
			set;
		}

		[JsonProperty(PropertyName = "groupName")]
        [System.Text.Json.Serialization.JsonPropertyName("groupName")]
        public string GroupName
		{
			get;
			set;
		}

		[JsonProperty(PropertyName = "migratedMemberCount")]
        [System.Text.Json.Serialization.JsonPropertyName("migratedMemberCount")]
        public int MigratedMemberCount
		{
			get;
			set;
		}
		
		/// <summary>
		/// Both sub-statuses are created with the object, so the totals and merges can read them
		/// without null checks.
		/// </summary>
		[JsonProperty(PropertyName = "recordsStatus")]
        [System.Text.Json.Serialization.JsonPropertyName("recordsStatus")]
        public RecordMigrationStatus RecordsStatus
		{
			get;
			set;
		} = new RecordMigrationStatus();
		
		[JsonProperty(PropertyName = "variablesStatus")]
        [System.Text.Json.Serialization.JsonPropertyName("variablesStatus")]
        public VariableMigrationStatus VariablesStatus
		{
			get;
			set;
		} = new VariableMigrationStatus();
	}

	/// <summary>
	/// One record that failed to migrate; OwnerId and RecordId together form the key that
	/// UpdateStatus deduplicates on.
	/// </summary>
	public class RecordMigrationFailure
	{
		[JsonProperty(PropertyName = "recordId")]
        [System.Text.Json.Serialization.JsonPropertyName("recordId")]
        public string RecordId
		{
			get;
			set;
		}
		
		[JsonProperty(PropertyName = "ownerId")]
        [System.Text.Json.Serialization.JsonPropertyName("ownerId")]
        public string OwnerId
		{
			get;
			set;
		}
		
		[JsonProperty(PropertyName = "recordName")]
        [System.Text.Json.Serialization.JsonPropertyName("recordName")]
        public string RecordName
		{
			get;
			set;
		}
		
		[JsonProperty(PropertyName = "recordPath")]
        [System.Text.Json.Serialization.JsonPropertyName("recordPath")]
        public string RecordPath
		{
			get;
			set;
		}
		
		[JsonProperty(PropertyName = "failureReason")]
        [System.Text.Json.Serialization.JsonPropertyName("failureReason")]
        public string FailureReason
		{
			get;
			set;
		}
	}
}
