/*
 * Checks the rules under the launcher jobs one at a time: manifest signature and format checks,
 * relative path checks, chunk hashing, the saved file state, and UpdateGame's rules on serials and
 * on part files left by a stopped run. Signed builds a manifest blob the way UpdateServer does,
 * with a base64 RSA SHA-256 signature line followed by the payload, using the same key.xml, so
 * Manifest.Load accepts it. The last two tests publish through the server process via
 * Fixture.Update.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

namespace BombClash
{
    /// <summary>The rules that the jobs rest on.</summary>
    public class RuleTests
    {
        /// <summary>
        /// The payload is format 1 with serial 3 and a single file entry; tests change it by text
        /// replacement, either before signing or after.
        /// </summary>
        const string Payload = "{\"format\":1,\"serial\":3,\"version\":\"1.3\",\"exe\":\"BombGame.exe\",\"chunk\":4096," +
            "\"launcher\":{\"size\":0,\"sha256\":\"\",\"chunks\":[]},\"files\":[{\"path\":\"a/b.bin\",\"size\":0,\"sha256\":\"\",\"chunks\":[]}]}";

        /// <summary>A manifest blob signed with the stand-in server's key.</summary>
        static byte[] Signed(string payload)
        {
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(File.ReadAllText(Path.Combine(Fixture.Out, "key.xml")));
                byte[] p = Encoding.UTF8.GetBytes(payload);
                // The blob is the ASCII base64 signature, a newline and then the payload bytes,
                // the same layout that UpdateServer serves.
                return Encoding.ASCII.GetBytes(Convert.ToBase64String(rsa.SignData(p, "SHA256")) + "\n").Concat(p).ToArray();
            }
        }

        [Fact]
        public void ManifestLoadRefusesAChangedPayloadAMissingNewlineAndABadSignatureLine()
        {
            byte[] good = Signed(Payload);
            // nl is the index of the first newline byte (10), which ends the signature line.
            int nl = Array.IndexOf(good, (byte)10);
            Assert.Equal(3, Manifest.Load(good).Serial);
            // Changing the serial after signing leaves a signature that no longer matches the
            // payload.
            Assert.Throws<UserError>(() => Manifest.Load(Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(good).Replace("\"serial\":3", "\"serial\":4"))));
            // Dropping the newline merges the signature and the payload into a single line.
            Assert.Throws<UserError>(() => Manifest.Load(good.Where((b, i) => i != nl).ToArray()));
            // A first line that is not base64 is refused, even when a correctly signed payload
            // follows it.
            Assert.Throws<UserError>(() => Manifest.Load(Encoding.ASCII.GetBytes("kein base64!\n").Concat(good.Skip(nl + 1)).ToArray()));
        }

        [Fact]
        public void ManifestLoadReadsNoFilesOfANewerFormat()
        {
            Assert.Single(Manifest.Load(Signed(Payload)).Files);
            // Signed again with format 2, the payload still verifies, yet Load keeps no files from
            // it; this is why Work in LauncherForm refuses to update the game from a newer format.
            Manifest m = Manifest.Load(Signed(Payload.Replace("\"format\":1", "\"format\":2")));
            Assert.Equal(2, m.FileFormat);
            Assert.Empty(m.Files);
        }

        /// <summary>
        /// The cases are null, empty, a backslash, a drive prefix, a leading slash, an empty
        /// segment, a dot segment, and enough ".." segments to climb above the root.
        /// </summary>
        [Theory]
        [InlineData(null)]
        [InlineData("")]
        [InlineData("a\\b")]
        [InlineData("C:a")]
        [InlineData("/a")]
        [InlineData("a//b")]
        [InlineData("./a")]
        [InlineData("a/../../b")]
        public void SafeRelRefusesPathsThatCouldLeaveTheRoot(string p)
        {
            Assert.Throws<UserError>(() => Util.SafeRel(p));
        }

        [Theory]
        [InlineData(0)]
        [InlineData(2048)]
        [InlineData(2500)]
        public void HashChunksCutsTheFileAtPieceBoundaries(int size)
        {
            // With a piece size of 1024, sizes 0, 2048 and 2500 give (size + 1023) / 1024 = 0, 2
            // and 3 chunks; for 2500 the last chunk holds 2500 − 2048 = 452 bytes.
            byte[] data = Fixture.Bytes(new Random(size), size);
            string path = Path.Combine(Fixture.Dir(), "f");
            File.WriteAllBytes(path, data);
            List<string> chunks = new List<string>();
            long read = 0;
            // HashChunks returns the whole-file hash, adds each chunk's hash to the list, and
            // reports bytes read through the callback, and those counts must add up to the size.
            Assert.Equal(Util.Sha256File(path), Util.HashChunks(path, 1024, chunks, n => read += n, CancellationToken.None));
            Assert.Equal(size, read);
            using (SHA256 sha = SHA256.Create())
                Assert.Equal(Enumerable.Range(0, (size + 1023) / 1024).Select(i => Util.Hex(sha.ComputeHash(data, i * 1024, Math.Min(1024, size - i * 1024)))), chunks);
        }

        [Fact]
        public void StateMatchesOnlyWhileTheSizeAndTimeStay()
        {
            string path = Path.Combine(Fixture.Home(), "a.bin");
            File.WriteAllBytes(path, new byte[10]);
            FileEntry f = new FileEntry { Path = "a.bin", Size = 10, Sha = "s" };
            State st = new State();
            st.Record("a.bin", path, "s");
            DateTime t = File.GetLastWriteTimeUtc(path);
            // Matches holds while the size and write time that Record saw are unchanged.
            Assert.True(st.Matches("a.bin", f, new FileInfo(path)));
            // Moving the write time back by 5 s breaks the match, even though the bytes are the
            // same.
            File.SetLastWriteTimeUtc(path, t.AddSeconds(-5));
            Assert.False(st.Matches("a.bin", f, new FileInfo(path)));
            File.WriteAllBytes(path, new byte[11]);
            File.SetLastWriteTimeUtc(path, t);
            // Even with the original time restored and an entry of size 11, the match fails,
            // because the recorded size was 10.
            Assert.False(st.Matches("a.bin", new FileEntry { Path = "a.bin", Size = 11, Sha = "s" }, new FileInfo(path)));
        }

        [Fact]
        public void StateSaveAndLoadKeepWhatWasRecordedAndAnUnreadableFileGivesAnEmptyState()
        {
            string path = Path.Combine(Fixture.Home(), "a.bin");
            File.WriteAllBytes(path, new byte[10]);
            State st = new State { Serial = 9, Version = "1.9" };
            st.Record("a.bin", path, "s");
            st.Save();
            // A second save over the existing state file must still load back exactly what was
            // recorded.
            st.Save();
            State back = State.Load();
            Assert.Equal(9, back.Serial);
            Assert.Equal("1.9", back.Version);
            Assert.True(back.Matches("a.bin", new FileEntry { Path = "a.bin", Size = 10, Sha = "s" }, new FileInfo(path)));
            File.WriteAllText(Paths.State, "{\"serial\":");
            // A truncated JSON state file loads as an empty state rather than throwing.
            Assert.Empty(State.Load().Files);
        }

        [Fact]
        public void UpdateGameRefusesALowerSerial()
        {
            string folder = Fixture.Folder();
            Fixture.Home();
            new State { Serial = 5 }.Save();
            // With serial 5 saved, serial 4 from the server is older than the installed game, so
            // UpdateGame throws UserError.
            Assert.Throws<UserError>(() => Fixture.Update(folder, 4));
        }

        [Fact]
        public void UpdateGameKeepsTheGoodChunksOfAFullSizePartLeftByAStoppedRun()
        {
            string folder = Fixture.Folder();
            Fixture.Home();
            byte[] data = File.ReadAllBytes(Path.Combine(folder, "data.bin"));
            // A full-size .bcpart whose first Chunk bytes are correct and whose rest is zero
            // stands for a run that stopped after one chunk.
            byte[] part = new byte[data.Length];
            Array.Copy(data, part, Server.Chunk);
            Fixture.Write(Paths.Game, "data.bin.bcpart", part);
            Updater up = Fixture.Update(folder, 1);
            // Only chunk 0 of data.bin is reused from the part file, so every other compressed
            // chunk is downloaded.
            Assert.Equal(up.Manifest.Files.Sum(f => f.ZSizes.Sum()) - up.Manifest.Files.Single(f => f.Path == "data.bin").ZSizes[0], up.DownloadSize);
            Fixture.AssertInstalled(folder);
        }
    }
}
