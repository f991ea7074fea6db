/*
 * Starts real ClientHttpApi instances and talks to them over HTTP through one shared HttpClient.
 * The first test checks the served page, the window-title callback and the windows-for-player
 * routes against a recording double. The second test lets two instances compete for input focus.
 * Answers come back as {"Ok":[...]} or {"Err":[...]}, and each instance's CancellationTokenSource
 * is cancelled in a finally block, whether or not an assertion failed.
 */
using BotLab.Client.GUI.EventToElmApp;
using Pine;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace BotLab.Client.Tests;

/// <summary>
/// Each test starts its instances on the port range of the program and stops them at its end.
/// </summary>
public class ClientHttpApiTests
{
    static readonly HttpClient httpClient = new();

    /// <summary>
    /// With no titles list the title callback does nothing, through the null-conditional Add, and
    /// with no double the windows factory returns null.
    /// </summary>
    static (ClientHttpApi api, CancellationTokenSource appClosed) Start(
        List<string> titles = null, WindowsForPlayerDouble windowsForPlayer = null)
    {
        var appClosed = new CancellationTokenSource();

        var api = new ClientHttpApi(
            ElmApp.FrontendHtml.Value.Unpack(fromErr: error => error, fromOk: html => html),
            title => titles?.Add(title),
            appClosed.Token,
            new StartArgumentsStruct(["--bot", "x"]),
            [],
            importArtifactPath: () => null,
            () => windowsForPlayer);

        return (api, appClosed);
    }

    /// <summary>
    /// EnsureSuccessStatusCode throws on any status outside 2xx, so a failed request fails the test
    /// before any body is compared; only the first of the instance's URLs is used.
    /// </summary>
    static async Task<string> PostAsync(ClientHttpApi api, string path, string body = "") =>
        await (await httpClient.PostAsync(api.Urls.First() + path, new StringContent(body))).EnsureSuccessStatusCode().Content.ReadAsStringAsync();

    [Fact]
    public async Task Page_title_and_windows_for_player_are_reached_through_http()
    {
        var titles = new List<string>();
        var windowsForPlayer = new WindowsForPlayerDouble();
        var (api, appClosed) = Start(titles, windowsForPlayer);

        try
        {
            // The page at the root URL must name the open-window route.
            Assert.Contains("/api/windows-for-player/open-window", await httpClient.GetStringAsync(api.Urls.First()));

            // The request body, not a query parameter, carries the new title to the callback.
            await PostAsync(api, "/api/window-title", "new title");
            Assert.Equal(["new title"], titles);

            // The double ignores the request and always opens window "1" of process "123"; the
            // answer is the Ok case wrapping that record.
            Assert.Equal(
                """{"Ok":[{"windowId":"1","osProcessId":"123"}]}""",
                await PostAsync(api, "/api/windows-for-player/open-window", """{"windowType":{"Nothing":[]}}"""));

            Assert.Equal(
                """{"Ok":[{"InvokeMethodOnWindowResultWithoutValue":[]}]}""",
                await PostAsync(api, "/api/windows-for-player/invoke-method?windowId=1", """{"CloseWindowMethod":[]}"""));

            // Window "9" is unknown to the double, so the error comes back in the body as an Err
            // case while the HTTP status still counts as success.
            Assert.Equal(
                """{"Err":[{"WindowNotFoundError":[{"openWindowsIds":["1"]}]}]}""",
                await PostAsync(api, "/api/windows-for-player/invoke-method?windowId=9", """{"CloseWindowMethod":[]}"""));

            // Both invocations reached the double in order, the one for the unknown window too.
            Assert.Equal(["1", "9"], windowsForPlayer.InvokedMethods.Select(invoked => invoked.windowId));
        }
        finally
        {
            appClosed.Cancel();
        }
    }

    [Fact]
    public async Task Input_focus_is_held_by_one_instance_at_a_time()
    {
        var (first, firstClosed) = Start();
        var (second, secondClosed) = Start();

        try
        {
            // Takes the single field of the Ok case; GetProperty throws if the answer is an Err.
            JsonElement RequestAsOk(string responseJson) =>
                JsonDocument.Parse(responseJson).RootElement.GetProperty("Ok")[0];

            var firstPort = new System.Uri(first.Urls.First()).Port;
            var secondPort = new System.Uri(second.Urls.First()).Port;

            // The first instance has no competitor holding focus, so it gets it within its wait of
            // 1000 ms.
            Assert.Equal(JsonValueKind.Object,
                RequestAsOk(await PostAsync(first, "/api/input-focus/request?maximumWaitMilliseconds=1000")).GetProperty("acquireInputFocusSuccess").ValueKind);

            // The second instance waits only 300 ms while the first still holds focus.
            var refused = RequestAsOk(await PostAsync(second, "/api/input-focus/request?maximumWaitMilliseconds=300"));

            // A refusal is still an Ok answer, with acquireInputFocusSuccess set to null and a
            // report of the search for other instances.
            Assert.Equal(JsonValueKind.Null, refused.GetProperty("acquireInputFocusSuccess").ValueKind);
            // The report must list the first instance's port with an object as its response, which
            // shows the second instance reached the holder.
            Assert.Contains(
                refused.GetProperty("lastSearchInstancesReport").GetProperty("testedPorts").EnumerateArray(),
                tested => tested.GetProperty("httpPort").GetInt32() == firstPort &&
                tested.GetProperty("response").ValueKind == JsonValueKind.Object);

            await PostAsync(first, "/api/input-focus/release");

            Assert.Equal(JsonValueKind.Object,
                RequestAsOk(await PostAsync(second, "/api/input-focus/request?maximumWaitMilliseconds=1000")).GetProperty("acquireInputFocusSuccess").ValueKind);

            var report = JsonSerializer.Deserialize<SessionInputFocusSchedulingReport>(
                await httpClient.GetStringAsync(second.Urls.First() + "/api/input-focus/report"));

            // Two requests count, the refused one and the successful one.
            Assert.Equal(2, report.InputFocusRequestCount);
            Assert.Equal(secondPort, report.OwnContactInfo.HttpPort);
            Assert.Contains(report.OtherInstancesCompetingForInputFocus, instance => instance.HttpPort == firstPort);
        }
        finally
        {
            firstClosed.Cancel();
            secondClosed.Cancel();
        }
    }
}
