/*
 * Hosts the bot UI next to a pane for game windows. The constructor builds an ElmAppHost and hands
 * it StartWindowsForPlayer as a callback, so the bot side decides when the windows pane is
 * created. Each call replaces the pane's control and returns an object that pairs the new control
 * with a WinApi-based window reader. All work on the controls is marshalled to the UI dispatcher,
 * so the callback can be invoked from any thread.
 */
using BotLab.Client.BotInterface;
using BotLab.Client.GUI;
using Pine;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Controls;

namespace BotLab.Client.GUI;

/// <summary>
/// Interaction logic for BotAndWindows.xaml
/// </summary>
public partial class BotAndWindows : UserControl
{
    private readonly CancellationToken appClosedCancellationToken;

    public BotAndWindows(
        Action<string> windowSetTitle,
        CancellationToken appClosedCancellationToken,
        EventToElmApp.StartArgumentsStruct startArguments,
        IReadOnlyList<TreeNodeWithStringPath> bundledBotsTrees)
    {
        this.appClosedCancellationToken = appClosedCancellationToken;

        InitializeComponent();

        BotUIControl.Content = new ElmAppHost(
            windowSetTitle, appClosedCancellationToken, startArguments, bundledBotsTrees, StartWindowsForPlayer);
    }

    /// <summary>
    /// Dispatcher.Invoke blocks a caller on another thread until the new control is in place; any
    /// previous control in the container is disposed first.
    /// </summary>
    public IWindowsForPlayer StartWindowsForPlayer() =>
        Dispatcher.Invoke(() =>
        {
            (WindowsForPlayerContainer.Content as WindowsForPlayerControl)?.Dispose();

            var windowsForPlayerControl = new WindowsForPlayerControl(appClosedCancellationToken)
            {
                OnBeginOpenWindow = _ => Dispatcher.Invoke(() =>
                {
                    // Opens up the splitter and the windows column only when a window begins to
                    // open.
                    GridSplitter.Width = 8;
                    WindowsColumn.MaxWidth = 9999;
                    WindowsColumn.MinWidth = 100;
                }),
            };

            WindowsForPlayerContainer.Content = windowsForPlayerControl;

            var readFromWindowHandlerViaWinApi = new ReadFromWindowHandlerViaWinApi();

            return new WindowsForPlayerBranchReadFromWindow(
                windowsForPlayerControl, readFromWindowHandlerViaWinApi.ReadFromWindow);
        });
}
