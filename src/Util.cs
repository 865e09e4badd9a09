/*
 * Shared helpers for update work: an exception for update failures, validation and mapping of
 * manifest-relative paths, SHA-256 over whole files and fixed-size chunks, size formatting, and a
 * size-capped log. HashChunks reads a file once and feeds the same buffer to both the whole-file
 * hash and the per-chunk hashes.
 */
using System;
using System.IO;

namespace BombClash
{
    internal class UserError : Exception
    {
        public UserError(string msg) : base(msg) { }
        public UserError(string msg, Exception inner) : base(msg, inner) { }
    }

    internal static class Util
    {
        /// <summary>
        /// Lower-case hex with two digits per byte, so a SHA-256 gives 64 characters.
        /// </summary>
        public static string Hex(byte[] b)
        {
            System.Text.StringBuilder s = new System.Text.StringBuilder(b.Length * 2);
            foreach (byte x in b) s.Append(x.ToString("x2"));
            return s.ToString();
        }

        /// <summary>
        /// Accepts only forward-slash relative paths with no empty, "." or ".." segment. "a/b.dat"
        /// passes, while "a//b", "a/", "../x" and "C:x" throw.
        /// </summary>
        public static string SafeRel(string p)
        {
            if (string.IsNullOrEmpty(p) || p.Contains("\\") || p.Contains(":") || p.StartsWith("/"))
                throw new UserError("Bản cập nhật không hợp lệ");
            foreach (string seg in p.Split('/'))
                if (seg == "" || seg == "." || seg == "..")
                    throw new UserError("Bản cập nhật không hợp lệ");
            return p;
        }

        public static string Under(string root, string rel)
        {
            return Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar));
        }

        public static string Sha256File(string path)
        {
            using (System.Security.Cryptography.SHA256 h = System.Security.Cryptography.SHA256.Create())
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                return Hex(h.ComputeHash(fs));
        }

        public static string HashChunks(string path, int chunk, System.Collections.Generic.List<string> chunks,
                                        Action<long> progress, System.Threading.CancellationToken ct)
        {
            byte[] buf = new byte[chunk];
            using (System.Security.Cryptography.SHA256 file = System.Security.Cryptography.SHA256.Create())
            using (System.Security.Cryptography.SHA256 part = System.Security.Cryptography.SHA256.Create())
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                int n;
                // ReadFull returns short only at end of stream, so a short read ends the loop. A
                // 10-byte file with chunk 4 gives chunks of 4, 4 and 2 bytes. An 8-byte file needs
                // one extra empty read to break, giving two chunks, and an empty file gives none.
                do
                {
                    ct.ThrowIfCancellationRequested();
                    n = ReadFull(fs, buf, chunk);
                    if (n == 0) break;
                    file.TransformBlock(buf, 0, n, null, 0);
                    chunks.Add(Hex(part.ComputeHash(buf, 0, n)));
                    if (progress != null) progress(n);
                } while (n >= chunk);
                file.TransformFinalBlock(new byte[0], 0, 0);
                return Hex(file.Hash);
            }
        }

        public static int ReadFull(Stream s, byte[] buf, int count)
        {
            int total = 0, n;
            while (total < count && (n = s.Read(buf, total, count - total)) > 0) total += n;
            return total;
        }

        public static string Mb(long bytes)
        {
            // Sizes of 100 MiB and above drop the decimal, so 157286400 bytes prints as "150 MB".
            // Smaller sizes keep one decimal in vi-VN formatting.
            string f = (bytes >= 100L * 1024 * 1024) ? "0" : "0.0";
            return (bytes / 1048576.0).ToString(f, System.Globalization.CultureInfo.GetCultureInfo("vi-VN")) + " MB";
        }

        public static void TryDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); } catch (Exception) { }
        }
    }

    internal static class Log
    {
        static readonly object Lock = new object();
        public static string FilePath;

        public static void Write(string msg)
        {
            // Logging does nothing until FilePath is assigned.
            if (FilePath == null) return;
            lock (Lock)
            {
                try
                {
                    FileInfo fi = new FileInfo(FilePath);
                    // Past 1 MiB the log is deleted and restarted. Any I/O failure is swallowed,
                    // so Write never throws.
                    if (fi.Exists && fi.Length > 1024 * 1024) fi.Delete();
                    File.AppendAllText(FilePath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + msg + "\r\n");
                }
                catch (Exception) { }
            }
        }
    }
}
