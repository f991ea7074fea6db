/*
 * Hosts a loopback web server that serves the frontend page and a JSON API, and forwards the
 * page's calls to host callbacks, to the windows-for-player service and to the input focus
 * scheduler. The constructor tries the ports of ClientProgram.HttpPortRange in order and keeps the
 * first server that starts. Routes are mapped on each candidate before it starts, so the kept
 * server serves all of them. The release action of a granted input focus is held between the
 * request route and the release route, and the server stops when the app-closed token is
 * cancelled.
 */
using BotLab.Client.BotInterface;
using BotLab.Client.InterProcessCommunication;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Pine;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace BotLab.Client;

/// <summary>
/// Serves the frontend page on loopback and the API through which the page reaches the host. Its
/// port is also this instance's address for the other instances on the machine.
/// </summary>
public class ClientHttpApi
{
    /// <summary>
    /// The server that started; its port is this instance's address for input focus scheduling.
    /// </summary>
    readonly WebApplication webApplication;

    readonly string html;

    readonly Action<string> windowSetTitle;

    readonly GUI.EventToElmApp.StartArgumentsStruct startArguments;

    readonly IReadOnlyList<TreeNodeWithStringPath> bundledBotsTrees;

    readonly Func<string?> importArtifactPath;

    readonly Func<IWindowsForPlayer> startWindowsForPlayer;

    /// <summary>
    /// Null until the start route or the first windows route creates it; the start route replaces
    /// any earlier one.
    /// </summary>
    IWindowsForPlayer? windowsForPlayer = null;

    /// <summary>
    /// Each port attempt sets this and the next field. The search stops at the first server that
    /// starts, so they end up built for the port in use, and the routes read them at request time.
    /// </summary>
    InputFocusSchedulingOnLoopback inputFocusScheduling;

    InputFocusSchedulingTracking inputFocusSchedulingTracking;

    /// <summary>
    /// Release action of the last granted focus; a grant replaces it, and a request that is not
    /// granted leaves it in place.
    /// </summary>
    Action? releaseInputFocus = null;

    public ICollection<string> Urls => webApplication.Urls;

    public ClientHttpApi(
        string html,
        Action<string> windowSetTitle,
        CancellationToken appClosedCancellationToken,
        GUI.EventToElmApp.StartArgumentsStruct startArguments,
        IReadOnlyList<TreeNodeWithStringPath> bundledBotsTrees,
        Func<string?> importArtifactPath,
        Func<IWindowsForPlayer> startWindowsForPlayer)
    {
        this.html = html;
        this.windowSetTitle = windowSetTitle;
        this.startArguments = startArguments;
        this.bundledBotsTrees = bundledBotsTrees;
        this.importArtifactPath = importArtifactPath;
        this.startWindowsForPlayer = startWindowsForPlayer;

        // Select is lazy, so FirstOrDefault stops at the first port that starts and later ports
        // are never tried. Example: with 47310 taken, 47310 yields null and 47311 is used.
        webApplication =
            ClientProgram.HttpPortRange.Select(StartOnPortOrNull).FirstOrDefault(started => started is not null)
            ?? throw new IOException("No free port in " + string.Join(", ", ClientProgram.HttpPortRange));

        // Cancel returns only once the server stopped, so its port is free again.
        appClosedCancellationToken.Register(() => webApplication.StopAsync().Wait());
    }

    /// <summary>
    /// Returns null only when Start throws IOException; any other exception propagates out of the
    /// constructor.
    /// </summary>
    WebApplication? StartOnPortOrNull(int port)
    {
        var builder = WebApplication.CreateSlimBuilder();

        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls("http://127.0.0.1:" + port);

        var app = builder.Build();

        // Built before Start, with the candidate port, so the routes mapped next can reach it.
        inputFocusScheduling = new InputFocusSchedulingOnLoopback(port, ClientProgram.HttpPortRange);
        inputFocusSchedulingTracking = new InputFocusSchedulingTracking(inputFocusScheduling);

        MapRoutes(app);

        try
        {
            app.Start();
            return app;
        }
        catch (IOException)
        {
            // The port is taken, by another instance or another program.
            return null;
        }
    }

    void MapRoutes(WebApplication app)
    {
        app.MapGet("/", () => Results.Content(html, "text/html"));

        // The body is used as the title text as it is, not parsed as JSON.
        app.MapPost("/api/window-title", async (HttpRequest request) =>
            windowSetTitle(await new StreamReader(request.Body).ReadToEndAsync()));

        app.MapGet("/api/start-arguments", () => Json(startArguments));

        // One list for each bundled bot, holding the slash-joined paths of all files in its tree.
        app.MapGet("/api/bundled-bots", () =>
            Json(bundledBotsTrees.Select(botTree =>
                botTree.EnumerateBlobsTransitive().Select(blob => string.Join("/", blob.path)))));

        // The host is asked for a path; with a path, the file's bytes go back as a download,
        // otherwise a plain text reply.
        app.MapPost("/api/import-artifact", () =>
            importArtifactPath() is string filePath
            ?
            Results.File(File.ReadAllBytes(filePath), "application/octet-stream", Path.GetFileName(filePath))
            :
            Results.Text("No file chosen"));

        app.MapPost("/api/windows-for-player/start", () =>
        {
            windowsForPlayer = startWindowsForPlayer();
        });

        // The request's abort token is passed on, so a closed connection can cancel the open.
        app.MapPost("/api/windows-for-player/open-window", async (HttpRequest request) =>
            Json(await WindowsForPlayer().OpenWindow(
                await JsonSerializer.DeserializeAsync<OpenWindowRequestStruct>(request.Body), request.HttpContext.RequestAborted)));

        // windowId is bound from the query string; the body is the method as a choice type.
        app.MapPost("/api/windows-for-player/invoke-method", async (string windowId, HttpRequest request) =>
            Json(await WindowsForPlayer().InvokeMethodOnWindow(
                windowId, await JsonSerializer.DeserializeAsync<MethodOnWindow>(request.Body), request.HttpContext.RequestAborted)));

        app.MapPost("/api/windows-for-player/close-all", () => WindowsForPlayer().CloseAllWindows());

        // The call blocks this request until focus is granted, the wait ends or the request fails.
        app.MapPost("/api/input-focus/request", (int maximumWaitMilliseconds) =>
        {
            var response = inputFocusSchedulingTracking.RequestInputFocus(TimeSpan.FromMilliseconds(maximumWaitMilliseconds));

            // A grant replaces the held release action; a refusal or an error keeps the earlier
            // one.
            releaseInputFocus = response.Unpack(fromErr: _ => null, fromOk: ok => ok.success?.releaseInputFocus) ?? releaseInputFocus;

            // The release action stays here, for the release call; the rest goes to the page.
            return Json(response.Map(ok => new { ok.lastSearchInstancesReport, ok.remoteResponseString, ok.success?.acquireInputFocusSuccess }));
        });

        app.MapPost("/api/input-focus/release", () =>
        {
            // Exchange lets the action run at most once, even with two release calls at the same
            // time; with nothing held, nothing runs.
            Interlocked.Exchange(ref releaseInputFocus, null)?.Invoke();
        });

        app.MapGet("/api/input-focus/report", () => Json(inputFocusSchedulingTracking.CompileReport()));

        // Route that other instances call; the answer carries this instance's contact info, and a
        // grant when one is made.
        app.MapPost(InputFocusSchedulingOnLoopback.InterProcessPath, async (HttpRequest request) =>
            Json(inputFocusScheduling.Respond(await JsonSerializer.DeserializeAsync<InterProcessRequestWithClientInfo>(request.Body))));
    }

    /// <summary>
    /// The program's own serializer settings, so choice types are written as the converter writes them.
    /// </summary>
    static IResult Json<T>(T value) =>
        Results.Text(JsonSerializer.Serialize(value), "application/json");

    /// <summary>
    /// Creates the service on first use when the page skipped the start route.
    /// </summary>
    IWindowsForPlayer WindowsForPlayer() =>
        windowsForPlayer ??= startWindowsForPlayer();
}
