using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace SynoFen
{
    /// <summary>
    /// One input of a prompt: its label, and whether it's masked (a key, an account password) or mono
    /// (a file path).
    /// </summary>
    public sealed record PromptField(string Label, bool Password = false, string? Hint = null, bool Mono = false);

    /// <summary>
    /// One dialog for everything SynoFen asks in a sentence or two: a licence key, an install file's
    /// path, an account's login. A caller states what it wants and what submitting it does, and gets
    /// back true/false.
    /// </summary>
    public partial class PromptDialog : Window
    {
        private readonly List<Control> _inputs = new();
        private readonly Func<string[], Task<string?>> _submit;

        private PromptDialog(string title, string body, string verb, bool danger, PromptField[] fields, Func<string[], Task<string?>> submit)
        {
            InitializeComponent();
            _submit = submit;
            Title = TitleText.Text = title;
            BodyText.Text = body;
            OkButton.Content = verb;
            if (danger) OkButton.Style = (Style)FindResource("DangerButton");

            foreach (var (label, password, hint, mono) in fields)
            {
                Fields.Children.Add(new TextBlock { Text = label, Style = (Style)FindResource("FieldLabel"), Margin = new(0, 12, 0, 4) });

                Control input = password
                    ? new PasswordBox { Style = (Style)FindResource("PasswordInput") }
                    : new TextBox { Style = (Style)FindResource(mono ? "MonoInput" : "InputBox") };
                // Ids follow field order from zero, PromptField0, PromptField1, matching the index
                // of each value passed to the submit callback.
                AutomationProperties.SetAutomationId(input, $"PromptField{_inputs.Count}");
                AutomationProperties.SetName(input, label);
                _inputs.Add(input);
                Fields.Children.Add(input);

                if (hint is not null) Fields.Children.Add(new TextBlock { Text = hint, Style = (Style)FindResource("Hint") });
            }

            // With no fields nothing takes focus and the submit callback gets an empty array.
            Loaded += (_, _) => _inputs.FirstOrDefault()?.Focus();
            // While submit runs Cancel is disabled, and the title bar's close and Alt+F4 are refused too.
            Closing += (_, e) => e.Cancel = !CancelButton.IsEnabled;
        }

        /// True when the caller's submitted fields were accepted.
        public static bool Ask(Window owner, string title, string body, string verb, PromptField[] fields, Func<string[], Task<string?>> submit, bool danger = false)
            => new PromptDialog(title, body, verb, danger, fields, submit) { Owner = owner }.ShowDialog() == true;

        private async void Ok_Click(object sender, RoutedEventArgs e)
        {
            // Values are read in the order the fields were given; only PasswordBox and TextBox are
            // ever created, so the cast holds.
            var values = _inputs.Select(i => i is PasswordBox p ? p.Password : ((TextBox)i).Text).ToArray();

            // Cancel is disabled too, and with it closing, so the dialog can't close while submit is
            // still running and have DialogResult set afterwards.
            OkButton.IsEnabled = CancelButton.IsEnabled = false;
            ErrorText.Visibility = Visibility.Collapsed;

            var error = await _submit(values);

            OkButton.IsEnabled = CancelButton.IsEnabled = true;
            // Setting DialogResult closes the dialog and makes Ask return true; an error string
            // keeps it open for another try.
            if (error is null) DialogResult = true;
            else
            {
                ErrorText.Text = error;
                ErrorText.Visibility = Visibility.Visible;
            }
        }
    }
}
