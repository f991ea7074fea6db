/*
 * The main window builds its view from the command line arguments and the bundled bots, then sets
 * that view as its content. Closing the window cancels the token that is handed to the view.
 * Content can be replaced through IMainContainer, and the title can be set from any thread.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace BotLab.Client.GUI;

/// <summary>
/// The window whose content is the program's current view.
/// </summary>
public interface IMainContainer
{
    Dispatcher Dispatcher { get; }

    IMainContainer SetMainContentContent(Func<IMainContainer, object> createContent, bool takeFocus);

    object MainContentContent { get; }

    void WindowSetTitle(string title);
}

public partial class MainWindow : Window, IMainContainer
{
    /// <summary>
    /// Cancelled once, on Closed; every holder of its token sees the app as closed.
    /// </summary>
    readonly CancellationTokenSource appClosedCancellationTokenSource = new();

    public MainWindow()
    {
        InitializeComponent();

        Closed += (_, _) => appClosedCancellationTokenSource.Cancel();

        // Skip(1) drops the executable path, which GetCommandLineArgs puts first.
        SetMainContentContent(
            _ => new BotAndWindows(
                WindowSetTitle,
                appClosedCancellationTokenSource.Token,
                new EventToElmApp.StartArgumentsStruct(Environment.GetCommandLineArgs().Skip(1).ToArray()),
                ClientProgram.LoadBundledBots(ClientProgram.BundledBotsDirectoryPath)),
            takeFocus: true);
    }

    public object MainContentContent => Content;

    public IMainContainer SetMainContentContent(Func<IMainContainer, object> createContent, bool takeFocus)
    {
        // createContent receives this window, so the content can later replace itself through it.
        Content = createContent(this);

        // Only a UIElement can take focus; other content is set without focus.
        if (takeFocus)
            (Content as UIElement)?.Focus();

        return this;
    }

    /// <summary>
    /// Callable from any thread: the title is set on the UI thread.
    /// </summary>
    public void WindowSetTitle(string title) =>
        Dispatcher.Invoke(() => Title = title);
}
