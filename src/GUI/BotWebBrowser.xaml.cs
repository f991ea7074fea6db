/*
 * Wraps a WebView2 browser for bot use, with a location bar and a way to run script in the page.
 * The constructor picks a user data folder and creation options from the parameters, sets an
 * initial data URI to start browser initialization, and wires the events. Completion of
 * initialization is recorded in a cancellation source that acts as a one-shot signal. Navigation
 * and script evaluation both wait on that signal before touching CoreWebView2, then run on the UI
 * dispatcher.
 */
using BotLab.Client.BotInterface;
using Microsoft.Web.WebView2.Core.DevToolsProtocolExtension;
using Microsoft.Web.WebView2.Wpf;
using Pine;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;

namespace BotLab.Client.GUI;

public partial class BotWebBrowser : UserControl, IDisposable
{
    public WebView2 WebView
    {
        get;
        init;
    }

    /// <summary>
    /// Used only as a set-once flag: cancelling it marks CoreWebView2 as ready, and its token's
    /// wait handle stays signalled afterwards.
    /// </summary>
    readonly private CancellationTokenSource coreWebView2InitializationCompletedCts = new();

    public BotWebBrowser(WebBrowserWindowParameters parameters)
    {
        InitializeComponent();

        // For example, a custom folder "a" gives ["custom", "a"], and the path becomes <exe
        // dir>/bots/web-browser-user-data/custom/a; with no custom folder it ends in "default".
        var userDataFolder =
            parameters.userDataFolder
            .Map(custom => ImmutableList.Create("custom", custom))
            .WithDefault(ImmutableList.Create("default"));

        var userDataFolderPath =
            Path.Combine(
                ImmutableArray.Create(
                    Path.GetDirectoryName(Environment.ProcessPath)!,
                    "bots", "web-browser-user-data").AddRange(userDataFolder).ToArray());

        var creationProperties = new CoreWebView2CreationProperties
        {
            UserDataFolder = userDataFolderPath,
        };

        // Language and private mode are set only when given; otherwise the creation properties
        // keep their defaults.
        if (parameters.language is Maybe<string>.Just language)
            creationProperties.Language = language.Value;

        if (parameters.isInPrivateModeEnabled is Maybe<bool>.Just isInPrivateModeEnabled)
            creationProperties.IsInPrivateModeEnabled = isInPrivateModeEnabled.Value;

        var webView = new WebView2
        {
            CreationProperties = creationProperties,
        };

        // Subscribed before Source is assigned, because assigning Source is what starts
        // initialization.
        webView.CoreWebView2InitializationCompleted += WebView_CoreWebView2InitializationCompleted;

        WebViewContainer.Content = webView;

        webView.SourceChanged += WebView_SourceChanged;

        webView.Source = new Uri("data:text/html,bot web browser");

        WebView = webView;

        // Awaited rather than waited on: the location control calls this on the UI thread, which
        // also raises InitializationCompleted.
        LocationControl.SetNewLocation = async (location) =>
        {
            await WaitCoreWebView2Async();

            Dispatcher.Invoke(() =>
            {
                webView.Source = location;
            });
        };
    }

    void WebView_SourceChanged(object sender, Microsoft.Web.WebView2.Core.CoreWebView2SourceChangedEventArgs e)
    {
        Dispatcher.Invoke(() => LocationControl.LocationChanged(WebView.Source.ToString()));
    }

    void WebView_CoreWebView2InitializationCompleted(
        object sender, Microsoft.Web.WebView2.Core.CoreWebView2InitializationCompletedEventArgs e)
    {
        // Runs on every completion, including a failed one, so waiters are released even if
        // CoreWebView2 was not created.
        coreWebView2InitializationCompletedCts.Cancel();
    }

    public Task WaitCoreWebView2Async()
    {
        return Task.Run(() =>
        {
            // The blocking wait runs on a pool thread, so the returned task completes without
            // occupying the UI thread.
            WaitHandle.WaitAll(new[] { coreWebView2InitializationCompletedCts.Token.WaitHandle });
        });
    }

    public async Task<string?> ChromeDevToolsProtocolRuntimeEvaluateAsync(ChromeDevToolsProtocolRuntimeEvaluateParams evaluate)
    {
        await WaitCoreWebView2Async();

        // InvokeAsync on an async lambda yields an operation whose result is the lambda's task, so
        // the first await gets that task and the second gets the string.
        return await
            await Dispatcher.InvokeAsync(async () =>
            {
                var helper = WebView.CoreWebView2.GetDevToolsProtocolHelper();

                // returnByValue asks the DevTools protocol to send the result as a value rather
                // than a remote object reference.
                var evalResult = await helper.Runtime.EvaluateAsync(
                    evaluate.expression, returnByValue: true, awaitPromise: evaluate.awaitPromise);

                if (evalResult == null)
                    return null;

                // The caller receives the whole evaluation result as JSON text, not only the
                // evaluated value.
                return JsonSerializer.Serialize(evalResult);
            });
    }

    public void Dispose()
    {
        WebView?.Dispose();
    }
}
