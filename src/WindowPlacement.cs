using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

namespace LanteMex
{
    /// Where the window goes, and where it is remembered.
    ///
    /// Saved under Paths.Home, one `x y width height state` line in culture
    /// invariant digits; missing, unreadable, the wrong shape, or asking for a window
    /// no screen shows comes good as nothing at all, which is the first launch.
    internal static class WindowPlacement
    {
        /// Must be called before the form is shown.
        public static void Apply(Form form)
        {
            // At 144 DPI the scale is 1.5, so the minimum becomes 570 by 840 and the default 1650
            // by 1140.
            float scale = SystemScale();
            // The minimum size grows with the system scale.
            form.MinimumSize = new Size(Scaled(380, scale), Scaled(560, scale));
            // Without Manual, Windows picks its own start position and the bounds set below are
            // not used.
            form.StartPosition = FormStartPosition.Manual;
            Rectangle saved; bool maximized;
            // A remembered place is only kept if a visible part of its title bar is on a
            // screen that still exists.
            if (TryRead(out saved, out maximized) && OnSomeScreen(saved))
            {
                form.Bounds = saved;
                // Bounds go in first, so leaving the maximized state returns to the saved size.
                if (maximized) form.WindowState = FormWindowState.Maximized;
                return;
            }
            // Otherwise the default size at the system scale, centered on the primary
            // screen and clamped to its work area.
            Rectangle area = Screen.PrimaryScreen.WorkingArea;
            // On a 1920 by 1040 work area at scale 1 the window is 1100 by 760 at 410, 140 from
            // its corner.
            int width = Math.Min(Scaled(1100, scale), area.Width);
            int height = Math.Min(Scaled(760, scale), area.Height);
            form.Bounds = new Rectangle(
                area.X + (area.Width - width) / 2,
                area.Y + (area.Height - height) / 2,
                width, height);
        }

        /// Where the window is and how, for remembering. `RestoreBounds` is the size
        /// the person last had it, as long as it is maximized or minimized;
        /// `Bounds` is the window itself when it is neither.
        public static void Save(Form form, bool maximized)
        {
            Rectangle place = form.WindowState == FormWindowState.Normal
                ? form.Bounds : form.RestoreBounds;
            // An empty rectangle is never written, so the last good line stays in the file.
            if (place.Width <= 0 || place.Height <= 0) return;
            CultureInfo c = CultureInfo.InvariantCulture;
            string line = place.X.ToString(c) + " " + place.Y.ToString(c) + " "
                + place.Width.ToString(c) + " " + place.Height.ToString(c) + " "
                + (maximized ? "1" : "0");
            // A failed write is ignored; the next launch just opens at the default place.
            try { Directory.CreateDirectory(Paths.Home); File.WriteAllText(Paths.WindowFile, line); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        /// True on the five-token shape only; every number is parsed, and a width or
        /// height under 100 refused.
        private static bool TryRead(out Rectangle bounds, out bool maximized)
        {
            bounds = Rectangle.Empty;
            maximized = false;
            try
            {
                if (!File.Exists(Paths.WindowFile)) return false;
                string line = File.ReadAllText(Paths.WindowFile).Trim();
                string[] parts = line.Split(' ');
                if (parts.Length != 5) return false;
                var v = new int[5];
                for (int i = 0; i < 5; i++)
                    if (!int.TryParse(parts[i], NumberStyles.Integer,
                            CultureInfo.InvariantCulture, out v[i])) return false;
                if (v[2] < 100 || v[3] < 100) return false; // a corrupt file, not a window size
                bounds = new Rectangle(v[0], v[1], v[2], v[3]);
                // Any state other than 1 reads as not maximized.
                maximized = v[4] == 1;
                return true;
            }
            // Whatever the file throws, the window opens at the default place.
            catch (Exception) { return false; }
        }

        /// A 32-pixel strip across the top of the window overlaps some screen's
        /// working area by at least 120 by 16 pixels — enough to catch it.
        private static bool OnSomeScreen(Rectangle r)
        {
            var bar = new Rectangle(r.X, r.Y, r.Width, 32);
            foreach (Screen screen in Screen.AllScreens)
            {
                Rectangle visible = Rectangle.Intersect(screen.WorkingArea, bar);
                // At least half the 32-pixel bar must be in view, and enough width to grab.
                if (visible.Width >= 120 && visible.Height >= 16) return true;
            }
            return false;
        }

        /// The system scale from the screen's DPI, 96 being 1.
        private static float SystemScale()
        {
            // A null window handle gives the desktop's DPI, not any one monitor's.
            using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
            {
                return Math.Max(1f, g.DpiX / 96f); // never below 1
            }
        }

        private static int Scaled(int size, float scale)
        {
            return (int)Math.Round(size * scale);
        }
    }
}
