using System.Windows;
using SynoFen.Core;

namespace SynoFen
{
    /// <summary>
    /// "PCs on this licence": the machines a licence was activated on, each Free-able. Freeing a PC
    /// lets the licence be used on another one.
    /// </summary>
    public partial class PcsDialog : Window
    {
        private readonly Func<Task<LicencePc[]>> _load;
        private readonly Func<LicencePc, Task<string?>> _free;
        private readonly Licence _licence;

        /// <summary>Whether any PC was freed, so the caller re-reads its licence state.</summary>
        public bool Changed { get; private set; }

        private PcsDialog(Licence licence, Func<Task<LicencePc[]>> load, Func<LicencePc, Task<string?>> free)
        {
            InitializeComponent();
            _licence = licence;
            _load = load;
            _free = free;
            Title = TitleText.Text = $"PCs of {licence.ProductName}";
            // The list loads after the window is shown, so a slow load leaves the dialog open with
            // empty text rather than blocking Show.
            Loaded += async (_, _) => await LoadAsync();
        }

        public static bool Show(Window owner, Licence licence, Func<Task<LicencePc[]>> load, Func<LicencePc, Task<string?>> free)
        {
            var dialog = new PcsDialog(licence, load, free) { Owner = owner };
            // Blocks until the dialog closes; Changed is read only after that, so it reflects
            // every Free made while it was open.
            dialog.ShowDialog();
            return dialog.Changed;
        }

        private async Task LoadAsync()
        {
            try
            {
                var pcs = await _load();
                PcList.ItemsSource = pcs.Select(p => new Row(p)).ToList();
                EmptyText.Visibility = pcs.Length == 0 ? Visibility.Visible : Visibility.Collapsed;

                // With PcsAllowed 1 and one PC this reads "1 of 1 PC in use"; with 3 allowed, "2
                // of 3 PCs in use".
                BodyText.Text = $"{_licence.Key} · {pcs.Length} of {_licence.PcsAllowed} PC{(_licence.PcsAllowed == 1 ? "" : "s")} in use. " +
                                "Free a PC to use the licence on another one; the application there stops at its next check-in.";
            }
            catch (AccountException ex)
            {
                // Only AccountException is caught here; the previous list and body text stay as
                // they were.
                ShowError(ex.Message);
            }
        }

        private async void Free_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is not Row row) return;
            if (!ConfirmDialog.Ask(this, $"Free {row.Pc.Name}?",
                    $"{_licence.ProductName} stops working on {row.Pc.Name} at its next check-in, " +
                    "and the place can be used on another PC.",
                    "Free", destructive: true))
                return;

            // Disabling the whole window stops a second Free or Close while the request is in
            // flight.
            IsEnabled = false;
            var error = await _free(row.Pc);
            IsEnabled = true;

            // Called with null on success too, which clears an error left by an earlier attempt.
            ShowError(error);
            if (error is not null) return;

            // Set before the reload, so a failed reload still tells the caller to re-read the
            // licence.
            Changed = true;
            await LoadAsync();
        }

        private void ShowError(string? text)
        {
            ErrorText.Text = text ?? "";
            ErrorText.Visibility = text is null ? Visibility.Collapsed : Visibility.Visible;
        }

        /// One line per PC: which one it is, when it first activated and when it was last seen.
        public sealed record Row(LicencePc Pc)
        {
            public string Label => Pc.ThisPc ? Pc.Name + " · this PC" : Pc.Name;
            public string Dates => "Since " + Pc.Since + " · last seen " + Pc.LastSeen;
            public string FreeText => Pc.ThisPc ? "Free this PC" : "Free";

            /// Automation handle for the row's Free button.
            public string FreeId => "FreePc_" + Pc.Id;
        }
    }
}
