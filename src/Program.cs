using System;
using System.Drawing;
using System.Windows.Forms;

namespace OvpnKlient
{
    static class Program
    {
        /// Ekranyň DPI / 96 — MainForm ähli ölçegleri şu bilen ulaldýar.
        public static double S = 1;

        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            try { using (var g = Graphics.FromHwnd(IntPtr.Zero)) S = g.DpiX / 96.0; } catch { }
            Lang.Apply();
            Application.Run(new MainForm(args));
        }
    }
}
