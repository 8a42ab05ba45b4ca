using System.Runtime.InteropServices;
using System.Windows;

namespace SynoFen
{
    /// <summary>
    /// The dark theme: a ResourceDictionary merged into the application's resources while it's on,
    /// with the open windows' title bars retinted to match.
    /// </summary>
    public static class Theme
    {
        // Where the parsed dark dictionary lives while it's applied.
        private static ResourceDictionary? _dark;

        public static bool IsDark => _dark is not null;

        public static void Apply(bool dark)
        {
            var merged = Application.Current.Resources.MergedDictionaries;

            // Adding only when none is applied and removing only the held instance keeps repeated
            // calls with the same value from stacking or failing.
            if (dark && _dark is null)
                merged.Add(_dark = new ResourceDictionary { Source = DarkSource });
            else if (!dark && _dark is not null)
            {
                // Removal goes by the exact instance that was added, so _dark must be kept until
                // then.
                merged.Remove(_dark);
                _dark = null;
            }

            // Title bars don't follow the resources; retint each open window's explicitly.
            foreach (Window window in Application.Current.Windows)
                TitleBar(window);
        }

        private static readonly Uri DarkSource = new("/SynoFen;component/Themes/Dark.xaml", UriKind.Relative);

        // DWMWA_USE_IMMERSIVE_DARK_MODE: with it set, the caption, buttons and resize edge come out dark.
        private const int DwmwaUseImmersiveDarkMode = 20;

        /// <summary>
        /// Retints a window's title bar for the current theme. Callable once the handle exists.
        /// </summary>
        public static void TitleBar(Window window)
        {
            nint hwnd = new System.Windows.Interop.WindowInteropHelper(window).Handle;
            // A window not yet shown has no handle; call TitleBar again once it has one, or it
            // keeps the default caption.
            if (hwnd == nint.Zero) return;

            // The attribute takes a 4-byte BOOL, hence an int passed by reference with
            // sizeof(int).
            int dark = IsDark ? 1 : 0;
            try
            {
                DwmSetWindowAttribute(hwnd, DwmwaUseImmersiveDarkMode, ref dark, sizeof(int));

                // Redraw the frame without moving or resizing so the new colouring shows at once.
                const uint noSize = 0x0001, noMove = 0x0002, noZOrder = 0x0004, framed = 0x0020;
                // Passing nint.Zero as the after-window is ignored because noZOrder is set.
                SetWindowPos(hwnd, nint.Zero, 0, 0, 0, 0, noSize | noMove | noZOrder | framed);
            }
            // An older Windows (or a stand-in environment): keep the default caption.
            catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { }
        }

        [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
        private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int cx, int cy, uint flags);
    }
}
