/*
 * States of a gather job, from waiting through finished or failed.
 */
namespace BellaRia.Base;

public enum GatherJobState
{
    Waiting,
    Initiating,
    Gathering,
    Finished,
    Failed
}
