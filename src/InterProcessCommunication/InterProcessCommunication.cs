/*
 * Declares record types that carry results of contacting other instances over HTTP and of input
 * focus requests, plus a machine clock. The clock turns Stopwatch ticks into elapsed time
 * independent of wall-clock changes.
 */
using BotLab.Client.BotInterface;
using Pine;
using System;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;

using System.Diagnostics;
using System.Numerics;

namespace BotLab.Client.InterProcessCommunication
{
    public record struct TestInstanceHttpPortReport(
        int httpPort,
        InterProcessResponseWithProcessInfo response,
        System.TimeSpan httpDuration,
        string exception);

    public record RequestInputFocusResponse(
        SearchInstancesReport lastSearchInstancesReport,
        string remoteResponseString,
        RequestInputFocusResponseSuccess success);

    public record RequestInputFocusResponseSuccess(
        AcquireInputFocusSuccess acquireInputFocusSuccess,
        System.Action releaseInputFocus);

    public record struct InstanceContactInfo(
        int processId,
        int httpPort,
        string versionId,
        System.DateTimeOffset processStartTime);

    class MachineClock
    {
        static public System.TimeSpan GetMachineRelativeTime()
        {
            // Multiplying before dividing keeps sub-tick precision, and BigInteger avoids overflow
            // of the product: timestamp 5,000,000 at frequency 10,000,000 gives 5,000,000,000 /
            // 10,000,000 = 500 ms.
            var timestampTimes1000 = System.Numerics.BigInteger.Multiply(Stopwatch.GetTimestamp(), 1000);

            var milliseconds = timestampTimes1000 / new System.Numerics.BigInteger(Stopwatch.Frequency);

            // The cast to long drops any fraction, so the result is whole milliseconds.
            return System.TimeSpan.FromMilliseconds((long)milliseconds);
        }
    }
}
