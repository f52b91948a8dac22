/*
 * Upload states, from UploadingChunks at 0 through Failed at 3.
 */
namespace BellaRia.Base;

public enum UploadState
{
	UploadingChunks,
	Finalizing,
	Uploaded,
	Failed
}
