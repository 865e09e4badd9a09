/*
 * Starts the launcher by setting process-wide DPI and HTTP settings, then choosing a home folder
 * (from --dir or local app data) that also holds the log. The --uninstall and --shot modes run and
 * return before any Windows version check. On Windows older than 10 it shows a message and opens
 * the browser version at the update host's /play/ page. Otherwise a named mutex allows one
 * launcher per session, except a process started with --updated, which waits for the running one.
 */
using System;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace BombClash
{
    internal static class Program
    {
        /// <summary>
        /// Only a DWORD CurrentMajorVersionNumber of 10 or more passes, and older Windows lacks
        /// that value, so it reads null and returns false; a registry exception returns true and
        /// lets the launcher start.
        /// </summary>
        static bool Windows10OrNewer()
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    object v = key == null ? null : key.GetValue("CurrentMajorVersionNumber");
                    return v is int && (int)v >= 10;
                }
            }
            catch { return true; }
        }

        [DllImport("user32.dll")]
        static extern bool SetProcessDPIAware();

        [STAThread]
        static void Main(string[] args)
        {
            try { SetProcessDPIAware(); } catch { }
            ServicePointManager.DefaultConnectionLimit = 8;
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;

            int d = Array.IndexOf(args, "--dir");
            // --dir counts only with a value after it: for args {"--dir"}, d is 0 and 1 < 1 fails,
            // so the default folder is used.
            Paths.Custom = d >= 0 && d + 1 < args.Length;
            Paths.Home = Paths.Custom
                ? Path.GetFullPath(args[d + 1])
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BombClash");
            Directory.CreateDirectory(Paths.Home);
            Log.FilePath = Path.Combine(Paths.Home, "launcher.log");
            Util.TryDelete(Paths.Self + ".old");

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            if (Array.Exists(args, a => a == "--uninstall")) { Setup.Uninstall(); return; }
            int s = Array.IndexOf(args, "--shot");
            // --shot needs two arguments after it, so s + 2 must be a valid index.
            if (s >= 0 && s + 2 < args.Length) { LauncherForm.Shot(args[s + 1], args[s + 2]); return; }

            if (!Windows10OrNewer())
            {
                string url = "https://" + new Uri(BuildConfig.UpdateUrl).Host + "/play/";
                Log.Write("old Windows " + Environment.OSVersion + ": sent to " + url);
                MessageBox.Show("Bomb Clash bản PC cần Windows 10 trở lên, máy này chạy Windows cũ hơn nên không mở được game." +
                    "\n\nBấm OK để chơi trên trình duyệt (" + url + "), dùng chung tài khoản với bản PC.",
                    Paths.AppName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                try { System.Diagnostics.Process.Start(url); } catch { }
                return;
            }

            bool created;
            using (Mutex mutex = new Mutex(true, @"Local\BombClashLauncher", out created))
            {
                // A second launcher without --updated exits silently.
                if (!created && !Array.Exists(args, a => a == "--updated")) return;
                if (!created)
                {
                    // The wait's result is ignored, so the form opens even after a five-second
                    // timeout; an abandoned mutex still passes ownership, so that exception is
                    // swallowed.
                    try { mutex.WaitOne(5000); } catch (AbandonedMutexException) { }
                }
                Log.Write("start " + Paths.Self + " " + string.Join(" ", args));
                Application.Run(new LauncherForm(args));
            }
        }
    }
}
