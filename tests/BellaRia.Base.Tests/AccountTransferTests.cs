/*
 * Integration tests that move one account's data from the shared cloud fixture to a second,
 * freshly initialised cloud that uses another platform profile, then read the target back to check
 * what arrived. Each test builds its source data through the helpers below, creates a target
 * CloudFixture that it disposes in a finally block, and calls Move to recreate the users there and
 * get an AccountTransferController. After Transfer returns, the tests assert on the controller's
 * status counters, its progress messages and the records stored at the target. The last test uses
 * no cloud and checks only how AccountMigrationTask merges the statuses of several runs.
 */
using System.Security.Cryptography;
using Xunit;

namespace BellaRia.Base.Tests;

/// <summary>
/// Joins the "cloud" xUnit collection, so these tests don't run in parallel with other classes in
/// it, and the CloudFixture passed to the constructor is the collection's shared one.
/// </summary>
[Collection("cloud")]
public class AccountTransferTests
{
	static readonly IPlatformProfile Verdant = new PlatformProfile("Verdant", "Verd", "VD");

	/// <summary>
	/// Source cloud shared by every test in the collection; each test creates its own target.
	/// </summary>
	readonly CloudFixture fixture;

	public AccountTransferTests(CloudFixture fixture)
	{
		this.fixture = fixture;
	}

	/// <summary>Brings the users over to the target under their ids; the first, signed in there on Verdant, is moved.</summary>
	static async Task<(BellaRiaInterface Moved, AccountTransferController Transfer)> Move(CloudFixture target, AccountMigrationConfig config, params BellaRiaInterface[] users)
	{
		// Each user is created on the target under its source id, with the same username, an email
		// built from it and the fixture's shared password, so ids referred to by contacts,
		// messages and groups resolve there.
		foreach (var user in users)
		{
			var name = user.Session.CurrentUsername;
			await target.Admin(HttpMethod.Put, "users/" + user.CurrentUserID, new { username = name, email = name + "@example.com", password = CloudFixture.Password });
		}
		// A new client on the Verdant profile against the target's config, given two fresh GUID
		// strings.
		var moved = new BellaRiaInterface(Verdant, target.Config(), Guid.NewGuid().ToString(), Guid.NewGuid().ToString());
		// Signs in as the first user only; users[0] must exist, so at least one user is required.
		var login = await moved.Session.Login(users[0].Session.CurrentUsername, new PasswordLogin(CloudFixture.Password), moved.SecretMachineId, false, null);
		Assert.True(login.IsOK, login.Content);
		// The controller reads from the first user's source store and writes to the signed-in
		// target store, under migration id "migration-1".
		return (moved, new AccountTransferController(new CloudAccountDataStore(users[0]), new CloudAccountDataStore(moved), "migration-1", config));
	}

	/// <summary>
	/// Starts from a cleared config and enables only user records, so a transfer moves records and
	/// nothing else unless a test turns more on.
	/// </summary>
	static AccountMigrationConfig RecordsOnly(bool forceOverwrite = false)
	{
		var config = new AccountMigrationConfig { ForceOverwrite = forceOverwrite };
		config.ClearAll();
		config.MigrateUserRecords = true;
		return config;
	}

	static async Task<DBAsset> UploadAsset(BellaRiaInterface cloud, string ownerId, int size)
	{
		// The asset's signature is the lowercase hex SHA-256 of random bytes, so every call gives
		// a new hash.
		var bytes = RandomNumberGenerator.GetBytes(size);
		var hash = Convert.ToHexStringLower(SHA256.HashData(bytes));
		var upload = await cloud.Assets.CreateStreamAssetUploadTask(ownerId, hash, null, new MemoryStream(bytes)).RunUpload();
		Assert.True(upload.IsOK, upload.Content);
		// Returned for a record's AssetManifest; Bytes is the size uploaded, which the byte totals
		// in the tests add up.
		return new DBAsset { Hash = hash, Bytes = size };
	}

	/// <summary>
	/// Name equals the id, and the first asset, if any, becomes the AssetURI with a .brson
	/// extension; the fixed thumbnail URI and tag let the tests see both rewritten for the target
	/// platform.
	/// </summary>
	static Record New(string ownerId, string id, string type, params DBAsset[] assets) => new()
	{
		OwnerId = ownerId, RecordId = id, Name = id, Path = "Inventory", RecordType = type, AssetManifest = [.. assets],
		AssetURI = assets.Length > 0 ? $"belladb:///{assets[0].Hash}.brson" : null,
		ThumbnailURI = "belladb:///thumb.webp",
		Tags = ["made in BellaRia"],
		Version = new RecordVersion(0, 1, null, "M-test"),
	};

	static async Task Store(BellaRiaInterface cloud, Record record)
	{
		// The result's Content is passed as the assertion message so a failed upsert shows the
		// reason.
		var stored = await cloud.Records.UpsertRecord(record);
		Assert.True(stored.IsOK, stored.Content);
	}

	static async Task DefineFavorite(CloudFixture cloud, IPlatformProfile platform, FavoriteEntity entity)
	{
		// FavoriteVariable gives a path of the form owner.subpath; it is split at the first dot to
		// define the variable as a uri through the admin API, and a path with no dot would make
		// the range throw.
		var path = platform.FavoriteVariable(entity);
		var dot = path.IndexOf('.');
		await cloud.Admin(HttpMethod.Put, "vardefs", new CloudVariableDefinition { DefinitionOwnerId = path[..dot], Subpath = path[(dot + 1)..], VariableType = "uri" });
	}

	static Message Text(string from, string to, string text, int minute)
	{
		// Send times are a fixed base plus the given minutes, so a larger minute makes a newer
		// message.
		var message = new Message { Id = Message.GenerateId(), SenderId = from, RecipientId = to, MessageType = MessageType.Text, SendTime = new DateTime(2020, 1, 1).AddMinutes(minute) };
		message.SetContent(text);
		return message;
	}

	// N2: a user with a contact, messages, a group with a member and a record, variables, a favourite
	// and records with assets moves to a second cloud on another platform profile
	[Fact]
	public async Task AccountMovesToAnotherCloud()
	{
		// The assertions below expect these two users to be contacts of each other.
		var (me, friend) = await Hub.Contacts(fixture);
		var id = me.CurrentUserID;
		Assert.True((await me.Profile.UpdateProfile(new UserProfile { Tagline = "Builds worlds" })).IsOK);
		// One message each way, at minutes 1 and 2, so the target's listing order can be checked.
		Assert.True((await me.Messages.StoreMessage(Text(id, friend.CurrentUserID, "hello", 1))).IsOK);
		Assert.True((await me.Messages.StoreMessage(Text(friend.CurrentUserID, id, "hi back", 2))).IsOK);

		var group = (await me.Groups.CreateGroup(new Group { Name = "Builders" })).Entity;
		// The creator plus this member give the two members expected at the target.
		Assert.True((await me.Groups.AddGroupMember(new Member { GroupId = group.GroupId, UserId = friend.CurrentUserID })).IsOK);
		// The group's record carries a 2,000-byte asset owned by the group, not by the user.
		await Store(me, New(group.GroupId, "R-shared", RecordTypes.OBJECT, await UploadAsset(me, group.GroupId, 2_000)));

		Assert.True((await me.Variables.UpsertDefinition(new CloudVariableDefinition { DefinitionOwnerId = id, Subpath = "score", VariableType = "int" })).IsOK);
		// Variable paths are the owner id, a dot and the subpath defined above.
		Assert.True((await me.Variables.Upsert(new CloudVariable { VariableOwnerId = id, Path = id + ".score", Value = "42" })).IsOK);
		// The source profile's avatar favourite must be defined before a value can be stored under
		// it.
		await DefineFavorite(fixture, CloudFixture.Platform, FavoriteEntity.Avatar);
		var avatar = CloudFixture.Platform.FavoriteVariable(FavoriteEntity.Avatar);
		Assert.True((await me.Variables.Upsert(new CloudVariable { VariableOwnerId = id, Path = avatar, Value = "bellarec:///U-x/R-avatar" })).IsOK);

		var asset = await UploadAsset(me, id, 5_000);
		await Store(me, New(id, "R-Home", RecordTypes.WORLD, asset));
		await Store(me, New(id, "R-box", RecordTypes.OBJECT, await UploadAsset(me, id, 1_000)));

		// A second, independent cloud acts as the target.
		var target = new CloudFixture();
		await target.InitializeAsync();
		try
		{
			// The target needs the Verdant avatar and home favourites defined before the transfer
			// can write them.
			await DefineFavorite(target, Verdant, FavoriteEntity.Avatar);
			await DefineFavorite(target, Verdant, FavoriteEntity.Home);
			// With PreserveOldHome, the assertions expect the home to arrive as R-BR-Home instead
			// of R-Home and the Verdant home favourite to point to it.
			var config = new AccountMigrationConfig { PreserveOldHome = true, VariablesToMigrate = [id + ".score", avatar] };
			// The friend is recreated too, so the contact, messages and group member have a user
			// to refer to.
			var (moved, transfer) = await Move(target, config, me, friend);
			var told = new List<string>();
			// Progress messages are gathered under a lock so the list is only changed by one
			// handler call at a time.
			transfer.ProgressMessagePosted += m => { lock (told) told.Add(m); };
			Assert.True(await transfer.Transfer(CancellationToken.None), transfer.Status.Error);

			var status = transfer.Status;
			Assert.Equal("Complete", status.Phase);
			// One contact found and moved, and both messages moved.
			Assert.Equal((1, 1, 2), (status.TotalContactCount, status.MigratedContactCount, status.MigratedMessageCount));
			var (mine, ours) = (status.UserRecordsStatus, status.GroupStatuses[0].RecordsStatus);
			// Two user records, two variables (score and the avatar favourite) and one variable
			// definition.
			Assert.Equal((2, 2, 1), (mine.MigratedRecordCount, status.TotalMigratedVariableCount, status.TotalMigratedVariableDefinitionCount));
			Assert.Equal((1, 1, 2), (status.TotalGroupCount, status.MigratedGroupCount, status.TotalMigratedMemberCount));
			// Three records in all: the two user records plus the group's one, none failed.
			Assert.Equal((3, 3, 0), (status.TotalRecordCount, status.TotalProcessedRecordCount, status.TotalFailedRecordCount));
			// Three assets uploaded: 5,000 + 1,000 for the user and 2,000 for the group, 8,000
			// bytes.
			Assert.Equal((3, 8_000L), (mine.AssetsUploaded + ours.AssetsUploaded, mine.BytesUploaded + ours.BytesUploaded));
			Assert.Contains("Transfer complete", told);

			Assert.Equal("Builds worlds", (await moved.Users.GetUser(id)).Entity.Profile.Tagline);
			Assert.Contains((await moved.Contacts.GetContacts()).Entity, c => c.ContactUserId == friend.CurrentUserID);
			// The newer message (minute 2) comes first.
			Assert.Equal(["hi back", "hello"], (await moved.Messages.GetMessages(null, 10, friend.CurrentUserID, false)).Entity.Select(m => m.ExtractContent<string>()));
			Assert.Equal("Builders", (await moved.Groups.GetGroup(group.GroupId)).Entity.Name);
			Assert.Equal(2, (await moved.Groups.GetGroupMembers(group.GroupId)).Entity.Count);

			async Task<string> Var(string path) => (await moved.Variables.Get(id, path)).Entity?.Value;
			Assert.Equal("42", await Var(id + ".score"));
			Assert.Equal("bellarec:///U-x/R-avatar", await Var(Verdant.FavoriteVariable(FavoriteEntity.Avatar)));
			// The home favourite is set on the target to the renamed home record under the verdrec
			// scheme.
			Assert.Equal($"verdrec:///{id}/R-BR-Home", await Var(Verdant.FavoriteVariable(FavoriteEntity.Home)));

			Assert.False((await moved.Records.GetRecord<Record>(id, "R-Home")).IsOK);
			var home = (await moved.Records.GetRecord<Record>(id, "R-BR-Home")).Entity;
			// Asset and thumbnail URIs move to the verddb scheme and the tag names the target
			// platform.
			Assert.Equal(($"verddb:///{asset.Hash}.brson", "verddb:///thumb.webp", "made in Verdant"), (home.AssetURI, home.ThumbnailURI, home.Tags.Single()));
			Assert.Equal("migration-1", home.MigrationMetadata.MigrationId);
			Assert.True((await moved.Records.GetRecord<Record>(group.GroupId, "R-shared")).IsOK);
			// 6,000 = 5,000 + 1,000 from the user's own records; the group's 2,000-byte asset is
			// not charged to the user.
			Assert.Equal(6_000L, (await moved.Storage.GetStorage(id)).Entity.UsedBytes);
		}
		finally
		{
			await target.DisposeAsync();
		}
	}

	// A home or settings record changed at the target after an earlier migration is in conflict and
	// left as it is; ForceOverwrite stores it over, keeping the earlier migration's metadata
	[Fact]
	public async Task ChangedSettingsConflictUnlessForced()
	{
		var me = await fixture.NewUser();
		var id = me.CurrentUserID;
		await Store(me, New(id, "R-Settings", RecordTypes.OBJECT));
		var target = new CloudFixture();
		await target.InitializeAsync();
		try
		{
			// Only records move, so the conflict is the sole outcome to check.
			var (moved, transfer) = await Move(target, RecordsOnly(), me);
			var settings = New(id, "R-Settings", RecordTypes.OBJECT);
			settings.Name = "Changed here";
			// Metadata from an earlier migration, together with the changed name, makes the target
			// copy look edited since that migration.
			settings.MigrationMetadata = new MigrationMetadata { MigrationId = "migration-0", TargetVersion = new RecordVersion(7, 1, null, "M-old") };
			await Store(moved, settings);

			// A conflict does not make the transfer fail.
			Assert.True(await transfer.Transfer(CancellationToken.None));
			var records = transfer.Status.UserRecordsStatus;
			// The conflicted record is counted, not migrated, and listed among FailedRecords.
			Assert.Equal((1, 0), (records.ConflictedRecordCount, records.MigratedRecordCount));
			Assert.Equal("R-Settings", Assert.Single(records.FailedRecords).RecordId);
			// Read without the cache so the stored target copy is seen.
			Assert.Equal("Changed here", (await moved.Records.GetRecord<Record>(id, "R-Settings", allowCachedResult: false)).Entity.Name);

			// A second controller with its own migration id and ForceOverwrite set.
			var forced = new AccountTransferController(new CloudAccountDataStore(me), new CloudAccountDataStore(moved), "migration-2", RecordsOnly(forceOverwrite: true));
			Assert.True(await forced.Transfer(CancellationToken.None));
			Assert.Equal(1, forced.Status.UserRecordsStatus.MigratedRecordCount);
			var stored = (await moved.Records.GetRecord<Record>(id, "R-Settings", allowCachedResult: false)).Entity;
			// The name is the source's again (New sets it to the id), and the earlier migration's
			// metadata survives as PreviousMigration.
			Assert.Equal(("R-Settings", "migration-0"), (stored.Name, stored.MigrationMetadata.PreviousMigration.MigrationId));
		}
		finally
		{
			await target.DisposeAsync();
		}
	}

	// A transfer cancelled in the contacts, then in the records, marks neither done, so the next run
	// brings both over
	[Fact]
	public async Task CancelledTransferResumes()
	{
		var (me, friend) = await Hub.Contacts(fixture);
		var id = me.CurrentUserID;
		await Store(me, New(id, "R-box", RecordTypes.OBJECT));
		var target = new CloudFixture();
		await target.InitializeAsync();
		try
		{
			// Contacts are enabled on top of records so there are two steps to cancel in.
			var config = RecordsOnly();
			config.MigrateContacts = true;
			var (moved, transfer) = await Move(target, config, me, friend);
			var cancel = new CancellationTokenSource();
			string stopAt = null;
			// Cancels the current source as soon as a progress message starts with the chosen step
			// text; the text must match the controller's messages exactly.
			transfer.ProgressMessagePosted += m => { if (stopAt != null && m.StartsWith(stopAt)) cancel.Cancel(); };
			foreach (var step in new[] { "Transfering contacts", "Transferring records" })
			{
				(cancel, stopAt) = (new CancellationTokenSource(), step);
				// The same controller is reused each time, and a cancelled run returns false.
				Assert.False(await transfer.Transfer(cancel.Token));
			}
			// Without clearing, the final run would cancel itself at the same step.
			stopAt = null;

			// The third run on the same controller must still bring over both the contact and the
			// record.
			Assert.True(await transfer.Transfer(CancellationToken.None), transfer.Status.Error);
			Assert.Contains((await moved.Contacts.GetContacts()).Entity, c => c.ContactUserId == friend.CurrentUserID);
			Assert.True((await moved.Records.GetRecord<Record>(id, "R-box")).IsOK);
		}
		finally
		{
			await target.DisposeAsync();
		}
	}

	// A target out of space aborts the transfer with that error, the record failed
	[Fact]
	public async Task OutOfSpaceAborts()
	{
		var me = await fixture.NewUser();
		var id = me.CurrentUserID;
		await Store(me, New(id, "R-big", RecordTypes.OBJECT, await UploadAsset(me, id, 5_000)));
		var target = new CloudFixture();
		await target.InitializeAsync();
		try
		{
			// A quota of 3,000 bytes is below the 5,000-byte asset, so its upload cannot fit.
			target.State().UserQuotaBytes = 3_000;
			var (moved, transfer) = await Move(target, RecordsOnly(), me);
			Assert.False(await transfer.Transfer(CancellationToken.None));
			// Running out of space ends the run in the Error phase with Abort set, not just a
			// failed record.
			Assert.Equal(("Error", true), (transfer.Status.Phase, transfer.Status.Abort));
			Assert.Contains("Out of space", transfer.Status.Error);
			var failure = Assert.Single(transfer.Status.UserRecordsStatus.FailedRecords);
			Assert.Contains("Out of space", failure.FailureReason);
			// The record is not stored at the target.
			Assert.False((await moved.Records.GetRecord<Record>(id, "R-big")).IsOK);
		}
		finally
		{
			await target.DisposeAsync();
		}
	}

	// The totals of a task over its runs: counts are the most any run reached, bytes add up, and a
	// record that failed in several runs counts once
	[Fact]
	public void TaskStatusMergesItsRuns()
	{
		// Builds one finished run whose user records and group "G-a" both have the given counts,
		// each with the same failed record "R-bad".
		AccountMigrationStatus Run(int migrated, long bytes, int members)
		{
			var run = new AccountMigrationStatus { StartedOn = DateTimeOffset.UtcNow, CompletedOn = DateTimeOffset.UtcNow };
			(run.UserRecordsStatus.MigratedRecordCount, run.UserRecordsStatus.BytesUploaded) = (migrated, bytes);
			run.UserRecordsStatus.FailedRecords = [new RecordMigrationFailure { OwnerId = "U-a", RecordId = "R-bad" }];
			var group = run.GetGroupStatus("G-a", "Builders");
			(group.MigratedMemberCount, group.RecordsStatus.MigratedRecordCount, group.RecordsStatus.BytesUploaded) = (members, migrated, bytes);
			group.RecordsStatus.FailedRecords = [new RecordMigrationFailure { OwnerId = "G-a", RecordId = "R-bad" }];
			return run;
		}
		// Two runs: 3 records, 100 bytes, 2 members, then 1 record, 50 bytes, 4 members.
		var task = new AccountMigrationTask { RunStatuses = [Run(3, 100, 2), Run(1, 50, 4)] };
		task.UpdateStatus();
		// Calling UpdateStatus a second time must give the same totals, not add the runs again.
		task.UpdateStatus();
		var status = task.Status;
		// Records take the highest run count (3), bytes add (100 + 50 = 150), and the repeated
		// failure counts once.
		Assert.Equal((3, 150L, 1), (status.UserRecordsStatus.MigratedRecordCount, status.UserRecordsStatus.BytesUploaded, status.UserRecordsStatus.FailedRecords.Count));
		var group = Assert.Single(status.GroupStatuses);
		Assert.Equal((4, 3, 150L), (group.MigratedMemberCount, group.RecordsStatus.MigratedRecordCount, group.RecordsStatus.BytesUploaded));
		// 8 equals 3 migrated plus 1 failed for the user and the same for the group; 2 is one
		// failure in each.
		Assert.Equal((8, 2), (status.TotalProcessedRecordCount, status.TotalFailedRecordCount));
	}
}
