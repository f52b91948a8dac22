/*
 * Registration states: Pending 0, Processing 1, Failed -1 and Done int.MaxValue, so Done compares
 * above every other state and Failed below.
 */
namespace BellaRia.Base;

public enum RegistrationState
{
	Pending,
	Processing,
	Done = int.MaxValue,
	Failed = -1
}
