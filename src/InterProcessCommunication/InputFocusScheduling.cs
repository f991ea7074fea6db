/*
 * Decides which one of several local instances holds the input focus, over HTTP on loopback. A
 * request probes every other port of the range at once and takes the lowest port among those that
 * answered and its own as the arbiter. It then asks the arbiter for the focus every 100 ms until
 * granted or out of time. On the arbiter side, Respond keeps at most one granted acquisition id
 * under a lock and clears it only on a release that names that id. The release action returned
 * with a grant sends that release to the same arbiter.
 */
using Pine;
using Pine.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace BotLab.Client.InterProcessCommunication;

/// <summary>
/// Lets only one of the program's instances on this machine hold the input focus at a time.
/// </summary>
public interface IInputFocusScheduling
{
    /// <summary>
    /// An error until the first search; if the search itself throws, the earlier value stays.
    /// </summary>
    Result<string, SearchInstancesReport> LastSearchForInstances { get; }

    InstanceContactInfo SelfInstanceContactInfo { get; }

    Result<string, RequestInputFocusResponse> RequestInputFocus(TimeSpan maximumWaitTime);
}

[JsonConverter(typeof(JsonConverterForChoiceType))]
public abstract record InterProcessRequest
{
    public record TestInstanceRequest
        : InterProcessRequest;

    public record AcquireInputFocusRequest
        : InterProcessRequest;

    /// <summary>
    /// The arbiter ignores an id that is not the current grant.
    /// </summary>
    public record ReleaseInputFocusRequest(string AcquisitionId)
        : InterProcessRequest;
}

/// <summary>
/// acquireInputFocusSuccess is null unless this answers an AcquireInputFocusRequest that was granted.
/// </summary>
public record InterProcessResponseWithProcessInfo(
    InstanceContactInfo processInfo,
    AcquireInputFocusSuccess acquireInputFocusSuccess);

/// <summary>
/// One report for each tested port, in the order of the range.
/// </summary>
public record SearchInstancesReport(
    IReadOnlyList<TestInstanceHttpPortReport> testedPorts)
{
    /// <summary>
    /// Every port that answered as an instance; the searching instance does not test its own port.
    /// </summary>
    public IEnumerable<InstanceContactInfo> GetInstancesCompetingForInputFocus() =>
        testedPorts.Where(report => report.response is not null).Select(report => report.response.processInfo);
}

/// <summary>
/// Instances talk through the ClientHttpApi of each, on loopback. The instance with the lowest port
/// among those found arbitrates: it grants the input focus while it holds no other acquisition.
/// </summary>
public class InputFocusSchedulingOnLoopback : IInputFocusScheduling
{
    static public string InterProcessPath => "/api/inter-process";

    /// <summary>
    /// Static, so every scheduler in the process shares it; three seconds bounds each probe and
    /// each acquire attempt.
    /// </summary>
    static readonly HttpClient httpClient = new() { Timeout = TimeSpan.FromSeconds(3) };

    readonly IReadOnlyList<int> httpPortRange;

    /// <summary>
    /// Guards grantedAcquisitionId, because requests from several instances can arrive on different
    /// threads.
    /// </summary>
    readonly object arbiterLock = new();

    /// <summary>
    /// Null while the focus is free; otherwise the id given to the holder.
    /// </summary>
    string grantedAcquisitionId = null;

    public InstanceContactInfo SelfInstanceContactInfo { get; }

    public Result<string, SearchInstancesReport> LastSearchForInstances { get; private set; } =
        Result<string, SearchInstancesReport>.err("No search yet");

    public InputFocusSchedulingOnLoopback(int selfHttpPort, IReadOnlyList<int> httpPortRange)
    {
        this.httpPortRange = httpPortRange;

        SelfInstanceContactInfo =
            new(Environment.ProcessId, selfHttpPort, ClientProgram.ClientVersionId, Process.GetCurrentProcess().StartTime);
    }

    /// <summary>
    /// What this instance answers to another, as the arbiter or as one found in a search.
    /// </summary>
    public InterProcessResponseWithProcessInfo Respond(InterProcessRequestWithClientInfo requestWithClientInfo)
    {
        lock (arbiterLock)
        {
            AcquireInputFocusSuccess granted = null;

            // An acquire while a grant is held gets a null success, which the requester takes as a
            // reason to keep waiting.
            if (requestWithClientInfo.request is InterProcessRequest.AcquireInputFocusRequest && grantedAcquisitionId is null)
            {
                grantedAcquisitionId = Guid.NewGuid().ToString();
                granted = new AcquireInputFocusSuccess(grantedAcquisitionId);
            }

            // A release with a stale or unknown id leaves the current grant in place.
            if (requestWithClientInfo.request is InterProcessRequest.ReleaseInputFocusRequest release &&
                release.AcquisitionId == grantedAcquisitionId)
                grantedAcquisitionId = null;

            // Test and release requests also get the contact info, and a search reads exactly
            // that.
            return new InterProcessResponseWithProcessInfo(SelfInstanceContactInfo, granted);
        }
    }

    public Result<string, RequestInputFocusResponse> RequestInputFocus(TimeSpan maximumWaitTime)
    {
        var stopwatch = Stopwatch.StartNew();

        try
        {
            var searchReport = SearchInstances();

            LastSearchForInstances = Result<string, SearchInstancesReport>.ok(searchReport);

            // Appending self makes sure Min has an element and lets this instance be its own
            // arbiter. Example: self on 47312, with 47311 and 47314 found, uses 47311.
            var arbiterPort =
                searchReport.GetInstancesCompetingForInputFocus()
                .Select(instance => instance.httpPort)
                .Append(SelfInstanceContactInfo.httpPort)
                .Min();

            while (true)
            {
                // The .Result blocks this thread; a failed send throws into the catch, and the
                // request ends as an error.
                var remoteResponseString =
                    SendRequestAsync(arbiterPort, new InterProcessRequest.AcquireInputFocusRequest()).Result;

                var granted =
                    JsonSerializer.Deserialize<InterProcessResponseWithProcessInfo>(remoteResponseString).acquireInputFocusSuccess;

                // The deadline is checked after each attempt, so at least one acquire is sent even
                // with a zero wait.
                if (granted is not null || maximumWaitTime <= stopwatch.Elapsed)
                {
                    return Result<string, RequestInputFocusResponse>.ok(
                        new RequestInputFocusResponse(
                            searchReport,
                            remoteResponseString,
                            granted is null ? null :
                            new RequestInputFocusResponseSuccess(
                                granted,
                                releaseInputFocus: () =>
                                SendRequestAsync(arbiterPort, new InterProcessRequest.ReleaseInputFocusRequest(granted.acquisitionId)).Wait())));
                }

                // The total wait can exceed the limit by up to one interval plus one request.
                Thread.Sleep(TimeSpan.FromMilliseconds(100));
            }
        }
        catch (Exception exception)
        {
            // GetBaseException unwraps the AggregateException that .Result puts around a task's
            // failure.
            return Result<string, RequestInputFocusResponse>.err(exception.GetBaseException().Message);
        }
    }

    /// <summary>
    /// All other ports are probed concurrently, so a search takes about as long as its slowest
    /// probe.
    /// </summary>
    SearchInstancesReport SearchInstances() =>
        new(Task.WhenAll(
            httpPortRange
            .Where(httpPort => httpPort != SelfInstanceContactInfo.httpPort)
            .Select(TestInstanceHttpPortAsync)).Result);

    async Task<TestInstanceHttpPortReport> TestInstanceHttpPortAsync(int httpPort)
    {
        var stopwatch = Stopwatch.StartNew();

        try
        {
            var response =
                JsonSerializer.Deserialize<InterProcessResponseWithProcessInfo>(
                    await SendRequestAsync(httpPort, new InterProcessRequest.TestInstanceRequest()));

            // A port counts as an instance only when it answered with a success status and
            // readable JSON.
            return new(httpPort, response, stopwatch.Elapsed, null);
        }
        catch (Exception exception)
        {
            // A closed port, a timeout, an error status or unreadable JSON ends here as a report
            // with a null response.
            return new(httpPort, null, stopwatch.Elapsed, exception.Message);
        }
    }

    async Task<string> SendRequestAsync(int httpPort, InterProcessRequest request)
    {
        using var httpResponse =
            await httpClient.PostAsync(
                "http://127.0.0.1:" + httpPort + InterProcessPath,
                new StringContent(JsonSerializer.Serialize(new InterProcessRequestWithClientInfo(SelfInstanceContactInfo, request))));

        // A non-success status throws, so only real answers reach the caller.
        return await httpResponse.EnsureSuccessStatusCode().Content.ReadAsStringAsync();
    }
}
