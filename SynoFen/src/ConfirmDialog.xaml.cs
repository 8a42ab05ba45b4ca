using System.Windows;

namespace SynoFen;

/// <summary>
/// A question with a yes and a no, where the yes button names what it does.
/// </summary>
public partial class ConfirmDialog : Window
{
    private ConfirmDialog(string title, string body, string verb, bool danger)
    {
        InitializeComponent();
        Title = TitleText.Text = title;
        BodyText.Text = body;
        ConfirmButton.Content = verb;
        // Only a destructive action keeps the warning look; any other gets the primary button.
        if (!danger) ConfirmButton.Style = (Style)FindResource("PrimaryButton");
    }

    /// <summary>
    /// Unless destructive is false, the confirm button keeps the warning look.
    /// </summary>
    public static bool Ask(Window owner, string title, string body, string verb, bool destructive = true)
    {
        var dialog = new ConfirmDialog(title, body, verb, destructive) { Owner = owner };
        return dialog.ShowDialog() == true;
    }

    private void Confirm_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
