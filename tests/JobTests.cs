/*
 * Runs each launcher job end to end against the update server process that Server starts on the
 * configured port: fetching a manifest, installing and updating the game, the launcher replacing
 * itself, play checks, registry entries, uninstall and the screenshot. Most tests first take a
 * fresh home from Fixture.Home, which sets static Paths fields, so they depend on running one at a
 * time. Fixture.Folder fills its files from a fixed random seed, so the published contents are the
 * same on every run.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace BombClash
{
    /// <summary>One test a job of the launcher.</summary>
    public class JobTests
    {
        /// <summary>
        /// Prefs is the current-user registry key that holds the game's own settings, and
        /// Fullscreen is one value name in it; the SeedWindow checks below read and set that value.
        /// </summary>
        const string Prefs = @"Software\VelsaRo\Bomb Clash", Fullscreen = "Screenmanager Fullscreen mode_h3630240806";

        [Fact]
        public void UpdateCheckReturnsThePublishedManifest()
        {
            // Serial 7 makes the server publish version "1.7", because Server passes "1.{serial}"
            // as the version argument.
            using (new Server(Fixture.Folder(), 7))
            {
                Manifest m = new Updater().FetchManifest(CancellationToken.None);
                Assert.Equal("1.7", m.Version);
                // Files come back in ordinal path order because the server sorts them with
                // StringComparer.Ordinal, so uppercase names come first and '.' sorts before '_'.
                Assert.Equal(new[] { "BombGame.exe", "BombGame_Data/il2cpp_data/Metadata/global-metadata.dat", "GameAssembly.dll", "UnityPlayer.dll", "data.bin", "notes.txt" },
                    m.Files.Select(f => f.Path));
                // The launcher entry is published from Fixture.Built, so its hash must equal that
                // of the built exe.
                Assert.Equal(Util.Sha256File(Fixture.Built), m.Launcher.Sha);
            }
        }

        [Fact]
        public void GameInstallWritesEveryFileAndTheState()
        {
            string folder = Fixture.Folder();
            Fixture.Home();
            // Update returns the Updater once UpdateGame has finished, and a completed install
            // leaves its Phase at Ready.
            Assert.Equal(Phase.Ready, Fixture.Update(folder, 1).Phase);
            Fixture.AssertInstalled(folder);
            // The saved state carries the serial of the manifest that was just installed.
            Assert.Equal(1, State.Load().Serial);
        }

        [Fact]
        public void GameUpdateFetchesOnlyWhatChanged()
        {
            string folder = Fixture.Folder();
            Fixture.Home();
            Fixture.Update(folder, 1);
            string data = Path.Combine(folder, "data.bin");
            byte[] b = File.ReadAllBytes(data);
            // Flipping one bit at offset Chunk + 1 changes only chunk 1 of data.bin, while the
            // deleted notes.txt and the new two-chunk extra/new.bin check that files are removed
            // and added.
            b[Server.Chunk + 1] ^= 1;
            File.WriteAllBytes(data, b);
            File.Delete(Path.Combine(folder, "notes.txt"));
            Fixture.Write(folder, "extra/new.bin", Fixture.Bytes(new Random(2), Server.Chunk + 10));

            Updater up = Fixture.Update(folder, 2);
            Manifest m = up.Manifest;
            // Only changed chunks are fetched: data.bin's compressed chunk 1 plus both chunks of
            // the new file, while the unchanged chunks and the deleted file add nothing.
            Assert.Equal(m.Files.Single(f => f.Path == "data.bin").ZSizes[1] + m.Files.Single(f => f.Path == "extra/new.bin").ZSizes.Sum(), up.DownloadSize);
            Fixture.AssertInstalled(folder);
            Assert.Equal(2, State.Load().Serial);
        }

        [Fact]
        public void LauncherInstallCopiesTheRunningExeHome()
        {
            Fixture.Home();
            Setup.Install();
            // Install copies the running exe to the launcher path byte for byte.
            Assert.Equal(File.ReadAllBytes(Paths.Self), File.ReadAllBytes(Paths.Launcher));
        }

        [Fact]
        public void ALauncherAtHomeReplacesItselfAndRestarts()
        {
            string home = Fixture.Home(), log = Path.Combine(home, "launcher.log");
            // The exe at home starts as the built one, while the server publishes a copy whose
            // hash differs, so the launcher at home has to replace itself.
            File.Copy(Fixture.Built, Paths.Launcher);
            // Other bytes, the same program: one byte more at its end.
            string published = Path.Combine(Fixture.Dir(), Paths.ExeName);
            File.WriteAllBytes(published, File.ReadAllBytes(Fixture.Built).Concat(new byte[1]).ToArray());
            using (new Server(Fixture.Folder(), 1, published))
            {
                // The launcher runs as a separate process, so the test polls its log for up to 300
                // × 100 ms = 30 s for a line showing the restarted copy.
                Process.Start(Paths.Launcher, "--dir \"" + home + "\"").Dispose();
                for (int i = 0; i < 300 && !(File.Exists(log) && File.ReadAllText(log).Contains("--updated")); i++)
                    Thread.Sleep(100);
                // Killing by a pattern on the home path stops every launcher started with this
                // --dir, the restarted one included, before the server is disposed.
                Process.Start("pkill", "-f " + home).WaitForExit();
            }
            Assert.Equal(File.ReadAllBytes(published), File.ReadAllBytes(Paths.Launcher));
            // The home is custom, so the restarted copy is given --dir with the same home after
            // --updated.
            Assert.Contains("start " + Paths.Launcher + " --updated --dir " + home, File.ReadAllText(log));
        }

        [Fact]
        public void PlayChecksSeeAMissingKeyFileAndTheRunningGame()
        {
            string folder = Fixture.Folder();
            Fixture.Home();
            Manifest m = Fixture.Update(folder, 1).Manifest;
            Assert.Null(Updater.BlockedFile(m));
            Assert.False(Updater.GameRunning(m));
            // The game is started directly with its output redirected; its first output line must
            // hold the game folder, and reading it also waits until the process is up before
            // GameRunning is checked.
            using (Process game = Process.Start(new ProcessStartInfo(Util.Under(Paths.Game, m.Exe))
                   { WorkingDirectory = Paths.Game, UseShellExecute = false, RedirectStandardOutput = true }))
            {
                Assert.Contains(Paths.Game, game.StandardOutput.ReadLine());
                Assert.True(Updater.GameRunning(m));
                game.Kill();
            }
            File.Delete(Path.Combine(Paths.Game, "UnityPlayer.dll"));
            // Once a key file is deleted, BlockedFile names it by its manifest path.
            Assert.Equal("UnityPlayer.dll", Updater.BlockedFile(m));
        }

        [Fact]
        public void RegisterWritesTheUninstallEntryAndSeedLeavesTheGamesOwnPrefs()
        {
            Fixture.Home(custom: false);
            Setup.Register("1.2.3", 5L << 20);
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Paths.UninstallKey))
            {
                Assert.Equal("1.2.3", k.GetValue("DisplayVersion"));
                // EstimatedSize is in KiB: 5 << 20 bytes is 5 MiB, which gives 5120.
                Assert.Equal(5120, k.GetValue("EstimatedSize"));
            }
            // With Prefs removed, SeedWindow finds no value and writes 3; the second call, made
            // after the value is set to 1, must leave the game's own choice as it is.
            Registry.CurrentUser.DeleteSubKeyTree(Prefs, false);
            Setup.SeedWindow();
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Prefs))
            {
                Assert.Equal(3, k.GetValue(Fullscreen));
                k.SetValue(Fullscreen, 1);
            }
            Setup.SeedWindow();
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Prefs))
                Assert.Equal(1, k.GetValue(Fullscreen));
            // Both keys are in the real current-user registry, so the test removes them when it is
            // done.
            Registry.CurrentUser.DeleteSubKeyTree(Paths.UninstallKey, false);
            Registry.CurrentUser.DeleteSubKeyTree(Prefs, false);
        }

        [Fact]
        public void UninstallRemovesTheEntryThePrefsTheGameAndThenTheHome()
        {
            string home = Fixture.Home(custom: false);
            Setup.Register("1.2.3", 1);
            Setup.SeedWindow();
            Fixture.Write(Paths.Game, "GameAssembly.dll", new byte[1]);
            // Yes on the question, then OK on the message, as a person answers them.
            using (Timer keys = new Timer(_ => Process.Start("xdotool", "key Return").WaitForExit(), null, 1000, 1000))
                Setup.Uninstall();
            Assert.Null(Registry.CurrentUser.OpenSubKey(Paths.UninstallKey));
            Assert.Null(Registry.CurrentUser.OpenSubKey(Prefs));
            Assert.False(Directory.Exists(Paths.Game));
            // The home folder may still exist when Uninstall returns, so the test polls for up to
            // 10 s.
            for (int i = 0; i < 100 && Directory.Exists(home); i++)
                Thread.Sleep(100);
            Assert.False(Directory.Exists(home));
        }

        [Fact]
        public void ShotWritesAPngOfThePhase()
        {
            string png = Path.Combine(Fixture.Home(), "x.png");
            // Shot lays the window out for the Downloading phase; 520 is the client width that the
            // LauncherForm constructor sets.
            LauncherForm.Shot("Downloading", png);
            using (Image i = Image.FromFile(png))
            {
                Assert.Equal(ImageFormat.Png, i.RawFormat);
                Assert.Equal(520, i.Width);
            }
        }
    }
}
