/*
 * A location bar that switches between a read-only view of the current location and an editable
 * change panel. Double-clicking the text or pressing the change button opens the change panel with
 * the current text preselected. Confirming, or pressing Enter while the dropdown is closed, parses
 * the text as a URI and hands it to SetNewLocation. Cancelling, or moving keyboard focus out of
 * the control, returns to the view. LocationChanged only updates the displayed text and never
 * calls back.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace BotLab.Client.GUI;

public partial class BotWebBrowserLocationControl : UserControl
{
    /// <summary>
    /// Called with the parsed URI on submit; when it is null, a valid submit still closes the
    /// change panel but nothing receives the location.
    /// </summary>
    public Action<Uri>? SetNewLocation { get; set; } = null;

    public BotWebBrowserLocationControl()
    {
        InitializeComponent();

        // The control starts in view mode; the change panel stays hidden until it is requested.
        ChangePanel.Visibility = Visibility.Collapsed;
    }

    public void LocationChanged(string location)
    {
        LocationTextBox.Text = location;
    }

    private void ChangeLocationButton_Click(object sender, RoutedEventArgs e)
    {
        SwitchToChangeView();
    }

    private void SwitchToChangeView()
    {
        ChangePanel.Visibility = Visibility.Visible;
        // The view panel stays disabled while editing; submit and cancel are the only paths that
        // enable it again.
        ViewPanel.IsEnabled = false;

        NewLocationComboBox.Text = LocationTextBox.Text;

        NewLocationComboBox.Focus();

        // PART_EditableTextBox is the editable ComboBox's template text box; selecting all of it
        // lets typing replace the copied location.
        if (NewLocationComboBox.Template.FindName("PART_EditableTextBox", NewLocationComboBox) is TextBox newLocationComboBoxInputBox && !NewLocationComboBox.IsDropDownOpen)
        {
            newLocationComboBoxInputBox.SelectAll();
            newLocationComboBoxInputBox.Focus();
        }
    }

    private void ConfirmButton_Click(object sender, RoutedEventArgs e)
    {
        UserInputSubmit();
    }

    private void UserInputSubmit()
    {
        var userInputText = NewLocationComboBox.Text;

        Uri userInputUri;

        try
        {
            // Relative or malformed text throws here, for example "example" with no scheme, so the
            // error branch runs.
            userInputUri = new Uri(userInputText);
        }
        catch (Exception exception)
        {
            MessageBox.Show(string.Join("\n", new[] { "Failed to parse this text as URI:", userInputText, exception.Message }), "Failed to parse as URI", MessageBoxButton.OK, MessageBoxImage.Error);
            // Returning early leaves the change panel open so the user can correct the text.
            return;
        }

        SetNewLocation?.Invoke(userInputUri);

        ChangePanel.Visibility = Visibility.Collapsed;
        ViewPanel.IsEnabled = true;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        UserInputCancelChange();
    }

    private void UserInputCancelChange()
    {
        ChangePanel.Visibility = Visibility.Collapsed;
        ViewPanel.IsEnabled = true;
    }

    private void LocationTextBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        SwitchToChangeView();
    }

    private void NewLocationComboBox_KeyDown(object sender, KeyEventArgs e)
    {
        // While the dropdown is open, Enter is left to the combo box for picking an item.
        if (e.Key is Key.Return && !NewLocationComboBox.IsDropDownOpen)
        {
            UserInputSubmit();
        }
    }

    private void UserControl_LostFocus(object sender, RoutedEventArgs e)
    {
        // LostFocus bubbles up from child elements, so this check ignores focus moving between the
        // control's own parts.
        if (!IsKeyboardFocusWithin)
            UserInputCancelChange();
    }
}
