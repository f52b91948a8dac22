/*
 * Variable permission types: Read 0, Write 1, List 2.
 */
namespace BellaRia.Base;

public enum VariablePermissionType
{
	Read,
	Write,
	List
}
