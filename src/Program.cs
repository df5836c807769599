using System;
using System.IO;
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
            using (FileStream instance = LockInstance())
            {
                if (!createdNew || instance == null)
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

        /// <summary>
        /// Mono keeps named mutexes inside one process, so a lock on a file in the data folder,
        /// which Mono maps to a system file lock, marks the running instance there too.
        /// </summary>
        private static FileStream LockInstance()
        {
            string directory = PolicyClient.DataFolder;
            FileStream stream = null;
            try { Directory.CreateDirectory(directory); stream = new FileStream(Path.Combine(directory, "instance.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite); stream.Lock(0, 1); return stream; }
            catch (IOException) { if (stream != null) { stream.Dispose(); } return null; }
        }
    }
}
