/*
 * Stand-in of the cloud service: the records it keeps, per owner and record id, and their audit
 * log.
 */
using BellaRia.Base;

namespace CloudServer;

public sealed partial class State
{
	public readonly Dictionary<(string Owner, string Id), Record> Records = [];
	/// <summary>One entry per change, oldest first.</summary>
	public readonly List<RecordAuditInfo> RecordAudit = [];
}
