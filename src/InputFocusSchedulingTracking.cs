/*
 * Wraps another input focus scheduler and passes every call through to it. Along the way it counts
 * focus requests, adds up the milliseconds each one took, and keeps the most recent instance
 * search report that a response carried. CompileReport turns these counters and that report into a
 * session summary, listing competing instances and this instance's own contact info. The counters
 * are updated with Interlocked, so concurrent requests can share one tracker.
 */
using BotLab.Client.GUI.EventToElmApp;
using BotLab.Client.InterProcessCommunication;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.DependencyInjection;
using Pine;
using System;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Web;

namespace BotLab.Client;

public class InputFocusSchedulingTracking : IInputFocusScheduling
{
    private int inputFocusRequestCount = 0;

    private long inputFocusRequestSumWaitMilliseconds = 0;

    public SearchInstancesReport? LastRequestSearchInstancesReport { get; private set; } = null;

    private readonly IInputFocusScheduling inputFocusScheduling;

    public InputFocusSchedulingTracking(IInputFocusScheduling inputFocusScheduling)
    {
        this.inputFocusScheduling = inputFocusScheduling;
    }

    public Result<string, SearchInstancesReport>
        LastSearchForInstances =>
        inputFocusScheduling.LastSearchForInstances;

    public InstanceContactInfo SelfInstanceContactInfo => inputFocusScheduling.SelfInstanceContactInfo;

    /// <summary>
    /// Competing instances come from the last kept report, or an empty list if no request has
    /// returned a report yet.
    /// </summary>
    public SessionInputFocusSchedulingReport CompileReport() =>
        new(
            InputFocusRequestCount: inputFocusRequestCount,
            InputFocusRequestSumWaitMilliseconds: (int)inputFocusRequestSumWaitMilliseconds,
            OtherInstancesCompetingForInputFocus: LastRequestSearchInstancesReport?.GetInstancesCompetingForInputFocus().Select(LocalBotLabInstanceContactInfo).ToImmutableList()
            ?? ImmutableList<LocalBotLabInstanceContactInfo>.Empty,
            OwnContactInfo: LocalBotLabInstanceContactInfo(SelfInstanceContactInfo));

    static public LocalBotLabInstanceContactInfo LocalBotLabInstanceContactInfo(
        InstanceContactInfo contactInfo) => new(
            ProcessId: contactInfo.processId,
            HttpPort: contactInfo.httpPort,
            VersionId: contactInfo.versionId);

    public Result<string, RequestInputFocusResponse> RequestInputFocus(TimeSpan maximumWaitTime)
    {
        // Counted before the inner call, so requests that throw or return an error are included in
        // the count.
        Interlocked.Increment(ref inputFocusRequestCount);

        var stopwatch = System.Diagnostics.Stopwatch.StartNew();

        try
        {
            var response =
                inputFocusScheduling.RequestInputFocus(maximumWaitTime);

            var lastSearchInstancesReport =
                response.Unpack(fromErr: _ => null, fromOk: ok => ok.lastSearchInstancesReport);

            // An error response or a null report leaves the previous report in place rather than
            // clearing it.
            LastRequestSearchInstancesReport =
                lastSearchInstancesReport ?? LastRequestSearchInstancesReport;

            return response;
        }
        finally
        {
            // Sits in finally so the elapsed time is added even when the inner call throws, and
            // failed requests still count toward the total wait.
            Interlocked.Add(ref inputFocusRequestSumWaitMilliseconds, stopwatch.ElapsedMilliseconds);
        }
    }
}
