using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

// The launcher keeps its home folder in static fields, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BombClash
{
    /// <summary>Fresh home folders and folders to publish.</summary>
    internal static class Fixture
    {
        public static readonly string Out = AppDomain.CurrentDomain.BaseDirectory;
        public static readonly string Built = Path.Combine(Out, Paths.ExeName);

        public static string Dir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "bombclash-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static string Home(bool custom = true)
        {
            Paths.Custom = custom;
            return Paths.Home = Dir();
        }

        /// <summary>The stand-in game with its key files, a data file of several chunks and a
        /// small text file.</summary>
        public static string Folder()
        {
            string dir = Dir();
            Random r = new Random(1);
            Write(dir, "BombGame.exe", File.ReadAllBytes(Path.Combine(Out, "../../../../stubs/bin/BombGame.exe")));
            Write(dir, "GameAssembly.dll", Bytes(r, 5000));
            Write(dir, "UnityPlayer.dll", Bytes(r, 3000));
            Write(dir, "BombGame_Data/il2cpp_data/Metadata/global-metadata.dat", Bytes(r, 100));
            Write(dir, "data.bin", Bytes(r, 3 * Server.Chunk + 100));
            Write(dir, "notes.txt", Encoding.UTF8.GetBytes("Ghi chú"));
            return dir;
        }

        public static byte[] Bytes(Random r, int n)
        {
            byte[] b = new byte[n];
            r.NextBytes(b);
            return b;
        }

        public static void Write(string dir, string rel, byte[] data)
        {
            string path = Util.Under(dir, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, data);
        }

        /// <summary>Publishes the folder and updates the game in the current home from it.</summary>
        public static Updater Update(string folder, long serial)
        {
            using (new Server(folder, serial))
            {
                Updater up = new Updater();
                up.UpdateGame(up.FetchManifest(CancellationToken.None), CancellationToken.None);
                return up;
            }
        }

        /// <summary>The game folder holds the published folder byte for byte, and nothing else.</summary>
        public static void AssertInstalled(string folder)
        {
            string[] files = Directory.GetFiles(folder, "*", SearchOption.AllDirectories);
            foreach (string f in files)
                Assert.Equal(File.ReadAllBytes(f), File.ReadAllBytes(Path.Combine(Paths.Game, f.Substring(folder.Length + 1))));
            Assert.Equal(files.Length, Directory.GetFiles(Paths.Game, "*", SearchOption.AllDirectories).Length);
        }
    }

    /// <summary>The stand-in update server, started as a run here starts it, on the port of
    /// BOMBCLASH_UPDATE_URL.</summary>
    internal sealed class Server : IDisposable
    {
        public const int Chunk = 4096;
        readonly Process p;

        public Server(string folder, long serial, string launcher = null)
        {
            p = Process.Start(new ProcessStartInfo(Path.Combine(Fixture.Out, "UpdateServer.exe"), string.Format(
                "{0} \"{1}\" \"{2}\" {3} 1.{3} \"Ghi chú\" BombGame.exe {4}",
                new Uri(BuildConfig.UpdateUrl).Port, folder, launcher ?? Fixture.Built, serial, Chunk))
            { UseShellExecute = false, RedirectStandardOutput = true });
            string line;
            while ((line = p.StandardOutput.ReadLine()) != null && !line.StartsWith("listening")) { }
            Assert.NotNull(line);
            // Its request log is read on, so that a full pipe never stops it.
            new Thread(() => p.StandardOutput.ReadToEnd()) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            p.Kill();
            p.WaitForExit();
        }
    }
}
