/*
 * One side of an account transfer between two clouds: where the user's data is read from (the
 * source) or written to (the target). CloudAccountDataStore is the one over a signed-in cloud.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BellaRia.Base;

/// <summary>
/// A transfer reads from one store and writes through another, and each store method that takes a
/// source receives the store its data was read from.
/// </summary>
public interface IAccountDataStore
{
	/// <summary>
	/// Subscribers get progress text as the store raises it.
	/// </summary>
	public event Action<string> ProgressMessage;

	public string Name { get; }
	public string UserId { get; }
	public string Username { get; }
	/// <summary>
	/// This is the only property with a setter, so it is the only one the transfer code can assign.
	/// </summary>
	public string MigrationId { get; set; }
	public IPlatformProfile PlatformProfile { get; }
	public int FetchedGroupCount { get; }

	public Task Prepare();
	public Task Complete();

	public Task<User> GetUser();
	public Task StoreUserData(User user);
	public Task<List<PatreonFundingEvent>> GetPatreonFundingEvents();
	public Task StoreFundingEvent(PatreonFundingEvent fundingEvent);
	public Task<List<ExitMessage>> GetExitMessages();
	public Task StoreExitMessage(ExitMessage message);

	public Task<List<Contact>> GetContacts();
	public Task StoreContact(Contact contact, IAccountDataStore source);
	/// <summary>
	/// Messages are streamed one by one rather than returned as a list; the optional from time
	/// limits which messages are read.
	/// </summary>
	public IAsyncEnumerable<Message> GetMessages(string contactId, DateTime? from);
	public Task<DateTime> GetLatestMessageTime(string contactId);
	public Task StoreMessage(Message message, IAccountDataStore source);

	/// <summary>
	/// Each GroupData pairs a group with its storage, and StoreGroup takes the two back as separate
	/// arguments.
	/// </summary>
	public IAsyncEnumerable<GroupData> GetGroups();
	public Task StoreGroup(Group group, Storage storage, IAccountDataStore source);
	public Task<List<MemberData>> GetMembers(string groupId);
	/// <summary>
	/// Both the group and its storage are passed again with each member.
	/// </summary>
	public Task StoreMember(Group group, Member member, Storage storage, IAccountDataStore source);

	public Task<List<CloudVariableDefinition>> GetVariableDefinitions(string ownerId);
	public Task StoreDefinitions(List<CloudVariableDefinition> definitions, IAccountDataStore source);
	public Task<List<CloudVariable>> GetVariables(string ownerId);
	public Task<CloudVariable> GetVariable(string ownerId, string path);
	public Task StoreVariables(List<CloudVariable> variables, IAccountDataStore source);

	public Task<Record> GetRecord(string ownerId, string recordId);
	/// <summary>
	/// Records are streamed like messages, and searchProgressReport, null by default, receives
	/// search progress text.
	/// </summary>
	public IAsyncEnumerable<Record> GetRecords(string ownerId, DateTime? from, Action<string> searchProgressReport = null);
	public int FetchedRecordCount(string ownerId);
	public Task<DateTime?> GetLatestRecordTime(string ownerId);
	/// <summary>
	/// overwriteOnConflict is passed through to the store to decide a record conflict, and the
	/// outcome comes back as StoreResultData.
	/// </summary>
	public Task<StoreResultData> StoreRecord(Record record, IAccountDataStore source, RecordStatusCallbacks statusCallbacks, bool overwriteOnConflict);
	public IAsyncEnumerable<RecordAuditInfo> GetRecordAuditLog(string ownerId);
	public Task StoreRecordAudit(RecordAuditInfo auditInfo);

	/// <summary>
	/// Assets are named only by their hash, both to read their data and to get their size.
	/// </summary>
	public Task<AssetData> ReadAsset(string hash);
	public Task<long> GetAssetSize(string hash);
}
