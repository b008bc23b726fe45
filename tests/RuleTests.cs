/*
 * Checks, each on its own, the rules that the jobs depend on: option and manifest parsing, the
 * limits on relative paths and on the install root, the size and time formats shown to the user,
 * log rotation, and the refusals that stop a download that cannot be trusted. Most tests call the
 * program's classes directly instead of running the exe. The last one uses Refusal to take the
 * engine through the same steps a silent run takes, in a fresh folder each time.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using Xunit;

namespace ZalteDex.Tests
{
    /// <summary>The rules that the jobs rest on.</summary>
    public class RuleTests
    {
        /// <summary>
        /// A well-formed 64-digit lowercase hex hash, used wherever a manifest entry only has to
        /// pass the format check.
        /// </summary>
        private const string Hash = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";

        [Fact]
        public void OptionNamesIgnoreCaseAndNumbersMustBeNumbers()
        {
            // Option names match in any case, and --retry-delay is read into RetryDelayMs.
            Options o = Options.Parse(new[] { "--SILENT", "--Root", "R", "--retry-delay", "5" });
            Assert.True(o.Silent);
            Assert.Equal("R", o.Root);
            Assert.Equal(5, o.RetryDelayMs);
            // Without --manifest, the default manifest location is used.
            Assert.Equal(Options.DefaultManifest, o.Manifest);
            // A value that is not a number makes Parse itself throw FormatException.
            Assert.Throws<FormatException>(() => Options.Parse(new[] { "--pid", "abc" }));
        }

        [Theory]
        [InlineData("not json")]
        [InlineData("[1]")]
        [InlineData("{\"version\":1}")]
        [InlineData("{\"files\":[{\"path\":\"../x\",\"size\":1,\"sha256\":\"" + Hash + "\",\"urls\":[\"u\"]}]}")]
        [InlineData("{\"files\":[{\"path\":\"a\",\"size\":1,\"sha256\":\"abc\",\"urls\":[\"u\"]}]}")]
        [InlineData("{\"files\":[{\"path\":\"a\",\"size\":\"1\",\"sha256\":\"" + Hash + "\",\"urls\":[\"u\"]}]}")]
        [InlineData("{\"files\":[{\"path\":\"a\",\"size\":1,\"sha256\":\"" + Hash + "\",\"urls\":[\"\",5]}]}")]
        [InlineData("{\"files\":[{\"path\":\"Data/A\",\"size\":1,\"sha256\":\"" + Hash + "\",\"urls\":[\"u\"]},"
                  + "{\"path\":\"data\\\\a\",\"size\":1,\"sha256\":\"" + Hash + "\",\"urls\":[\"u\"]}]}")]
        public void ManifestRejectsBrokenInput(string json)
        {
            // Each broken case ends in an UpdateException whose message starts with the
            // damaged-manifest text. The cases are: not JSON, a top-level array, no files list, a
            // path leaving the folder, a short hash, a size given as a string, a url list holding
            // an empty string and a number, and two paths that become equal once the backslash
            // reads as a slash and case is ignored.
            Assert.StartsWith("Манифест повреждён", Assert.Throws<UpdateException>(() => Manifest.Parse(json)).Message);
        }

        [Fact]
        public void ManifestNormalisesPathsAndHashesAndTakesGzOnlyFromTrue()
        {
            // The first entry has a backslash path, an upper-case hash and gz given as the string
            // "true"; the second has gz as a real boolean.
            Manifest m = Manifest.Parse("{\"version\":3,\"files\":[{\"path\":\"a\\\\b\",\"size\":1,\"sha256\":\"" + Hash.ToUpperInvariant()
                + "\",\"gz\":\"true\",\"urls\":[\"u\"]},{\"path\":\"c\",\"size\":1,\"sha256\":\"" + Hash + "\",\"gz\":true,\"urls\":[\"u\"]}]}");
            Assert.Equal(3, m.Version);
            Assert.Equal("a/b", m.Files[0].Path);
            Assert.Equal(Hash, m.Files[0].Sha256);
            // Only the JSON boolean true turns gz on; the string does not.
            Assert.False(m.Files[0].Gz);
            Assert.True(m.Files[1].Gz);
        }

        [Fact]
        public void PathsStayInsideTheGameFolder()
        {
            // Refused are the empty path, an absolute path, a drive path, an empty segment, a "."
            // segment, a climb above the folder, and the .update folder written in upper case.
            foreach (string bad in new[] { "", "/etc/x", "c:x", "a//b", "a/./b", "a/../../b", ".UPDATE/x" })
                Assert.Throws<UpdateException>(() => Engine.CheckRelPath(bad));
            Engine.CheckRelPath("BelveRix/data/x.pak");
            // The root of the drive that holds the temp folder is refused as an install folder.
            Assert.StartsWith("Выберите папку, а не корень диска", Assert.Throws<UpdateException>(() => new Engine(new Options()).SetRoot(Path.GetPathRoot(Path.GetTempPath()))).Message);
        }

        [Fact]
        public void SizesAndTimesReadAsDocumented()
        {
            CultureInfo was = Thread.CurrentThread.CurrentCulture;
            // The invariant culture fixes the decimal point, so the strings compare the same on
            // any machine; the old culture is restored in finally.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            try
            {
                // 1610612736 is 1.5 × 1024³ and is shown in gigabytes with two decimals; 5242880
                // is 5 × 1024² and is shown in megabytes with one decimal; a negative size shows
                // as zero megabytes.
                Assert.Equal("1.50 ГБ", Fmt.Size(1610612736));
                Assert.Equal("5.0 МБ", Fmt.Size(5242880));
                Assert.Equal("0.0 МБ", Fmt.Size(-1));
                // Times round up to whole seconds, so 0.2 shows as 1 s and 59.2 as one minute.
                // 3725 seconds is 1 h 2 min 5 s and shows hours and minutes only.
                Assert.Equal("1 с", Fmt.Time(0.2));
                Assert.Equal("1 мин 00 с", Fmt.Time(59.2));
                Assert.Equal("1 ч 02 мин", Fmt.Time(3725));
                Assert.Equal("—", Fmt.Time(double.PositiveInfinity));
            }
            finally { Thread.CurrentThread.CurrentCulture = was; }
        }

        [Fact]
        public void LogRotatesPastTwoMegabytes()
        {
            // 2 MiB plus one ASCII character, one byte each, puts the file just past the limit.
            string log = Path.Combine(Cli.TempDir(), "update.log"), big = new string('x', 2 * 1024 * 1024 + 1);
            File.WriteAllText(log, big);
            // An older .1 is present to show that rotation overwrites it.
            File.WriteAllText(log + ".1", "older");
            Log.SetFile(log);
            Log.Write("после ротации");
            Assert.Equal(big, File.ReadAllText(log + ".1"));
            Assert.EndsWith("после ротации" + Environment.NewLine, File.ReadAllText(log));
            // The new log is far smaller than the rotated one, so it started over.
            Assert.True(new FileInfo(log).Length < big.Length / 2);
        }

        [Fact]
        public void DownloadsThatCannotBeTrustedAreRefused()
        {
            string tmp = Cli.TempDir();
            // A gz blob that unpacks far beyond its size is cut off, not unpacked whole.
            var pub = new Pub(Path.Combine(tmp, "bomb"));
            byte[] small = JobTests.Bytes(10, 1);
            string m = pub.Add("a.pak", small, true).Write();
            // The blob for the 10-byte file is replaced by gzip of 3 MiB (3 << 20) of zeros, which
            // packs small but unpacks far beyond the declared size.
            File.WriteAllBytes(Path.Combine(tmp, "bomb", "files", Pub.Sha(small) + ".gz"), Pub.Gzip(new byte[3 << 20]));
            string msg = Refusal(tmp, m);
            Assert.Contains("контрольная сумма не совпала", msg);
            // The size in the message, the number after "размер ", must stay below 3 MiB, which
            // shows that unpacking stopped early.
            Assert.True(long.Parse(msg.Split(new[] { "размер " }, StringSplitOptions.None)[1].Split(' ')[0]) < (3 << 20), msg);

            // Same size, other bytes.
            m = new Pub(Path.Combine(tmp, "bad")).Add("a.pak", small).Write();
            // Ten bytes from seed 2 replace those from seed 1, so the size check passes and only
            // the hash fails.
            File.WriteAllBytes(Path.Combine(tmp, "bad", "files", Pub.Sha(small)), JobTests.Bytes(10, 2));
            Assert.Contains("контрольная сумма не совпала (размер 10 вместо 10)", Refusal(tmp, m));

            // More than the disk holds.
            File.WriteAllText(m, "{\"files\":[{\"path\":\"a.pak\",\"size\":" + (1L << 60) + ",\"sha256\":\"" + Hash + "\",\"urls\":[\"u\"]}]}");
            Assert.StartsWith("Недостаточно места на диске", Refusal(tmp, m));
        }

        /// <summary>The engine's steps as RunSilent takes them, into a new folder; returns the error.</summary>
        private static string Refusal(string tmp, string manifest)
        {
            var eng = new Engine(new Options { Manifest = manifest, RetryDelayMs = 1 });
            // A folder named with a fresh Guid keeps each refusal from seeing the files of the one
            // before.
            eng.SetRoot(Path.Combine(tmp, "game-" + Guid.NewGuid().ToString("N")));
            eng.LoadState();
            eng.LoadManifest();
            return Assert.Throws<UpdateException>(() => eng.Update(false)).Message;
        }
    }
}
