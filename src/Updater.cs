/*
 * Keeps the game folder in line with a server manifest. It fetches latest.manifest, can replace
 * the launcher exe itself, and finds which game files differ from the saved state. Chunks already
 * on disk are reused, and only the missing gzip chunks are downloaded, by four worker tasks. Every
 * chunk and every finished file is checked by SHA-256 before the staged .bcpart files are moved
 * into place. Progress goes out through public fields (Status, Phase, Done, Total), and Done is
 * changed with Interlocked where workers share it. Errors meant for the user surface as UserError,
 * and cancellation surfaces as OperationCanceledException.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace BombClash
{
    internal class Updater
    {
        /// <summary>
        /// The number of parallel download tasks that Download starts.
        /// </summary>
        const int Workers = 4;
        /// <summary>
        /// The trailing slash is ensured so that "objects/..." and "latest.manifest" can be
        /// appended directly.
        /// </summary>
        static readonly string Base = BuildConfig.UpdateUrl.EndsWith("/") ? BuildConfig.UpdateUrl : BuildConfig.UpdateUrl + "/";
        /// <summary>
        /// Besides the game exe, these are the only files BlockedFile probes. They are matched by
        /// file name, ignoring case.
        /// </summary>
        static readonly string[] KeyFiles = { "GameAssembly.dll", "UnityPlayer.dll", "global-metadata.dat" };

        /// <summary>
        /// These are written by the updating thread. volatile makes readers on other threads see
        /// fresh values.
        /// </summary>
        public volatile string Status = "";
        public volatile Phase Phase;
        public long Done, Total;
        public Manifest Manifest;
        /// <summary>
        /// Pending is set as soon as UpdateGame starts. Manifest is set only in Ready, after
        /// success.
        /// </summary>
        public volatile Manifest Pending;
        public bool FirstInstall;
        public bool Updated;
        public long DownloadSize;

        /* ----- network ----- */

        static HttpWebRequest Request(string url)
        {
            // Timeout covers getting the response, and ReadWriteTimeout covers each stream read.
            // NoCacheNoStore stops a cached manifest or chunk from being served.
            var r = (HttpWebRequest)WebRequest.Create(url);
            r.Timeout = 20000;
            r.ReadWriteTimeout = 30000;
            r.Pipelined = false;
            r.UserAgent = "BombClashLauncher/" + Assembly.GetExecutingAssembly().GetName().Version;
            r.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
            return r;
        }

        /// <param name="count">whether to add the received bytes to Done</param>
        byte[] Fetch(string url, CancellationToken ct, bool count)
        {
            // got holds only this attempt's counted bytes, so a failure subtracts exactly those
            // from Done.
            long got = 0;
            try
            {
                var req = Request(url);
                // Cancelling the token aborts the request, which makes the blocked call throw. The
                // catch below turns that into cancellation.
                using (ct.Register(req.Abort))
                using (var resp = req.GetResponse())
                using (var input = resp.GetResponseStream())
                using (var mem = new MemoryStream())
                {
                    var buf = new byte[1 << 16];
                    int n;
                    while ((n = input.Read(buf, 0, buf.Length)) > 0)
                    {
                        mem.Write(buf, 0, n);
                        if (!count)
                            continue;
                        got += n;
                        // Interlocked is used because up to four workers add to Done at once.
                        Interlocked.Add(ref Done, n);
                    }
                    return mem.ToArray();
                }
            }
            catch (Exception)
            {
                /* take back what was counted, the retry starts the object over */
                if (got > 0)
                    Interlocked.Add(ref Done, -got);
                if (ct.IsCancellationRequested) throw new OperationCanceledException(ct);
                throw;
            }
        }

        byte[] Object(string hash, int rawLen, CancellationToken ct)
        {
            /* shard by the first two hex digits so the host never serves a huge flat listing */
            var url = Base + "objects/" + hash.Substring(0, 2) + "/" + hash;
            // Up to five attempts are made. last keeps the most recent error so it can be wrapped
            // after the final failure.
            Exception last = null;
            for (var attempt = 0; attempt < 5; attempt++)
            {
                try
                {
                    // Done counts compressed bytes, which is why progress totals are built from
                    // ZSizes.
                    var z = Fetch(url, ct, true);
                    // The chunk must inflate to exactly rawLen bytes. A short read, or any byte
                    // left over after rawLen, is rejected.
                    var raw = new byte[rawLen];
                    using (var g = new GZipStream(new MemoryStream(z), CompressionMode.Decompress))
                        if (Util.ReadFull(g, raw, rawLen) != rawLen || g.ReadByte() != -1)
                            throw new InvalidDataException("wrong size");
                    using (var sha = System.Security.Cryptography.SHA256.Create())
                        if (Util.Hex(sha.ComputeHash(raw)) != hash)
                            throw new InvalidDataException("wrong sha256");
                    return raw;
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception e)
                {
                    last = e;
                    Log.Write("object " + hash + " attempt " + (attempt + 1) + ": " + e.Message);
                    // The backoff doubles: 1, 2, 4 and 8 seconds after attempts one to four, with
                    // no wait after the fifth. WaitOne returns true when the token is cancelled,
                    // which ends the retries at once.
                    if (attempt < 4 && ct.WaitHandle.WaitOne(1000 << attempt))
                        throw new OperationCanceledException(ct);
                }
            }
            throw new UserError("Không tải được dữ liệu game", last);
        }

        public Manifest FetchManifest(CancellationToken ct)
        {
            byte[] raw;
            try
            {
                // The tick query string makes every manifest URL unique. Passing count false keeps
                // the manifest download out of Done.
                raw = Fetch(Base + "latest.manifest?t=" + DateTime.UtcNow.Ticks, ct, false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation passes through unchanged, and any other fetch error becomes a
                // connection error. Manifest.Load runs outside the try, so its errors are not
                // wrapped.
                throw;
            }
            catch (Exception e)
            {
                Log.Write("manifest: " + e);
                throw new UserError("Không kết nối được máy chủ", e);
            }
            return Manifest.Load(raw);
        }

        /// <summary>
        /// Work is one file that needs attention. Have marks chunks already correct in the .bcpart.
        /// Old maps a chunk hash to its byte offset in the existing target file.
        /// </summary>
        class Work
        {
            public FileEntry F;
            public string Rel, Target, Part;
            public bool[] Have;
            public Dictionary<string, long> Old = new Dictionary<string, long>();
        }

        /// <summary>
        /// Job is one chunk to download and write into Part at Index times the chunk size.
        /// </summary>
        class Job
        {
            public FileEntry F;
            public string Part;
            public int Index;
        }

        int ChunkLen(FileEntry f, int i, int chunk)
        {
            // Only the last chunk can be short. With Size 10,000,000 and a chunk of 4,194,304, i =
            // 2 gives 1,611,392. The result never exceeds chunk, so the int cast holds.
            return (int)Math.Min(chunk, f.Size - (long)i * chunk);
        }

        /* ----- self-update ----- */

        public bool UpdateSelf(Manifest m, CancellationToken ct)
        {
            // The launcher updates itself only when running from the home copy and its hash
            // differs from the manifest's. Otherwise it returns false without touching anything.
            if (!Paths.RunningFromHome || m.Launcher.Sha == Util.Sha256File(Paths.Self))
                return false;
            Status = "Đang cập nhật launcher";
            Phase = Phase.Downloading;
            Done = 0;
            Total = m.Launcher.ZSizes.Sum();
            // The new exe is built in .new, so the running exe stays untouched until the whole
            // file checks out.
            var fresh = Paths.Self + ".new";
            var old = Paths.Self + ".old";
            using (var fs = new FileStream(fresh, FileMode.Create, FileAccess.Write))
                for (var i = 0; i < m.Launcher.Chunks.Length; i++)
                {
                    var data = Object(m.Launcher.Chunks[i], ChunkLen(m.Launcher, i, m.Chunk), ct);
                    fs.Write(data, 0, data.Length);
                }
            if (Util.Sha256File(fresh) != m.Launcher.Sha)
                throw new UserError("Tải launcher bị lỗi");
            // If the previous .old still exists after this delete attempt, the rename below adds a
            // tick suffix to avoid the clash.
            Util.TryDelete(old);
            /* clear the exe slot first: a running launcher can be renamed away but not over */
            File.Move(Paths.Self, File.Exists(old) ? old + DateTime.Now.Ticks : old);
            File.Move(fresh, Paths.Self);
            Log.Write("launcher updated to " + m.Launcher.Sha);
            return true;
        }

        /* ----- game ----- */

        public void UpdateGame(Manifest m, CancellationToken ct)
        {
            Pending = m;
            var st = State.Load();
            // A state with no recorded files counts as a first install.
            FirstInstall = st.Files.Count == 0;
            // A manifest whose serial is below the installed one is refused rather than installed.
            if (m.Serial < st.Serial)
                throw new UserError("Máy chủ đang bảo trì, thử lại sau");
            // Only its check matters here; the result is discarded.
            Util.SafeRel(m.Exe);
            Directory.CreateDirectory(Paths.Game);

            Phase = Phase.Hashing;
            Status = FirstInstall ? "Đang chuẩn bị" : "Đang kiểm tra tệp game";
            var work = new List<Work>();
            var check = new List<FileEntry>();
            foreach (var f in m.Files)
            {
                var info = new FileInfo(Util.Under(Paths.Game, f.Path));
                // Files that the saved state and FileInfo accept skip hashing entirely. Only the
                // rest go to check.
                if (!st.Matches(f.Path, f, info))
                    check.Add(f);
            }
            /* hashing progress covers the local copies and staged parts of the files to check */
            Done = 0;
            // For example, a 100 MB local file plus a 100 MB staged part of exactly the manifest
            // size adds 200 MB. A staged part of any other size is not hashed, so it adds nothing.
            Total = check.Sum(f =>
            {
                var file = new FileInfo(Util.Under(Paths.Game, f.Path));
                var local = file.Exists ? file.Length : 0;
                var staged = new FileInfo(Util.Under(Paths.Game, f.Path) + ".bcpart");
                return local + (staged.Exists && staged.Length == f.Size ? staged.Length : 0);
            });
            foreach (var f in check)
            {
                var w = new Work { F = f, Rel = f.Path, Target = Util.Under(Paths.Game, f.Path) };
                w.Part = w.Target + ".bcpart";
                w.Have = new bool[w.F.Chunks.Length];
                if (File.Exists(w.Target))
                {
                    var old = new List<string>();
                    // HashChunks fills old with per-chunk hashes, reports bytes read to Done, and
                    // returns the whole-file hash.
                    var sha = Util.HashChunks(w.Target, m.Chunk, old, n => Interlocked.Add(ref Done, n), ct);
                    // The file is already correct, so it is recorded as such and any leftover
                    // .bcpart is removed.
                    if (sha == w.F.Sha && new FileInfo(w.Target).Length == w.F.Size)
                    {
                        st.Record(w.F.Path, w.Target, sha);
                        Util.TryDelete(w.Part);
                        continue;
                    }
                    Log.Write("changed: " + w.F.Path);
                    // For a chunk hash that repeats, the first offset is kept. The offset is the
                    // chunk index times m.Chunk.
                    for (var i = 0; i < old.Count; i++)
                        if (!w.Old.ContainsKey(old[i]))
                            w.Old[old[i]] = (long)i * m.Chunk;
                }
                // A .bcpart is reused only at exactly the final size, the size it was given when
                // staged. Its chunks whose hashes match are marked Have.
                if (File.Exists(w.Part) && new FileInfo(w.Part).Length == w.F.Size)
                {
                    var onDisk = new List<string>();
                    Util.HashChunks(w.Part, m.Chunk, onDisk, n => Interlocked.Add(ref Done, n), ct);
                    for (var i = 0; i < w.F.Chunks.Length && i < onDisk.Count; i++)
                        w.Have[i] = onDisk[i] == w.F.Chunks[i];
                }
                work.Add(w);
            }

            var wanted = new HashSet<string>(m.Files.Select(f => f.Path));
            // These are files in the saved state that the new manifest no longer lists.
            var remove = st.Files.Keys.Where(k => !wanted.Contains(k)).ToList();

            if (work.Count == 0 && remove.Count == 0)
            {
                /* nothing to download, but still save the state when the serial, version
                   or recorded hashes changed */
                if (st.Serial != m.Serial || st.Version != m.Version || check.Count > 0)
                {
                    st.Serial = m.Serial;
                    st.Version = m.Version;
                    st.Save();
                }
                Ready(m);
                return;
            }

            var need = new List<Job>();
            long dl = 0, all = 0;
            foreach (var w in work)
            {
                // all sums full file sizes for the disk check, because each .bcpart is a full-size
                // file next to its target.
                all += w.F.Size;
                for (var i = 0; i < w.F.Chunks.Length; i++)
                {
                    if (w.Have[i]) continue;
                    var h = w.F.Chunks[i];
                    // Chunks found in the old file are copied locally instead of downloaded.
                    if (w.Old.ContainsKey(h)) continue;
                    need.Add(new Job { F = w.F, Part = w.Part, Index = i });
                    // dl sums compressed sizes to match what Fetch adds to Done.
                    dl += w.F.ZSizes[i];
                }
            }
            DownloadSize = dl;
            Log.Write(string.Format("update to {0}: {1} files, {2} chunks, {3} bytes",
                m.Version, work.Count, need.Count, dl));

            // This runs after planning but before anything in the game folder is written.
            if (GameRunning(m))
                throw new UserError("Hãy tắt game rồi thử lại");
            var root = Path.GetPathRoot(Path.GetFullPath(Paths.Game));
            var free = new DriveInfo(root).AvailableFreeSpace;
            // A 64 MB margin is required. For example, a 1 GB total needs 1 GB plus 64 MB free.
            if (free < all + 64L * 1024 * 1024)
                throw new UserError("Ổ đĩa không đủ chỗ (cần " + Util.Mb(all + 64L * 1024 * 1024) + ")");

            Phase = Phase.Downloading;
            Status = FirstInstall ? "Đang tải game" : "Đang tải bản cập nhật";
            Done = 0;
            Total = dl;

            /* chunks the old file already holds are copied locally; only the .bcpart is written */
            foreach (var w in work)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(w.Target));
                // OpenOrCreate keeps chunks already verified in an existing part. ReadWrite
                // sharing lets the download workers open the same part later.
                using (var dst = new FileStream(w.Part, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite))
                {
                    // The part is sized to its final length so that chunks can be written at any
                    // offset, in any order.
                    dst.SetLength(w.F.Size);
                    if (w.Old.Count == 0) continue;
                    using (var src = new FileStream(w.Target, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        var buf = new byte[m.Chunk];
                        for (var i = 0; i < w.F.Chunks.Length; i++)
                        {
                            if (w.Have[i]) continue;
                            long at;
                            if (!w.Old.TryGetValue(w.F.Chunks[i], out at)) continue;
                            var n = ChunkLen(w.F, i, m.Chunk);
                            // The chunk is read from its offset in the old file and written at its
                            // own index in the new layout, so chunks that moved are still reused.
                            src.Position = at;
                            Util.ReadFull(src, buf, n);
                            dst.Position = (long)i * m.Chunk;
                            dst.Write(buf, 0, n);
                        }
                    }
                }
            }

            // Download fills in only the chunks that are neither in Have nor in the old file.
            Download(need, m.Chunk, ct);

            Phase = Phase.Installing;
            Status = "Đang cài đặt";
            foreach (var w in work)
            {
                ct.ThrowIfCancellationRequested();
                // The assembled file is hashed as a whole. A mismatch deletes the part, so the
                // next run rebuilds it.
                if (Util.Sha256File(w.Part) != w.F.Sha)
                {
                    Util.TryDelete(w.Part);
                    throw new UserError("Tải " + w.Rel + " bị lỗi");
                }
                /* the game can hold a file briefly after it closes; retry before giving up */
                for (var attempt = 0; File.Exists(w.Target); attempt++)
                {
                    try { File.Delete(w.Target); }
                    catch (Exception e)
                    {
                        // Up to six delete attempts are made, 500 ms apart, before giving up.
                        if (attempt >= 5)
                            throw new UserError("Không ghi được " + w.Rel, e);
                        Thread.Sleep(500);
                    }
                }
                File.Move(w.Part, w.Target);
                st.Record(w.Rel, w.Target, w.F.Sha);
            }
            foreach (var r in remove)
            {
                try { Util.TryDelete(Util.Under(Paths.Game, Util.SafeRel(r))); }
                catch (UserError) { /* paths that leave the game folder are not deleted */ }
                // The entry leaves the state even when its file could not be deleted.
                st.Files.Remove(r);
            }
            // Serial and version are saved only after every file is in place, so an interrupted
            // run is checked again next time.
            st.Serial = m.Serial;
            st.Version = m.Version;
            st.Save();
            Updated = true;
            Ready(m);
        }

        void Ready(Manifest m)
        {
            // Manifest is set only here, once the game is known to be up to date.
            Manifest = m;
            Phase = Phase.Ready;
            Status = "";
        }

        void Download(List<Job> jobs, int chunk, CancellationToken outer)
        {
            if (jobs.Count == 0) return;
            // Each worker dequeues jobs until the queue is empty or the linked token is cancelled.
            var queue = new ConcurrentQueue<Job>(jobs);
            // The linked source lets one worker's failure stop the others without cancelling the
            // caller's token.
            using (var cts = CancellationTokenSource.CreateLinkedTokenSource(outer))
            {
                Exception failure = null;
                var tasks = Enumerable.Range(0, Workers).Select(_ => Task.Factory.StartNew(delegate
                {
                    Job j;
                    while (!cts.IsCancellationRequested && queue.TryDequeue(out j))
                    {
                        try
                        {
                            var raw = Object(j.F.Chunks[j.Index], ChunkLen(j.F, j.Index, chunk), cts.Token);
                            using (var fs = new FileStream(j.Part, FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
                            {
                                fs.Position = (long)j.Index * chunk;
                                fs.Write(raw, 0, raw.Length);
                            }
                        }
                        catch (Exception e)
                        {
                            // Only the first failure is kept. The errors the other workers hit
                            // after cancellation are dropped.
                            Interlocked.CompareExchange(ref failure, e, null);
                            cts.Cancel();
                        }
                    }
                }, TaskCreationOptions.LongRunning)).ToArray();
                Task.WaitAll(tasks);
                // Cancellation by the caller takes precedence over any worker error.
                outer.ThrowIfCancellationRequested();
                // When the first failure was itself a cancellation, it is reported as cancellation
                // of the outer token.
                if (failure is OperationCanceledException)
                    throw new OperationCanceledException(outer);
                if (failure != null) throw failure;
            }
        }

        /* ----- checks ----- */

        /// <summary>Returns the first required file another program is holding, or null.</summary>
        public static string BlockedFile(Manifest m)
        {
            foreach (var f in m.Files)
            {
                var name = Path.GetFileName(f.Path);
                // Every other file is skipped. Only the exe and the key files are probed.
                if (f.Path != m.Exe && !KeyFiles.Any(k => string.Equals(k, name, StringComparison.OrdinalIgnoreCase)))
                    continue;
                try
                {
                    // The read is shared, so this throws when another process holds the file
                    // exclusively. It also throws when the file is missing, and that path is
                    // returned as blocked too.
                    using (var fs = new FileStream(Util.Under(Paths.Game, f.Path), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        fs.ReadByte();
                }
                catch (Exception e)
                {
                    Log.Write("key file " + f.Path + ": " + e.Message);
                    return f.Path;
                }
            }
            return null;
        }

        public static bool GameRunning(Manifest m)
        {
            // Full paths are compared, so a program with the same name elsewhere does not count as
            // the game.
            var exe = Path.GetFullPath(Util.Under(Paths.Game, m.Exe));
            foreach (var p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exe)))
                using (p)
                {
                    try
                    {
                        // The launcher's own process is excluded. Reading MainModule can throw for
                        // another process, and that process is then treated as not the game.
                        if (p.Id != Process.GetCurrentProcess().Id &&
                            string.Equals(p.MainModule.FileName, exe, StringComparison.OrdinalIgnoreCase))
                            return true;
                    }
                    catch (Exception)
                    {
                        /* cannot read another process on this host: not ours */
                    }
                }
            return false;
        }
    }
}
