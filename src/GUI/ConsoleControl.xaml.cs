/*
 * Code-behind that only loads this control's XAML-defined content.
 */
using System.Windows.Controls;

namespace BotLab.Client.GUI;

public partial class ConsoleControl : UserControl
{
    public ConsoleControl()
    {
        InitializeComponent();
    }
}
