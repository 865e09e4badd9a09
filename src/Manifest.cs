/*
 * Reads a signed update manifest. The blob's first line is a Base64 RSA signature and everything
 * after the first newline is UTF-8 JSON. Load checks the signature against the build's public key
 * before parsing, then builds each file entry through Entry. Every path except the launcher's
 * passes through Util.SafeRel.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace BombClash
{
    /// <summary>
    /// One manifest file. Chunks and ZSizes are parallel arrays with one slot per chunk, taken from
    /// the hash string and the number in each JSON pair.
    /// </summary>
    internal class FileEntry
    {
        public string Path;
        public long Size;
        public string Sha;
        public string[] Chunks;
        public long[] ZSizes;
    }

    internal class Manifest
    {
        /// <summary>
        /// Highest format this code reads. When the blob declares a newer format, Load still
        /// returns the header and launcher but leaves Files empty.
        /// </summary>
        public const int Format = 1;
        public int FileFormat;
        public long Serial;
        public string Version, Notes, Exe;
        public int Chunk;
        public FileEntry Launcher;
        public List<FileEntry> Files = new List<FileEntry>();

        public static Manifest Load(byte[] blob)
        {
            // nl <= 0 rejects both a missing newline (-1) and an empty signature line. For a
            // 4-character first line, nl is 4 and the payload starts at index 5.
            int nl = Array.IndexOf(blob, (byte)'\n');
            if (nl <= 0) throw new UserError("Dữ liệu cập nhật bị hỏng");
            byte[] payload = new byte[blob.Length - nl - 1];
            Buffer.BlockCopy(blob, nl + 1, payload, 0, payload.Length);
            byte[] sig;
            try { sig = Convert.FromBase64String(Encoding.ASCII.GetString(blob, 0, nl).Trim()); }
            catch (FormatException) { throw new UserError("Dữ liệu cập nhật bị hỏng"); }

            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.ImportParameters(new RSAParameters
                {
                    Modulus = Convert.FromBase64String(BuildConfig.KeyModulus),
                    Exponent = Convert.FromBase64String(BuildConfig.KeyExponent)
                });
                // The signature covers the payload bytes exactly, so no JSON is parsed until
                // verification succeeds.
                if (!rsa.VerifyData(payload, "SHA256", sig))
                    throw new UserError("Bản cập nhật không hợp lệ");
            }

            JavaScriptSerializer js = new JavaScriptSerializer { MaxJsonLength = 64 * 1024 * 1024 };
            Dictionary<string, object> d = (Dictionary<string, object>)js.DeserializeObject(Encoding.UTF8.GetString(payload));
            // Missing required keys throw KeyNotFoundException rather than UserError. Only notes
            // is optional and defaults to empty.
            Manifest m = new Manifest
            {
                FileFormat = Convert.ToInt32(d["format"]),
                Serial = Convert.ToInt64(d["serial"]),
                Version = (string)d["version"],
                Notes = d.ContainsKey("notes") ? (string)d["notes"] : "",
                Exe = (string)d["exe"],
                Chunk = Convert.ToInt32(d["chunk"]),
                Launcher = Entry((Dictionary<string, object>)d["launcher"], Paths.ExeName),
            };
            if (m.FileFormat <= Format)
                foreach (object o in (object[])d["files"])
                    m.Files.Add(Entry((Dictionary<string, object>)o, null));
            return m;
        }

        static FileEntry Entry(Dictionary<string, object> d, string path)
        {
            // A non-null path argument replaces the JSON path, which pins the launcher entry to
            // Paths.ExeName without running SafeRel.
            FileEntry e = new FileEntry { Path = path ?? Util.SafeRel((string)d["path"]), Size = Convert.ToInt64(d["size"]), Sha = (string)d["sha256"] };
            object[] chunks = (object[])d["chunks"];
            e.Chunks = new string[chunks.Length];
            e.ZSizes = new long[chunks.Length];
            for (int i = 0; i < chunks.Length; i++)
            {
                object[] c = (object[])chunks[i];
                e.Chunks[i] = (string)c[0];
                e.ZSizes[i] = Convert.ToInt64(c[1]);
            }
            return e;
        }
    }
}
