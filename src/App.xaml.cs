/*
 * Configures process-wide settings for the WPF client and routes unhandled exceptions to an error
 * dialog. The static constructor sets JS engine stack size and Elm make directory and cache before
 * any App instance exists. OnStartup then installs exception handlers and a file-backed cache for
 * partial repository files under the client cache directory. Task exceptions matching known
 * message patterns are silenced instead of shown.
 */
using ElmFullstack;
using Pine;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace BotLab.Client;

public partial class App : Application
{
    static App()
    {
        JsEngineFromJavaScriptEngineSwitcher.OverrideJsEngineSettingsMaxStackSize = 10_000_000;
        Elm019Binaries.overrideElmMakeHomeDirectory = ClientProgram.ElmMakeHomeDirectoryPath;
        Elm019Binaries.elmMakeResultCacheFileStoreDefault = ClientProgram.ElmMakeResultCacheFileStoreDefault;
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Handlers are installed before the cache setup, so a failure there is already reported.
        SetupExceptionHandling();

        LoadFromGitHubOrGitLab.RepositoryFilesPartialForCommitCacheDefault =
            new Pine.CacheByFileName(
                new FileStoreFromSystemIOFile(
                    System.IO.Path.Combine(ClientProgram.CacheDirectoryPath, "git", "partial-for-commit", "zip")));
    }

    void SetupExceptionHandling()
    {
        AppDomain.CurrentDomain.UnhandledException += (s, e) =>
            DisplayUnhandledException(exception: (Exception)e.ExceptionObject, origin: "CurrentDomain.UnhandledException");

        DispatcherUnhandledException += (s, e) =>
        {
            DisplayUnhandledException(exception: e.Exception, origin: "DispatcherUnhandledException");
            // Marking it handled keeps the dispatcher from ending the application after the dialog
            // closes.
            e.Handled = true;
        };

        TaskScheduler.UnobservedTaskException += (s, e) =>
        {
            if (ExceptionIsSpurious(e.Exception) == false)
            {
                DisplayUnhandledException(exception: e.Exception, origin: "UnobservedTaskException");
            }

            // Called for spurious and shown exceptions alike, so every unobserved task exception
            // is marked observed.
            e.SetObserved();
        };
    }

    void Application_DispatcherUnhandledException(
        object sender,
        DispatcherUnhandledExceptionEventArgs e)
    {
        DisplayUnhandledException(exception: e.Exception, origin: "DispatcherUnhandledException");
    }

    static void DisplayUnhandledException(Exception exception, string origin)
    {
        MessageBox.Show(
            origin + ":\n" + exception.ToString(),
            "Unhandled exception in botlab client v" + ClientProgram.ClientVersionId,
            MessageBoxButton.OK,
            MessageBoxImage.Error);
    }

    /// <summary>
    /// Matches against the full ToString text, which includes inner exceptions. Each pattern needs
    /// all of its substrings: "PuppeteerException" alone returns false.
    /// </summary>
    internal static bool ExceptionIsSpurious(Exception exception)
    {
        var asString = exception.ToString();

        if (asString.Contains("Cannot enterFrom in state Disposed"))
            return true;

        if (asString.Contains("PuppeteerException") &&
            asString.Contains("Response body is unavailable for redirect responses"))
            return true;

        if (asString.Contains("PuppeteerSharp") &&
            asString.Contains("TargetClosedException") &&
            asString.Contains("Navigation failed because browser has disconnected"))
            return true;

        return false;
    }
}
