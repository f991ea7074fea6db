/*
 * Static WPF helpers: open a URI through the operating system shell, point a hyperlink at a bot's
 * catalog entry with a shortened label, and replace the main content with a new console control
 * before running an action on a worker thread.
 */
namespace BotLab.Client.GUI;

using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows.Documents;
using System.Windows.Navigation;


public static class GUI
{
    static public void Hyperlink_RequestNavigate(RequestNavigateEventArgs e) =>
        Hyperlink_RequestNavigate(e.Uri);

    static public void Hyperlink_RequestNavigate(Uri uri)
    {
        // With UseShellExecute set, the shell opens the URI with its default handler instead of
        // treating it as an executable.
        Process.Start(new ProcessStartInfo
        {
            FileName = uri.ToString(),
            UseShellExecute = true,
        });
    }

    static public void UpdateBotCatalogEntryHyperlink(Hyperlink botCatalogEntryHyperlink, string botId)
    {
        botCatalogEntryHyperlink.NavigateUri = new Uri("https://catalog.example/" + botId);

        botCatalogEntryHyperlink.Inlines.Clear();

        // The label shows only the first 16 characters of the id.
        botCatalogEntryHyperlink.Inlines.Add(new Run(botId?[..16]));
    }

    static public Task ContinueWithNewConsoleControl(this IMainContainer container, Action<IMainContainer, IConsoleUserInterface> action) =>
        container.Dispatcher.Invoke(() =>
        {
            var newContainer = container.SetMainContentContent(_ => new ConsoleControl(), takeFocus: false);

            var userInterface = new ConsoleUserInterfaceFromConsoleControl(newContainer.MainContentContent as ConsoleControl, newContainer.WindowSetTitle);

            return Task.Run(() => action(newContainer, userInterface));
        });
}
