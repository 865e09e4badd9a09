// Stand-in for the launcher's update host, which is the maker's and can't be had here. It
// publishes one game folder and one launcher exe as Manifest.Load and Updater read them: each
// file cut into chunks, each chunk named by its SHA-256, gzip'd and served at
// objects/<first two hex digits>/<hash>, and latest.manifest signed with the test key pair in
// key.xml, whose modulus it prints for BOMBCLASH_UPDATE_KEY.
//   mono UpdateServer.exe PORT GAME_DIR LAUNCHER_EXE SERIAL VERSION NOTES EXE [CHUNK]
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace BombClash
{
    internal static class UpdateServer
    {
        static readonly Dictionary<string, byte[]> Objects = new Dictionary<string, byte[]>();

        static void Main(string[] args)
        {
            int chunk = args.Length > 7 ? int.Parse(args[7]) : 1 << 20;
            string root = Path.GetFullPath(args[1]);
            List<object> files = new List<object>();
            foreach (string f in Directory.GetFiles(root, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            {
                Dictionary<string, object> e = Publish(f, chunk);
                e["path"] = f.Substring(root.Length + 1).Replace(Path.DirectorySeparatorChar, '/');
                files.Add(e);
            }
            byte[] payload = Encoding.UTF8.GetBytes(new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(new Dictionary<string, object>
            {
                { "format", 1 }, { "serial", long.Parse(args[3]) }, { "version", args[4] }, { "notes", args[5] },
                { "exe", args[6] }, { "chunk", chunk }, { "launcher", Publish(args[2], chunk) }, { "files", files },
            }));
            byte[] manifest;
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "key.xml")));
                manifest = Encoding.ASCII.GetBytes(Convert.ToBase64String(rsa.SignData(payload, "SHA256")) + "\n").Concat(payload).ToArray();
                Console.WriteLine("BOMBCLASH_UPDATE_KEY=" + Convert.ToBase64String(rsa.ExportParameters(false).Modulus));
            }

            HttpListener http = new HttpListener();
            http.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
            http.Start();
            Console.WriteLine("listening on http://127.0.0.1:" + args[0] + "/, serial " + args[3] + ", " + files.Count + " files");
            while (true)
            {
                HttpListenerContext c = http.GetContext();
                string[] p = c.Request.Url.AbsolutePath.Split('/');
                byte[] body = null;
                if (p.Length == 2 && p[1] == "latest.manifest")
                    body = manifest;
                else if (p.Length == 4 && p[1] == "objects" && p[2].Length == 2 && p[3].StartsWith(p[2]))
                    Objects.TryGetValue(p[3], out body);
                c.Response.StatusCode = body == null ? 404 : 200;
                if (body != null)
                {
                    c.Response.ContentLength64 = body.Length;
                    c.Response.OutputStream.Write(body, 0, body.Length);
                }
                c.Response.Close();
                Console.WriteLine(c.Response.StatusCode + " " + c.Request.Url.AbsolutePath);
            }
        }

        /// <summary>Cuts a file into chunks, keeps each gzip'd under its hash, and returns the
        /// file's manifest entry without its path.</summary>
        static Dictionary<string, object> Publish(string path, int chunk)
        {
            byte[] data = File.ReadAllBytes(path);
            List<object[]> chunks = new List<object[]>();
            using (SHA256 sha = SHA256.Create())
            {
                for (int at = 0; at < data.Length; at += chunk)
                {
                    int n = Math.Min(chunk, data.Length - at);
                    string hash = Hex(sha.ComputeHash(data, at, n));
                    MemoryStream z = new MemoryStream();
                    using (GZipStream g = new GZipStream(z, CompressionMode.Compress))
                        g.Write(data, at, n);
                    Objects[hash] = z.ToArray();
                    chunks.Add(new object[] { hash, Objects[hash].Length });
                }
                return new Dictionary<string, object> { { "size", data.LongLength }, { "sha256", Hex(sha.ComputeHash(data)) }, { "chunks", chunks } };
            }
        }

        static string Hex(byte[] b)
        {
            return string.Concat(b.Select(x => x.ToString("x2")));
        }
    }
}
