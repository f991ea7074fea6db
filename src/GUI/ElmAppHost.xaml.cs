/*
 * Hosts the Elm frontend inside a WebView2. It shows a placeholder, builds the frontend HTML on a
 * worker thread, then switches to the UI thread. There it shows the build error in a read-only
 * text box, or starts a ClientHttpApi serving the HTML and a WebView2 aimed at that server's first
 * URL. The WebView keeps navigation to data: pages and the server URL and sends every other link,
 * including new-window requests, to Hyperlink_RequestNavigate.
 */
using Microsoft.Web.WebView2.Wpf;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using static BotLab.Client.GUI.GUI;

namespace BotLab.Client.GUI;

public partial class ElmAppHost : UserControl
{
    /// <summary>
    /// This stays null while the build runs and remains null when the build fails.
    /// </summary>
    public ClientHttpApi? Server { get; private set; } = null;

    public ElmAppHost(
        Action<string> windowSetTitle,
        CancellationToken appClosedCancellationToken,
        EventToElmApp.StartArgumentsStruct startArguments,
        IReadOnlyList<Pine.TreeNodeWithStringPath> bundledBotsTrees,
        Func<IWindowsForPlayer> startWindowsForPlayer)
    {
        InitializeComponent();

        MainContent.Content = new TextBlock
        {
            Text = "Building the frontend. This can take a few seconds...",
            Padding = new Thickness(10),
        };

        // The build can take seconds, so it runs off the UI thread and the placeholder can render
        // meanwhile.
        Task.Run(
            () =>
            {
                var buildResult = ElmApp.FrontendHtml.Value;

                // Controls may only be changed on the UI thread, so the result is marshalled back
                // through the Dispatcher.
                Dispatcher.Invoke(
                    () =>
                    {
                        // The first function handles a build error and the second handles the
                        // successful HTML.
                        MainContent.Content = buildResult.Unpack<FrameworkElement>(
                            error => new TextBox
                            {
                                Text = "Failed to build Elm app:\n" + error,
                                IsReadOnly = true,
                                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                            },
                            html =>
                            {
                                Server = new ClientHttpApi(
                                    html,
                                    windowSetTitle,
                                    appClosedCancellationToken,
                                    startArguments,
                                    bundledBotsTrees,
                                    // The server calls this off the UI thread, and the file dialog must open on it.
                                    importArtifactPath: () => Dispatcher.Invoke(ImportArtifactPathViaDialog),
                                    startWindowsForPlayer);

                                return WebViewFromServer(Server);
                            });
                    });
            });
    }

    private string? ImportArtifactPathViaDialog()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Open file to import in DevTools",
            Multiselect = true,
            ReadOnlyChecked = true,
        };

        // ShowDialog returns a nullable bool, and only true counts. With Multiselect on, FileName
        // holds the first selected file; cancelling yields null.
        if (dialog.ShowDialog() is true)
        {
            return dialog.FileName;
        }

        return null;
    }

    private WebView2 WebViewFromServer(ClientHttpApi server)
    {
        // Only the first server URL is used, both for navigation and for the prefix check below.
        var serverUrl = server.Urls.First();

        var webView = new WebView2
        {
            Source = new("data:text/html,Initializing WebView..."),
        };

        Dispatcher.InvokeAsync(
            async () =>
            {
                // CoreWebView2 is unusable until this await completes, so Navigate comes after it.
                await webView.EnsureCoreWebView2Async();

                webView.CoreWebView2.Navigate(serverUrl);
            }).Wait();

        webView.CoreWebView2InitializationCompleted +=
            (sender, e) =>
            {
                // Sync theme with that of the BotLab client.
                webView.CoreWebView2.Profile.PreferredColorScheme =
                    Microsoft.Web.WebView2.Core.CoreWebView2PreferredColorScheme.Dark;

                // New-window requests are routed out instead of opening a separate WebView window.
                webView.CoreWebView2.NewWindowRequested +=
                    (a, newWindowRequestedArgs) =>
                    {
                        // A request is marked handled only when its URI parses; otherwise
                        // WebView2's default new-window behavior remains.
                        if (TryRequestNavigate(newWindowRequestedArgs.Uri))
                            newWindowRequestedArgs.Handled = true;
                    };
            };

        webView.NavigationStarting += (sender, e) =>
        {
            if (e.Uri.StartsWith("data:text/html") || e.Uri.StartsWith(serverUrl, StringComparison.InvariantCultureIgnoreCase))
                return;

            e.Cancel = true;

            // The navigation is cancelled even when the URI fails to parse, and in that case
            // nothing opens.
            TryRequestNavigate(e.Uri);
        };

        return webView;

        static bool TryRequestNavigate(string uri)
        {
            // Only absolute URIs are accepted, so a relative string returns false.
            if (Uri.TryCreate(uri, UriKind.Absolute, out var parsedUri))
            {
                Hyperlink_RequestNavigate(parsedUri);
                return true;
            }

            return false;
        }
    }
}
