/*
 * Shows web browser windows as tabs in a WPF tab control and serves the open, invoke-method and
 * close-all calls of IWindowsForPlayer. Opening runs on the UI dispatcher, takes the next integer
 * id, adds and selects a tab, and stores the browser in a concurrent dictionary under that id.
 * Invoke calls parse the string id back to an int and look it up in that dictionary. Closing
 * removes the entry first, then removes the matching tabs and disposes the browser on the
 * dispatcher. Dispose and CloseAllWindows both empty the dictionary and clear every tab.
 */
using BotLab.Client.BotInterface;
using Pine;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Threading;
namespace BotLab.Client.GUI;
public partial class WindowsForPlayerControl : UserControl, IWindowsForPlayer, IDisposable
{
    /// <summary>
    /// Passed to every dispatcher call made here, so queued open and close work is cancelled when
    /// the application closes.
    /// </summary>
    readonly CancellationToken appClosedCancellationToken;
    /// <summary>
    /// Called on the caller's thread before the window is created, even for requests that are then
    /// rejected for their window type.
    /// </summary>
    public Action<OpenWindowRequestStruct>? OnBeginOpenWindow { get; set; }
    /// <summary>
    /// Only ever incremented, so ids start at 1 and are not reused after a window closes.
    /// </summary>
    int lastWindowId = 0;
    /// <summary>
    /// Concurrent because lookups run on calling threads while additions happen on the dispatcher
    /// thread.
    /// </summary>
    readonly ConcurrentDictionary<int, BotWebBrowser> webBrowserWindows = new();
    public WindowsForPlayerControl(CancellationToken appClosedCancellationToken)
    {
        this.appClosedCancellationToken = appClosedCancellationToken;
        InitializeComponent();
    }
    Task<Result<string, OpenWindowSuccess>> IWindowsForPlayer.OpenWindow(OpenWindowRequestStruct openWindowRequest, CancellationToken cancellationToken)
    {
        OnBeginOpenWindow?.Invoke(openWindowRequest);
        // Queued at background priority; reading task.Result rethrows if the dispatcher operation
        // faulted or was cancelled, and the mapping keeps only the success value and drops the
        // browser reference.
        return
            Dispatcher.InvokeAsync(
                () => OpenWindowDispatched(openWindowRequest),
                DispatcherPriority.Background,
                appClosedCancellationToken).Task
            .ContinueWith<Result<string, OpenWindowSuccess>>(
            task =>
                task.Result.Map(result =>
                {
                    // Blocks the continuation thread for one second inside the result mapping
                    // before the caller's task completes.
                    Task.Delay(TimeSpan.FromSeconds(1)).Wait();
                    return result.Item1;
                }));
    }

    /// <summary>
    /// Touches WindowsTabControl, so it must run on the UI thread, which the dispatcher call
    /// guarantees.
    /// </summary>
    Result<string, (OpenWindowSuccess, BotWebBrowser)> OpenWindowDispatched(OpenWindowRequestStruct openWindowRequest)
    {
        // The same error is returned whether the window type is absent or is not a web browser.
        var error = Result<string, (OpenWindowSuccess, BotWebBrowser)>.err("Unsupported window type: Use 'web browser' as window type.");

        if (!(openWindowRequest.windowType is Maybe<WindowType>.Just windowType))
            return error;

        if (!(windowType.Value is WindowType.WebBrowserWindow webBrowserWindowType))
            return error;

        // Example: with the counter at 2 this window gets id 3 and the tab header "Web Browser 3".
        var windowId = Interlocked.Increment(ref lastWindowId);

        var webBrowserWindow = new BotWebBrowser(webBrowserWindowType.Parameters);

        var webBrowserWindowTab =
            new TabItem
            {
                Header = "Web Browser " + windowId,
                Content = webBrowserWindow
            };

        WindowsTabControl.Items.Add(webBrowserWindowTab);
        WindowsTabControl.SelectedItem = webBrowserWindowTab;

        // Registered after the tab exists, so invoke calls find the window only once it is shown.
        webBrowserWindows[windowId] = webBrowserWindow;

        // The id goes back as a string, paired with this process's id.
        return
            Result<string, (OpenWindowSuccess, BotWebBrowser)>.ok(
                (new OpenWindowSuccess(
                    windowId.ToString(),
                    Environment.ProcessId.ToString()),
                    webBrowserWindow));
    }

    /// <summary>
    /// Read-from-window and unknown methods throw NotSupportedException instead of returning an
    /// error result.
    /// </summary>
    async Task<Result<InvokeMethodOnWindowError, InvokeMethodOnWindowResult>> IWindowsForPlayer.InvokeMethodOnWindow(string windowId, MethodOnWindow methodOnWindow, CancellationToken cancellationToken)
    {
        return
            methodOnWindow switch
            {
                MethodOnWindow.CloseWindowMethod => await CloseWindow(),
                MethodOnWindow.ChromeDevToolsProtocolRuntimeEvaluateMethod evaluate => await Evaluate(evaluate.Params),
                MethodOnWindow.ReadFromWindowMethod readFromWindow => throw new NotSupportedException(),
                _ => throw new NotSupportedException()
            };

        // A non-numeric id such as "abc" and an unknown id such as "7" both give
        // WindowNotFoundError listing the open ids, e.g. ["1","2"], in dictionary order.
        Result<InvokeMethodOnWindowError, (int Id, BotWebBrowser Ref)> continueForWindowRef() =>
            !int.TryParse(windowId, out var windowIdValue) ?
            Result<InvokeMethodOnWindowError, (int Id, BotWebBrowser Ref)>.err(
                new InvokeMethodOnWindowError.WindowNotFoundError(
                    new InvokeMethodOnWindowError.WindowNotFoundErrorStruct(
                        webBrowserWindows.Keys.Select(wid => wid.ToString()).ToImmutableList()))) :

            !webBrowserWindows.TryGetValue(windowIdValue, out var webBrowserWindowRef) ?
            Result<InvokeMethodOnWindowError, (int Id, BotWebBrowser Ref)>.err(
                new InvokeMethodOnWindowError.WindowNotFoundError(
                    new InvokeMethodOnWindowError.WindowNotFoundErrorStruct(
                        webBrowserWindows.Keys.Select(wid => wid.ToString()).ToImmutableList()))) :

            Result<InvokeMethodOnWindowError, (int Id, BotWebBrowser Ref)>.ok((windowIdValue, webBrowserWindowRef));


        async Task<Result<InvokeMethodOnWindowError, InvokeMethodOnWindowResult>> continueForFound(
            Func<(int Id, BotWebBrowser Ref), Task<Result<InvokeMethodOnWindowError, InvokeMethodOnWindowResult>>> continueFound) =>
            await continueForWindowRef().AndThenAsync(continueFound);

        async Task<Result<InvokeMethodOnWindowError, InvokeMethodOnWindowResult>> CloseWindow()
        {
            return await continueForWindowRef().AndThenAsync(async windowIdAndRef =>
            {
                // TryRemove lets only one of several concurrent closes dispose the window; a close
                // that loses still returns ok without a value.
                if (webBrowserWindows.TryRemove(windowIdAndRef.Id, out var window))
                {
                    await Dispatcher.InvokeAsync(
                        () =>
                        {
                            // Copied to a list first, because removing items while enumerating the
                            // live collection would throw.
                            var tabItems =
                                WindowsTabControl.Items
                                .OfType<TabItem>()
                                .Where(tabItem => tabItem.Content == window)
                                .ToImmutableList();

                            foreach (var tabItem in tabItems)
                                WindowsTabControl.Items.Remove(tabItem);

                            window.Dispose();
                        },
                        DispatcherPriority.Background,
                        appClosedCancellationToken);
                }

                return
                    Result<InvokeMethodOnWindowError, InvokeMethodOnWindowResult>.ok(
                        new InvokeMethodOnWindowResult.InvokeMethodOnWindowResultWithoutValue());
            });
        }

        async Task<Result<InvokeMethodOnWindowError, InvokeMethodOnWindowResult>> Evaluate(ChromeDevToolsProtocolRuntimeEvaluateParams evaluate)
        {
            return
                await continueForFound(windowIdAndRef => windowIdAndRef.Ref.ChromeDevToolsProtocolRuntimeEvaluateAsync(evaluate)
                .ContinueWith(
                task =>
                Result<InvokeMethodOnWindowError, InvokeMethodOnWindowResult>.ok(
                    new InvokeMethodOnWindowResult.ChromeDevToolsProtocolRuntimeEvaluateMethodResult(
                        Result<string, InvokeMethodOnWindowResult.ChromeDevToolsProtocolRuntimeEvaluateMethodSuccess>.ok(
                            new InvokeMethodOnWindowResult.ChromeDevToolsProtocolRuntimeEvaluateMethodSuccess(task.Result ?? ""))))
                ));
        }
    }

    public void RemoveAllWindows()
    {
        // Runs synchronously on the dispatcher, blocking the caller until every window is
        // disposed.
        Dispatcher.Invoke(() =>
        {
            while (true)
            {
                // On an empty dictionary this yields the default pair, whose null Value ends the
                // loop.
                var firstWindowKey = webBrowserWindows.FirstOrDefault();
                if (firstWindowKey.Value == null)
                    break;

                webBrowserWindows.TryRemove(firstWindowKey.Key, out _);

                firstWindowKey.Value.Dispose();
            }

            // Clears all tabs, including any whose browser was already removed from the
            // dictionary.
            WindowsTabControl.Items.Clear();
        });
    }

    void IWindowsForPlayer.CloseAllWindows() =>
        RemoveAllWindows();

    public void Dispose() => RemoveAllWindows();
}
