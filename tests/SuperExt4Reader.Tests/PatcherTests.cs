/*
 * Checks PartitionExplorer's zeroing and patching calls against real filesystem images. The base
 * images are built once and lazily; Make copies one and opens it as a standalone, sparse, super or
 * chunked image. Each test then reads the results back through the explorer, through the raw image
 * bytes, or through e2fsck and fsck.erofs. Refused calls must return Success false with an error
 * text and leave the image bytes untouched. The partition name depends on the form: "_standalone_"
 * for standalone and sparse images, "system" inside a super image.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace SuperExt4Reader.Tests
{
    /// <summary>Zeroing and patching files in place through PartitionExplorer, as a user calls it.</summary>
    public class PatcherTests
    {
        /// <summary>
        /// Partition name the explorer reports for a standalone or sparse image; Make switches to
        /// "system" for the super forms.
        /// </summary>
        private const string Part = "_standalone_";
        /// <summary>
        /// 256 KiB, or 262144 bytes, added after each EROFS filesystem; the append test's error
        /// message quotes this figure.
        /// </summary>
        private const int Padding = 256 << 10;

        // ext4, EROFS plain and lz4hc (each with padding after the filesystem), and F2FS.
        private static readonly Lazy<Dictionary<string, string>> Base = new Lazy<Dictionary<string, string>>(() =>
        {
            // Built once per test run; tests patch only copies made by Make, so these files stay
            // as built.
            var dir = TestImages.Tree(TestImages.SampleFiles());
            return new Dictionary<string, string>
            {
                ["ext4"] = TestImages.Ext4(dir),
                ["erofs"] = Padded(TestImages.Erofs(dir)),
                ["erofs-z"] = Padded(TestImages.Erofs(dir, true)),
                ["f2fs"] = TestImages.F2fs(dir),
            };
        });

        private static string Padded(string img)
        {
            // SetLength grows the image in place by Padding bytes at its end; returning the path
            // lets the call wrap an image builder.
            using (var fs = new FileStream(img, FileMode.Open)) fs.SetLength(fs.Length + Padding);
            return img;
        }

        /// <summary>A fresh copy of a base image in one form; the super partition has two extents.</summary>
        private static PartitionExplorer Make(string fs, string form, out string part)
        {
            // A copy, so one test's patches never reach the shared base image or another test.
            string img = TestImages.Copy(Base.Value[fs]);
            part = Part;
            if (form == "standalone") return new PartitionExplorer(img);
            if (form == "sparse") return new PartitionExplorer(TestImages.Sparse(img));
            part = "system";
            // With SplitAt at 64 KiB, the 8 MiB ext4 image gets 65536 bytes at 1 MiB and the
            // remaining 8323072 bytes at 2 MiB, so writes must follow two extents.
            string super = TestImages.Super(new SuperPart { Name = "system", Image = img, SplitAt = 64 << 10 });
            if (form == "super") return new PartitionExplorer(super);
            // Anything else is the chunks form: the super image made sparse, then split into 64
            // KiB chunk files that are opened together.
            return PartitionExplorer.OpenMultiChunk(TestImages.Chunks(TestImages.Sparse(super), 64 << 10));
        }

        private static void Ok(SuperImageZeroPatcher.PatchResult r) => Assert.True(r.Success, r.Error);

        /// <summary>
        /// Asserts that a refusal carries a non-empty error, and returns that error for the
        /// caller's text checks.
        /// </summary>
        private static string Failed(SuperImageZeroPatcher.PatchResult r)
        {
            Assert.False(r.Success);
            Assert.False(string.IsNullOrEmpty(r.Error));
            return r.Error;
        }

        private static byte[] Zeros(int n) => new byte[n];

        /// <summary>fsck.erofs 1.5 exits 0 even on a bad superblock checksum; its "&lt;E&gt;" lines tell.</summary>
        private static void FsckErofs(string img)
        {
            var psi = new ProcessStartInfo("fsck.erofs") { RedirectStandardOutput = true, RedirectStandardError = true };
            psi.ArgumentList.Add(img);
            using var p = Process.Start(psi);
            // Both streams are merged, so an error line on either one fails the assert.
            string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
            p.WaitForExit();
            Assert.True(p.ExitCode == 0 && !output.Contains("<E>"), output);
        }

        [Theory]
        [InlineData("ext4")]
        [InlineData("erofs")]
        [InlineData("erofs-z")]
        public void ZeroFileOverwritesEveryStoredByteWithZeros(string fs)
        {
            var files = TestImages.SampleFiles();
            var ex = Make(fs, "standalone", out _);
            // Raw bytes before patching, so the comparison below sees only what the two zeroing
            // calls changed.
            byte[] before = File.ReadAllBytes(ex.ImagePath);
            Ok(ex.ZeroFile(Part, "data/text.txt"));
            Ok(ex.ZeroFile(Part, "/small.txt"));

            byte[] after = File.ReadAllBytes(ex.ImagePath);
            // Every changed byte is zero, the EROFS superblock's renewed checksum aside.
            var changed = Enumerable.Range(0, before.Length).Where(i => before[i] != after[i] && (i < 1028 || i >= 1032)).ToList();
            // 17 is the length of small.txt, the least that must change whatever form text.txt is
            // stored in.
            Assert.True(changed.Count >= 17);
            Assert.All(changed, i => Assert.Equal(0, after[i]));
            Assert.Equal(Zeros(17), ex.ReadFile(Part, "/small.txt"));
            // lz4hc stores text.txt compressed: with its encoded bytes zeroed it no longer decodes.
            if (fs == "erofs-z") Assert.Null(ex.ReadFile(Part, "/data/text.txt"));
            else Assert.Equal(Zeros(50000), ex.ReadFile(Part, "/data/text.txt"));
            Assert.Equal(files["data/random.bin"], ex.ReadFile(Part, "/data/random.bin"));
            if (fs == "erofs") FsckErofs(ex.ImagePath);
        }

        [Fact]
        public void PatchBytesOnExt4GrowsAndShrinksWithinTheAllocatedBlocks()
        {
            var ex = Make("ext4", "standalone", out _);
            byte[] longer = TestImages.Text(53000);
            // 53000 bytes exceed the old 50000-byte size but fit the 13 blocks of 4096 bytes
            // (53248) the file already owns, so ext4 can grow it.
            Ok(ex.PatchBytes(Part, "/data/text.txt", longer, false));
            Ok(ex.PatchText(Part, "/small.txt", "hi", true));
            // 16 bytes replace a longer build.prop, so the file shrinks even without
            // zeroRemainder.
            Ok(ex.PatchBytes(Part, "/build.prop", Encoding.ASCII.GetBytes("ro.build.id=XYZ\n"), false));

            Assert.Equal(longer, ex.ReadFile(Part, "/data/text.txt"));
            Assert.Equal(53000, ex.GetEntryInfo(Part, "/data/text.txt").Size);
            Assert.Equal("hi", Encoding.ASCII.GetString(ex.ReadFile(Part, "/small.txt")));
            // zeroRemainder cleared the old bytes after the new end of the file.
            Assert.Equal(-1, File.ReadAllBytes(ex.ImagePath).AsSpan().IndexOf(Encoding.ASCII.GetBytes("small file")));
            Assert.Equal("ro.build.id=XYZ\n", Encoding.ASCII.GetString(ex.ReadFile(Part, "/build.prop")));
            // Sizes and inode checksums (metadata_csum) are consistent.
            TestImages.Run("e2fsck", "-fn", ex.ImagePath);
        }

        [Fact]
        public void PatchBytesOnErofsKeepsTheSizeAndRecompresses()
        {
            var files = TestImages.SampleFiles();
            var ex = Make("erofs", "standalone", out _);
            // With zeroRemainder false, "HELLO" overwrites only the first five bytes of the
            // 17-byte file and the rest stays.
            Ok(ex.PatchText(Part, "/small.txt", "HELLO", false));
            Assert.Equal("HELLO small file\n", Encoding.ASCII.GetString(ex.ReadFile(Part, "/small.txt")));
            // With zeroRemainder true the size stays 17 on EROFS: "hi" and then 15 zeros, where
            // ext4 shrank the file to 2 bytes.
            Ok(ex.PatchText(Part, "/small.txt", "hi", true));
            Assert.Equal(Encoding.ASCII.GetBytes("hi").Concat(Zeros(15)), ex.ReadFile(Part, "/small.txt"));
            byte[] random = TestImages.Random(20000, 9);
            Ok(ex.PatchBytes(Part, "/data/random.bin", random, false));
            Assert.Equal(random, ex.ReadFile(Part, "/data/random.bin"));

            var z = Make("erofs-z", "standalone", out _);
            // Replacing "line" with "LINE" keeps the length at 50000, so the lz4hc file takes new
            // content of the same size.
            byte[] text = Encoding.ASCII.GetBytes(Encoding.ASCII.GetString(files["data/text.txt"]).Replace("line", "LINE"));
            Ok(z.PatchBytes(Part, "/data/text.txt", text, false));
            Assert.Equal(text, z.ReadFile(Part, "/data/text.txt"));
            Ok(z.PatchText(Part, "/data/text.txt", "short", true));
            Assert.Equal(Encoding.ASCII.GetBytes("short").Concat(Zeros(50000 - 5)), z.ReadFile(Part, "/data/text.txt"));
            FsckErofs(ex.ImagePath);
            FsckErofs(z.ImagePath);
        }

        [Theory]
        [InlineData("ext4")]
        [InlineData("erofs")]
        public void ZeroPathRecursiveZeroesEveryFileUnderADirectory(string fs)
        {
            var files = TestImages.SampleFiles();
            var ex = Make(fs, "standalone", out _);
            Ok(ex.ZeroPathRecursive(Part, "/data"));
            Ok(ex.ZeroPathRecursive(Part, "/small.txt"));
            foreach (var f in files)
            {
                // Keys have no leading slash. Everything under data/ and small.txt should read as
                // zeros of the original length, and the rest unchanged.
                bool zeroed = f.Key.StartsWith("data/") || f.Key == "small.txt";
                Assert.Equal(zeroed ? Zeros(f.Value.Length) : f.Value, ex.ReadFile(Part, f.Key));
            }
        }

        [Theory]
        [InlineData("erofs")]
        [InlineData("erofs-z")]
        public void AppendingToPaddingGivesAnErofsFileNewContentTwice(string fs)
        {
            var ex = Make(fs, "standalone", out _);
            // Both are longer than the original 50000 bytes, and the second patch replaces the
            // first, so text.txt is appended to twice.
            byte[] first = TestImages.Text(70000), second = TestImages.Random(90001, 3);
            byte[] prop = Encoding.ASCII.GetBytes("ro.build.display.id=" + new string('x', 5000) + "\n");
            Ok(ex.PatchErofsFileByAppendingToPadding(Part, "/data/text.txt", first));
            Ok(ex.PatchErofsFileByAppendingToPadding(Part, "/build.prop", prop));
            Assert.Equal(first, ex.ReadFile(Part, "/data/text.txt"));
            Ok(ex.PatchErofsFileByAppendingToPadding(Part, "/data/text.txt", second));

            Assert.Equal(second, ex.ReadFile(Part, "/data/text.txt"));
            Assert.Equal(prop, ex.ReadFile(Part, "/build.prop"));
            Assert.Equal(90001, ex.GetEntryInfo(Part, "/data/text.txt").Size);
            Assert.Equal(TestImages.SampleFiles()["data/random.bin"], ex.ReadFile(Part, "/data/random.bin"));
            // After appending, even the file from the lz4hc image reads as a plain flat layout.
            Assert.Equal("flat_plain", ex.GetFileLayoutInfo(Part, "/data/text.txt").Layout);
            FsckErofs(ex.ImagePath);

            // Content the size of Padding can never fit. 90112 is 262144 less 73728, 8192 and
            // 90112, which are the three earlier appends each rounded up to 4096-byte blocks.
            string error = Failed(ex.PatchErofsFileByAppendingToPadding(Part, "/small.txt", new byte[Padding]));
            Assert.Contains("needed 262144 bytes, 90112 free", error);
        }

        [Fact]
        public void RefusedCallsFailWithAnErrorAndLeaveTheImageAsItWas()
        {
            var ext4 = Make("ext4", "standalone", out _);
            var erofs = Make("erofs", "standalone", out _);
            // Not copied: every call on it below is expected to be refused.
            var f2fs = new PartitionExplorer(Base.Value["f2fs"]);
            // Snapshots for the final check that the refused calls wrote nothing.
            byte[] ext4Before = File.ReadAllBytes(ext4.ImagePath), erofsBefore = File.ReadAllBytes(erofs.ImagePath);

            // The 17 bytes of small.txt occupy one 4096-byte block, so 4097 bytes is one byte too
            // many for ext4.
            Assert.Contains("does not fit the 4096 bytes allocated", Failed(ext4.PatchBytes(Part, "/small.txt", new byte[4097], false)));
            // EROFS keeps file sizes, so 18 bytes is one more than the 17-byte file holds.
            Assert.Contains("longer than /small.txt", Failed(erofs.PatchBytes(Part, "/small.txt", new byte[18], false)));
            Assert.Contains("Appending to padding needs an EROFS partition", Failed(ext4.PatchErofsFileByAppendingToPadding(Part, "/small.txt", new byte[1])));
            foreach (var ex in new[] { ext4, erofs })
            {
                Assert.Contains("File not found: /nope", Failed(ex.ZeroFile(Part, "/nope")));
                Assert.Contains("File not found: /data/nope", Failed(ex.ZeroPathRecursive(Part, "/data/nope")));
                Assert.Contains("File not found: /nope", Failed(ex.PatchBytes(Part, "/nope", new byte[1], false)));
                Assert.Contains("is a directory", Failed(ex.ZeroFile(Part, "/data")));
                Assert.Contains("is a directory", Failed(ex.PatchText(Part, "/", "x", false)));
                Assert.Equal("Partition not found: vendor", Failed(ex.ZeroFile("vendor", "/small.txt")));
            }
            Assert.Equal(ext4Before, File.ReadAllBytes(ext4.ImagePath));
            Assert.Equal(erofsBefore, File.ReadAllBytes(erofs.ImagePath));

            // The F2FS image opens, but every write call tried here fails with this same message.
            Assert.Equal("F2FS write mapping is not implemented.", Failed(f2fs.ZeroFile(Part, "/small.txt")));
            Assert.Equal("F2FS write mapping is not implemented.", Failed(f2fs.PatchText(Part, "/small.txt", "x", false)));
            Assert.Equal("F2FS write mapping is not implemented.", Failed(f2fs.ZeroPathRecursive(Part, "/")));
        }

        [Fact]
        public void ZeroPathRecursiveNamesTheFilesItCannotZero()
        {
            // Chunk-based EROFS files have no raw mapping to zero, but any layout can be appended to.
            string img = Path.Combine(TestImages.NewDir(), "chunked.img");
            // --chunksize=4096 makes mkfs.erofs store files in chunks, a layout the zeroing code
            // reports as unsupported.
            TestImages.Run("mkfs.erofs", "--chunksize=4096", img, TestImages.Tree(TestImages.SampleFiles()));
            var ex = new PartitionExplorer(Padded(img));
            byte[] text = TestImages.Text(6000);
            // Appending first moves text.txt to a layout that can be zeroed, while the other two
            // files under /data stay chunk-based.
            Ok(ex.PatchErofsFileByAppendingToPadding(Part, "/data/text.txt", text));

            string error = Failed(ex.ZeroPathRecursive(Part, "/data"));
            // The call fails as a whole but still zeroes the one file it can, as the read of
            // text.txt below shows.
            Assert.StartsWith("Could not zero 2 of 3 files under /data: ", error);
            Assert.Contains("/data/random.bin (Unsupported EROFS data layout: 4", error);
            Assert.Contains("/data/sub/deep.txt (Unsupported EROFS data layout: 4", error);
            Assert.Equal(Zeros(6000), ex.ReadFile(Part, "/data/text.txt"));
            FsckErofs(ex.ImagePath);
        }

        /// <summary>
        /// Two filesystems times four forms gives eight cases.
        /// </summary>
        public static IEnumerable<object[]> Forms =>
            from fs in new[] { "ext4", "erofs-z" }
            from form in new[] { "standalone", "super", "sparse", "chunks" }
            select new object[] { fs, form };

        [Theory]
        [MemberData(nameof(Forms))]
        public void EveryCallWorksInEveryImageForm(string fs, string form)
        {
            var files = TestImages.SampleFiles();
            var ex = Make(fs, form, out string part);
            Ok(ex.ZeroFile(part, "/small.txt"));
            Assert.Equal(Zeros(17), ex.ReadFile(part, "/small.txt"));

            // ext4 may grow text.txt to 52000 bytes within its blocks, while EROFS must keep
            // 50000. Each 'l' becomes 'L', so the content differs from the original.
            byte[] text = TestImages.Text(fs == "ext4" ? 52000 : 50000).Select(b => b == (byte)'l' ? (byte)'L' : b).ToArray();
            Ok(ex.PatchBytes(part, "/data/text.txt", text, false));
            Assert.Equal(text, ex.ReadFile(part, "/data/text.txt"));

            // deep.txt holds 5 bytes, and random.bin beside /data/sub must stay unchanged.
            Ok(ex.ZeroPathRecursive(part, "/data/sub"));
            Assert.Equal(Zeros(5), ex.ReadFile(part, "/data/sub/deep.txt"));
            Assert.Equal(files["data/random.bin"], ex.ReadFile(part, "/data/random.bin"));
            // Appending to padding works only on EROFS; the ext4 refusal is covered in
            // RefusedCallsFailWithAnErrorAndLeaveTheImageAsItWas.
            if (fs == "ext4") return;

            // The padding after the filesystem is RAW only in an unsparsed image.
            var appended = ex.PatchErofsFileByAppendingToPadding(part, "/build.prop", text);
            if (form == "super" || form == "standalone")
            {
                Ok(appended);
                Assert.Equal(text, ex.ReadFile(part, "/build.prop"));
            }
            else
            {
                Assert.Contains("non-RAW sparse chunk", Failed(appended));
                Assert.Equal(files["build.prop"], ex.ReadFile(part, "/build.prop"));
            }
        }
    }
}
