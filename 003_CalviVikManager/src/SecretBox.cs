/*
 * Provides a masked text entry with an eye toggle that swaps a PasswordBox for a plain TextBox
 * stacked in the same grid cell. The text is copied across at each switch, so only the visible
 * control holds the latest edit. Secret reads whichever control is showing and writes to both.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace CalviVik.Manager;

/// <summary>A password field with an eye toggle that reveals the text.</summary>
public sealed class SecretBox : DockPanel
{
    private readonly PasswordBox _hidden;
    private readonly TextBox _shown;
    private readonly ToggleButton _eye;

    public SecretBox()
    {
        _hidden = new PasswordBox();
        _shown = new TextBox { Visibility = Visibility.Collapsed };
        _eye = new ToggleButton
        {
            Content = "👁",
            Width = 28,
            Margin = new Thickness(4, 0, 0, 0),
            ToolTip = Localization.Loc.Get("ShowPassword"),
            Focusable = false,
        };
        // Checked copies the masked text into the plain box before revealing it, and Unchecked
        // copies it back, so edits made while revealed are kept after hiding.
        _eye.Checked += (_, _) =>
        {
            _shown.Text = _hidden.Password;
            _hidden.Visibility = Visibility.Collapsed;
            _shown.Visibility = Visibility.Visible;
        };
        _eye.Unchecked += (_, _) =>
        {
            _hidden.Password = _shown.Text;
            _shown.Visibility = Visibility.Collapsed;
            _hidden.Visibility = Visibility.Visible;
        };

        // The eye is added before the grid, so the grid, as the DockPanel's last child, fills the
        // remaining width.
        SetDock(_eye, Dock.Right);
        Children.Add(_eye);

        Grid stack = new();
        stack.Children.Add(_hidden);
        stack.Children.Add(_shown);
        Children.Add(stack);
    }

    public string Secret
    {
        get => _eye.IsChecked == true ? _shown.Text : _hidden.Password;
        set
        {
            // A null value is stored as an empty string in both controls.
            _hidden.Password = value ?? string.Empty;
            _shown.Text = value ?? string.Empty;
        }
    }
}
