/*
 * Two record operations: Update is 0 and Delete is 1.
 */
namespace BellaRia.Base;

public enum RecordOperation
{
	Update,
	Delete
}
