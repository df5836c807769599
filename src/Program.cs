using System;
using System.Threading;
using System.Windows.Forms;

namespace DeepSeekTray
{
    internal static class Program
    {
        private const string AppGuid = "Global\\DeepSeekTray_65A0D97D-4F70-4E83-84B9-A7F7C7338008";

        [STAThread]
        private static void Main(string[] args)
        {
            bool createdNew;
            // The "Global\" prefix makes the mutex span all sessions, and the using block holds it
            // until Application.Run returns, so a second instance finds it existing and exits.
            using (Mutex mutex = new Mutex(false, AppGuid, out createdNew))
            {
                if (!createdNew)
                {
                    MessageBox.Show("DeepSeek Tray Indicator is already running in your notification area / taskbar tray.", "DeepSeek Tray", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // The flag is true unless "--background" appears among the arguments.
                Application.Run(new TrayApplicationContext(Array.IndexOf(args, "--background") < 0));
            }
        }
    }
}
