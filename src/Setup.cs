/*
 * Installs the launcher into its home folder, creates desktop and Start-menu shortcuts through the
 * Windows Script Host COM object, and writes a per-user uninstall entry under HKCU. It can also
 * seed the game's screen prefs once, and it removes everything on uninstall. Install calls
 * Register with no version or size, so those two values come only from a later Register call.
 * Shortcut creation, registration and window seeding log their failures instead of throwing.
 * Uninstall swallows errors step by step and leaves the home folder to a detached cmd process,
 * because the running launcher lives inside it.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace BombClash
{
    internal static class Setup
    {
        /// <summary>
        /// Called through kernel32 so the path with a stream suffix goes straight to Win32. Its
        /// return value is ignored, so a file without that stream is not an error.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool DeleteFile(string path);

        public static void Install()
        {
            Directory.CreateDirectory(Paths.Home);
            // The copy happens only when the launcher runs from somewhere else. The overwrite flag
            // lets a reinstall replace an older launcher already in the home folder.
            if (!Paths.RunningFromHome)
            {
                File.Copy(Paths.Self, Paths.Launcher, true);
                /* drop the Zone.Identifier stream a downloaded exe carries */
                DeleteFile(Paths.Launcher + ":Zone.Identifier");
            }
            // When Paths.Custom is set, the launcher is still copied, but no shortcuts or registry
            // entry are made.
            if (Paths.Custom)
                return;
            try
            {
                // Both shortcuts share one try block. If the desktop one throws, the Start-menu
                // one is not attempted, yet Register below still runs.
                Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Paths.AppName + ".lnk"));
                Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), Paths.AppName + ".lnk"));
            }
            catch (Exception e)
            {
                Log.Write("shortcuts: " + e.Message);
            }
            // With null and 0, DisplayVersion and EstimatedSize are not written here.
            Register(null, 0);
        }

        static void Shortcut(string lnk)
        {
            // The COM object is late-bound by ProgID, and every property is set by name through
            // reflection, so no interop assembly is referenced.
            var ty = Type.GetTypeFromProgID("WScript.Shell");
            var shell = Activator.CreateInstance(ty);
            var s = ty.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
            var t = s.GetType();
            t.InvokeMember("TargetPath", BindingFlags.SetProperty, null, s, new object[] { Paths.Launcher });
            t.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, s, new object[] { Paths.Home });
            // The ",0" suffix selects the first icon resource inside the launcher exe.
            t.InvokeMember("IconLocation", BindingFlags.SetProperty, null, s, new object[] { Paths.Launcher + ",0" });
            t.InvokeMember("Description", BindingFlags.SetProperty, null, s, new object[] { Paths.AppName });
            t.InvokeMember("Save", BindingFlags.InvokeMethod, null, s, null);
            Marshal.ReleaseComObject(s);
            Marshal.ReleaseComObject(shell);
        }

        public static void Register(string version, long bytes)
        {
            if (Paths.Custom)
                return;
            try
            {
                // CreateSubKey opens the key or creates it. Being under HKCU, the entry is
                // per-user and needs no elevation.
                using (var k = Registry.CurrentUser.CreateSubKey(Paths.UninstallKey))
                {
                    k.SetValue("DisplayName", Paths.AppName);
                    k.SetValue("DisplayIcon", Paths.Launcher + ",0");
                    k.SetValue("Publisher", "VelsaRo");
                    k.SetValue("InstallLocation", Paths.Home);
                    // The path is quoted so spaces survive, and the uninstaller is the launcher
                    // itself run with --uninstall.
                    k.SetValue("UninstallString", "\"" + Paths.Launcher + "\" --uninstall");
                    // These DWord flags hide the Modify and Repair actions in the
                    // installed-programs list.
                    k.SetValue("NoModify", 1, RegistryValueKind.DWord);
                    k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                    if (version != null)
                        k.SetValue("DisplayVersion", version);
                    if (bytes > 0)
                        k.SetValue("EstimatedSize", (int)(bytes / 1024), RegistryValueKind.DWord);
                }
            }
            catch (Exception e)
            {
                Log.Write("register: " + e.Message);
            }
        }

        /// <summary>Writes the game's Unity screen prefs once so it opens windowed at a size
        /// that fits the screen. Skipped when the game already has them.</summary>
        public static void SeedWindow()
        {
            try
            {
                using (var k = Registry.CurrentUser.CreateSubKey(@"Software\VelsaRo\Bomb Clash"))
                {
                    // Only this one value is checked. If it exists, all the prefs are left as the
                    // game wrote them.
                    if (k.GetValue("Screenmanager Fullscreen mode_h3630240806") != null)
                        return;
                    var wa = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea;
                    // The window is the work area minus a margin, with a floor. A 1920x1040 work
                    // area gives 1620x890. A 1000x700 area gives 800x550, because the width hits
                    // the 800 minimum.
                    var w = Math.Max(800, wa.Width - 300);
                    var h = Math.Max(450, wa.Height - 150);
                    var prefs = new System.Collections.Generic.Dictionary<string, int>
                    {
                        { "Screenmanager Resolution Width_h182942802", w },
                        { "Screenmanager Resolution Height_h2627697771", h },
                        { "Screenmanager Resolution Window Width_h2524650974", w },
                        { "Screenmanager Resolution Window Height_h1684712807", h },
                        { "Screenmanager Resolution Use Native_h1405027254", 0 },
                        { "Screenmanager Fullscreen mode_h3630240806", 3 },
                        { "Screenmanager Resolution Width Default_h680557497", 1920 },
                        { "Screenmanager Resolution Height Default_h1380706816", 1080 },
                        { "Screenmanager Resolution Use Native Default_h1405981789", 0 },
                        { "Screenmanager Fullscreen mode Default_h401710285", 1 },
                    };
                    // Every pref is written as a DWord.
                    foreach (var p in prefs)
                        k.SetValue(p.Key, p.Value, RegistryValueKind.DWord);
                    Log.Write("game window seeded " + w + "x" + h);
                }
            }
            catch (Exception e)
            {
                Log.Write("seed window: " + e.Message);
            }
        }

        public static void Uninstall()
        {
            // Anything but Yes aborts before anything is removed.
            if (System.Windows.Forms.MessageBox.Show("Gỡ Bomb Clash khỏi máy này?", Paths.AppName,
                    System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question)
                != System.Windows.Forms.DialogResult.Yes)
                return;
            foreach (var lnk in new[] {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Paths.AppName + ".lnk"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), Paths.AppName + ".lnk") })
                Util.TryDelete(lnk);
            // With throwOnMissingSubKey false, an absent key is not an error. Any other failure is
            // swallowed so the rest of the removal still runs.
            try { Registry.CurrentUser.DeleteSubKeyTree(Paths.UninstallKey, false); }
            catch (Exception) { }
            try { Registry.CurrentUser.DeleteSubKeyTree(@"Software\VelsaRo\Bomb Clash", false); }
            catch (Exception) { }
            // The game folder is deleted here, while the launcher is still running. Only the home
            // folder, which holds the launcher exe, is left to the delayed cmd.
            try { Directory.Delete(Paths.Game, true); }
            catch (Exception) { }
            /* the launcher stays until it exits; a detached cmd takes the folder away after */
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("cmd.exe",
                "/c ping -n 3 127.0.0.1 >nul & rmdir /s /q \"" + Paths.Home + "\"")
            { CreateNoWindow = true, UseShellExecute = false });
            System.Windows.Forms.MessageBox.Show("Đã gỡ Bomb Clash.", Paths.AppName);
        }
    }
}
