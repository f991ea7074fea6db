using System;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace BotLab.Client.GUI;

public interface IConsoleUserInterface
{
    void WriteLine(string line);

    string ReadLine();

    void SetWindowTitle(string title);
}

/// <summary>
/// Callers run on the thread pool, so each call dispatches to the control's UI thread.
/// </summary>
public class ConsoleUserInterfaceFromConsoleControl(ConsoleControl consoleControl, Action<string> windowSetTitle)
    : IConsoleUserInterface
{
    public void WriteLine(string line) =>
        consoleControl.Dispatcher.Invoke(() =>
        {
            consoleControl.LogTextBoxDocument.Blocks.Add(new Paragraph(new Run(line)));
            consoleControl.LogTextBox.ScrollToEnd();
        });

    /// <summary>
    /// Blocks until the user confirms a line with Return in the input box.
    /// </summary>
    public string ReadLine()
    {
        var lineCompletion = new TaskCompletionSource<string>();

        consoleControl.Dispatcher.Invoke(() =>
        {
            var inputBox = new TextBox();

            inputBox.KeyDown += (_, e) =>
            {
                if (e.Key != Key.Return)
                    return;

                consoleControl.ReadLineContainer.Content = null;
                lineCompletion.SetResult(inputBox.Text);
            };

            consoleControl.ReadLineContainer.Content = inputBox;
            inputBox.Focus();
        });

        return lineCompletion.Task.Result;
    }

    public void SetWindowTitle(string title) => windowSetTitle(title);
}
