using SynoFen.Core;
using WinForms = System.Windows.Forms;

namespace SynoFen
{
    /// <summary>
    /// The notification-area icon: a menu to open SynoFen, check now or quit, and balloon notices
    /// that open SynoFen when clicked.
    /// </summary>
    public sealed class Tray : IDisposable
    {
        private readonly WinForms.NotifyIcon _icon;
        /// <summary>
        /// Whether the icon stays visible between notices; the hide timer restores visibility to
        /// this value.
        /// </summary>
        private bool _kept;

        // Hides the icon again some seconds after a notice, unless it's kept.
        private readonly System.Windows.Threading.DispatcherTimer _hide = new() { Interval = TimeSpan.FromSeconds(20) };

        public Tray(Action open, Action check, Action quit)
        {
            _icon = new WinForms.NotifyIcon
            {
                Text = "SynoFen",
                Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!),
                ContextMenuStrip = new WinForms.ContextMenuStrip(),
            };
            _icon.ContextMenuStrip.Items.Add("Open SynoFen", null, (_, _) => open());
            _icon.ContextMenuStrip.Items.Add("Check now", null, (_, _) => check());
            _icon.ContextMenuStrip.Items.Add(new WinForms.ToolStripSeparator());
            _icon.ContextMenuStrip.Items.Add("Quit SynoFen", null, (_, _) => quit());
            _icon.DoubleClick += (_, _) => open();
            _icon.BalloonTipClicked += (_, _) => open();

            // Stopping first makes the timer fire once per notice rather than every 20 seconds.
            _hide.Tick += (_, _) => { _hide.Stop(); _icon.Visible = _kept; };
        }

        /// <summary>Whether the icon stays shown rather than only while a notice is up.</summary>
        public bool Kept
        {
            get => _kept;
            // Turning Kept off hides the icon at once, even while a notice is showing.
            set => _icon.Visible = _kept = value;
        }

        public void Notify(string title, string text)
        {
            _icon.Visible = true;
            _icon.ShowBalloonTip(10000, title, text, WinForms.ToolTipIcon.Info);
            // A notice arriving while the timer runs doesn't restart it, so the icon may hide
            // earlier than 20 seconds after the latest notice.
            if (!_kept) _hide.Start();
            Log.Write("notified: " + title + " – " + text);
        }

        public void Dispose()
        {
            // Stopping the timer first keeps its Tick from touching the icon after disposal.
            _hide.Stop();
            _icon.Visible = false;
            _icon.Dispose();
        }
    }
}
