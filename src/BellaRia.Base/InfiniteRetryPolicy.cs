/*
 * Gives the SignalR client a reconnect delay that is never null, so reconnecting never stops. The
 * delays are chosen by retry count, and the last one repeats.
 */
using System;
using System.Linq;
using Elements.Core;
using Microsoft.AspNetCore.SignalR.Client;

namespace BellaRia.Base;

public class InfiniteRetryPolicy : IRetryPolicy
{
    public readonly TimeSpan[] Intervals;

    public InfiniteRetryPolicy(params int[] secondIntervals)
    {
        Intervals = secondIntervals.Select(s => TimeSpan.FromSeconds(s)).ToArray();
    }

    public InfiniteRetryPolicy(params TimeSpan[] intervals)
    {
        Intervals = intervals;
    }

    public TimeSpan? NextRetryDelay(RetryContext retryContext)
    {
        // Example: with intervals 0, 2 and 10, retries 0, 1 and 2 wait 0, 2 and 10 seconds, and
        // retry 7 still waits 10.
        return Intervals[MathX.Clamp(retryContext.PreviousRetryCount, 0, Intervals.Length - 1)];
    }
}
