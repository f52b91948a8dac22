/*
 * Record preprocess states, with Preprocessing at 0 as the default.
 */
namespace BellaRia.Base;

public enum RecordPreprocessState
{
	Preprocessing,
	Success,
	Failed
}
