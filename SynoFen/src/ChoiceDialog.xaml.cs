/*
 * Builds a modal question whose answers are toggle buttons, through one private constructor. Ask
 * uses radio buttons, all enabled with the first pre-selected, and returns the checked index.
 * AskMany uses check boxes whose enabled and ticked state come from the caller, and returns every
 * ticked index. _choices is filled in the order of the array passed in, so an index into it is
 * also an index into the caller's choices. Only the confirm button sets DialogResult to true; any
 * other way of closing counts as a cancel.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace SynoFen;

/// <summary>
/// A dialog that asks a question with choices: a RadioButton per choice when one
/// answer is wanted, a CheckBox per choice when several may be ticked.
/// </summary>
public partial class ChoiceDialog : Window
{
    private readonly List<System.Windows.Controls.Primitives.ToggleButton> _choices = new();

    private ChoiceDialog(string title, string body, (string Text, string Detail, bool Enabled, bool On)[] choices,
                         string verb, bool many)
    {
        InitializeComponent();
        Title = TitleText.Text = title;
        BodyText.Text = body;
        ConfirmButton.Content = verb;
        for (int i = 0; i < choices.Length; i++)
        {
            var face = new StackPanel { Margin = new Thickness(8, 0, 0, 0) };
            face.Children.Add(new TextBlock { Text = choices[i].Text, Style = (Style)FindResource("TextBodyStrong") });
            face.Children.Add(new TextBlock { Text = choices[i].Detail, Style = (Style)FindResource("TextCaption"), TextWrapping = TextWrapping.Wrap });
            // The radio buttons share GroupName "Choice", so checking one unchecks the others;
            // check boxes stay independent.
            System.Windows.Controls.Primitives.ToggleButton toggle = many ? new CheckBox() : new RadioButton { GroupName = "Choice" };
            toggle.Content = face;
            toggle.IsChecked = choices[i].On;
            toggle.IsEnabled = choices[i].Enabled;
            toggle.Margin = new Thickness(0, 0, 0, 12);
            toggle.VerticalContentAlignment = VerticalAlignment.Top;
            // Each choice gets an AutomationId from its position (Choice0, Choice1, …), and its
            // text as the accessible name.
            AutomationProperties.SetAutomationId(toggle, $"Choice{i}");
            AutomationProperties.SetName(toggle, choices[i].Text);
            _choices.Add(toggle);
            Choices.Children.Add(toggle);
        }
    }

    /// <summary>Returns the index of the chosen item, or -1 when the user cancelled.</summary>
    public static int Ask(Window owner, string title, string body, (string Text, string Detail)[] choices, string verb)
    {
        // Each choice is enabled and index 0 starts checked, so a confirmed dialog normally has
        // one checked answer. With an empty array, FindIndex gives -1, the same as a cancel.
        var dialog = new ChoiceDialog(title, body, choices.Select((c, i) => (c.Text, c.Detail, true, i == 0)).ToArray(), verb, false) { Owner = owner };
        if (dialog.ShowDialog() != true) return -1;
        return dialog._choices.FindIndex(c => c.IsChecked == true);
    }

    /// <summary>Returns the indices ticked, or null when cancelled.</summary>
    public static int[]? AskMany(Window owner, string title, string body, (string Text, string Detail, bool Enabled, bool On)[] choices, string verb)
    {
        var dialog = new ChoiceDialog(title, body, choices, verb, true) { Owner = owner };
        if (dialog.ShowDialog() != true) return null;
        // A disabled choice is dropped even if it was passed in ticked, so (Enabled false, On
        // true) never appears in the result.
        return dialog._choices.Select((c, i) => (On: c.IsEnabled && c.IsChecked == true, i)).Where(x => x.On).Select(x => x.i).ToArray();
    }

    private void Confirm_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
