/*
 * Checks ext4 browsing and reading across five ways of storing the same image: raw, sparse, inside
 * a super image, as a sparse super image, and as that sparse super split into chunk files. Forms
 * builds each form once, lazily, and Open or OpenCore opens it. A single path is opened as a file,
 * and several paths as a multi-chunk stream whose sparse map is joined. Further tests cover writes
 * across a chunk-file boundary, errors for bad inputs, and path normalization.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SuperExt4Reader.Core.EXT4;
using Xunit;

namespace SuperExt4Reader.Tests
{
    /// <summary>Listing and browsing ext4 in every image form: raw, sparse, super, sparse super, chunk set.</summary>
    public class ImageFormsTests
    {
        // data/zero.bin is all zeroes, so mke2fs gives it no extents at all.
        private static readonly Dictionary<string, byte[]> Files = new(TestImages.SampleFiles()) { ["data/zero.bin"] = new byte[4096] };

        /// <summary>
        /// Lazy and static, so mke2fs, mkfs and the sparse and chunk conversions run at most once
        /// for all tests in the class.
        /// </summary>
        private static readonly Lazy<Dictionary<string, string[]>> Forms = new Lazy<Dictionary<string, string[]>>(() =>
        {
            var dir = TestImages.Tree(Files);
            // Two block groups of 16 inodes: the later files' inodes lie in group 1, whose
            // descriptor is the second 64-byte one (64bit is on by default).
            string ext4 = TestImages.Ext4(dir, 8 << 20, "-g", "1024", "-N", "32");
            // The super holds ext4 split at 3 MiB plus EROFS and F2FS partitions of the same tree,
            // so partition listing sees three file systems.
            string super = TestImages.Super(
                new SuperPart { Name = "system", Image = ext4, SplitAt = 3 << 20 },
                new SuperPart { Name = "vendor", Image = TestImages.Erofs(dir) },
                new SuperPart { Name = "odm", Image = TestImages.F2fs(dir) });
            string sparseSuper = TestImages.Sparse(super);
            return new Dictionary<string, string[]>
            {
                ["raw"] = new[] { ext4 },
                ["sparse"] = new[] { TestImages.Sparse(ext4) },
                ["super"] = new[] { super },
                ["sparse-super"] = new[] { sparseSuper },
                ["chunks"] = TestImages.Chunks(sparseSuper, 256 << 10),
            };
        });

        public static IEnumerable<object[]> FormNames => new[] { "raw", "sparse", "super", "sparse-super", "chunks" }.Select(f => new object[] { f });

        private static PartitionExplorer Open(string form)
        {
            string[] paths = Forms.Value[form];
            // Only the chunks form has more than one path.
            return paths.Length > 1 ? PartitionExplorer.OpenMultiChunk(paths) : new PartitionExplorer(paths[0]);
        }

        /// <summary>Opens a ReaderCore the way PartitionExplorer joins each form.</summary>
        private static (ReaderCore Core, ReaderCore.SuperParsed Super, Stream Stream) OpenCore(string form)
        {
            string[] paths = Forms.Value[form];
            Stream stream = paths.Length > 1 ? MultiChunkSparseStream.OpenRead(paths) : File.OpenRead(paths[0]);
            var core = new ReaderCore(stream);
            core.TryDetectSparse(out _);
            // For chunk files the per-file sparse headers are joined into one map before super
            // metadata is read.
            if (stream is MultiChunkSparseStream chunks)
                core.UsePrebuiltSparse(chunks.BuildUnifiedSparse());
            // Raw and sparse ext4 forms have no super metadata, so Super is null and callers open
            // the ext4 partition directly.
            return core.TryReadSuperMetadata(out var super) ? (core, super, stream) : (core, null, stream);
        }

        [Theory]
        [MemberData(nameof(FormNames))]
        public void Ext4BrowsesAndReadsInEveryForm(string form)
        {
            var files = Files;
            var ex = Open(form);
            var parts = ex.ListPartitions();
            // A single partition is the standalone image; otherwise the ext4 partition is the one
            // named system.
            string part = parts.Count == 1 ? parts[0].Name : "system";
            if (form.Contains("super") || form == "chunks")
                Assert.Equal(new[] { "odm f2fs 1", "system ext4 2", "vendor erofs 1" },
                    parts.Select(p => p.Name + " " + p.FileSystem + " " + p.NumExtents).ToArray());
            else
                Assert.Equal(new[] { "_standalone_ ext4 8388608" }, parts.Select(p => p.Name + " " + p.FileSystem + " " + p.Size).ToArray());

            // The listing is expected with directories before files, each group ordered by name.
            Assert.Equal(new[] { "data dir 4096", "lost+found dir 16384", "build.prop file 59", "small.txt file 17" },
                ex.ListDirectory(part, "/").Select(e => e.Name + " " + e.TypeLabel + " " + e.Size).ToArray());
            foreach (var f in files)
                Assert.Equal(f.Value, ex.ReadFile(part, f.Key));
            // A path without a leading slash is accepted.
            Assert.Equal(20000, ex.GetEntryInfo(part, "data/random.bin").Size);
            Assert.Null(ex.GetEntryInfo(part, "/data/missing"));
            // "SUB" finds /data/sub, so the name match ignores case.
            Assert.Equal(new[] { "/data/sub" }, ex.FindDirectoriesByName(part, new[] { "SUB" }).ToArray());

            // The relative output path "out.bin" is resolved against the current directory, which
            // finally restores even if the extract fails.
            string cwd = Environment.CurrentDirectory;
            Environment.CurrentDirectory = TestImages.NewDir();
            try
            {
                ex.ExtractFile(part, "/data/text.txt", "out.bin");
                Assert.Equal(files["data/text.txt"], File.ReadAllBytes("out.bin"));
            }
            finally
            {
                Environment.CurrentDirectory = cwd;
            }
            Assert.Throws<FileNotFoundException>(() => ex.ExtractFile(part, "/nope", Path.Combine(TestImages.NewDir(), "x")));

            var (core, super, stream) = OpenCore(form);
            using (stream)
            {
                var reader = super != null ? core.OpenPartition(super, "system") : core.OpenExt4Partition();
                string prop = super != null ? Ext4Helper.TryReadBuildProp(core, super, "system") : Ext4Helper.TryReadBuildProp(core);
                Assert.Equal(System.Text.Encoding.ASCII.GetString(files["build.prop"]), prop);

                // The write plan's image ranges hold the file's bytes in the image's logical view.
                Assert.True(reader.TryGetFileWritePlan("/data/random.bin", out var plan, out string error), error);
                Assert.Equal(20000, plan.FileSize);
                // 20000 bytes fill five 4096-byte blocks, 20480 bytes.
                Assert.Equal(20480, plan.AllocatedSize);
                // Ranges are put in file order and read through the logical view, and Take drops
                // the tail of the last block past the file size.
                var bytes = plan.Ranges.OrderBy(r => r.FileOffset).SelectMany(r => core.ReadLogical(r.Offset, r.Length)).Take(20000);
                Assert.Equal(files["data/random.bin"], bytes.ToArray());
            }
        }

        [Fact]
        public void ChunkStreamReadsAndWritesAcrossFileBoundaries()
        {
            // Copies, so the writes below leave the shared chunk files untouched.
            string[] chunks = Forms.Value["chunks"].Select(TestImages.Copy).ToArray();
            long boundary = new FileInfo(chunks[0]).Length;
            using (var ms = MultiChunkSparseStream.OpenReadWrite(chunks))
            {
                // The stream length is the sum of the chunk files' sizes on disk, not a logical
                // image size.
                Assert.Equal(chunks.Sum(c => new FileInfo(c).Length), ms.Length);
                ms.Seek(boundary - 2, SeekOrigin.Begin);
                // Two of the four bytes land at the end of the first file and two at the start of
                // the second, as the check after disposal shows.
                ms.Write(new byte[] { 1, 2, 3, 4 }, 0, 4);
                var back = new byte[4];
                ms.Seek(-4, SeekOrigin.Current);
                Assert.Equal(4, ms.Read(back, 0, 4));
                Assert.Equal(new byte[] { 1, 2, 3, 4 }, back);
            }
            Assert.Equal(new byte[] { 3, 4 }, File.ReadAllBytes(chunks[1]).Take(2).ToArray());
        }

        [Fact]
        public void BadInputsThrowAsTheySay()
        {
            Assert.Throws<ArgumentException>(() => PartitionExplorer.OpenMultiChunk(new string[0]));
            Assert.Throws<FileNotFoundException>(() => PartitionExplorer.OpenMultiChunk(new[] { "/nonexistent/chunk.0" }));

            string junk = Path.Combine(TestImages.NewDir(), "junk.img");
            File.WriteAllBytes(junk, TestImages.Random(1 << 20, 7));
            Assert.Throws<InvalidDataException>(() => new PartitionExplorer(junk).ListPartitions());
            // The error message names the chunk file that could not be parsed.
            var ex = Assert.Throws<InvalidDataException>(() => PartitionExplorer.OpenMultiChunk(new[] { Forms.Value["chunks"][0], junk }).ListPartitions());
            Assert.Contains(junk, ex.Message);
        }

        [Fact]
        public void PathsNormalizeAndResolve()
        {
            // Backslashes count as separators, ".." above the root stays at the root, "." and the
            // trailing slash are dropped.
            Assert.Equal("/b/c", PartitionExplorer.NormalizePath("a\\..\\..\\b/./c/"));
            Assert.Equal("/", PartitionExplorer.NormalizePath("  "));
            Assert.Equal("/a/x", PartitionExplorer.ResolvePath("/a/b", "../x"));
            // A rooted relative path, even with a backslash, replaces the base.
            Assert.Equal("/x", PartitionExplorer.ResolvePath("/a/b", "\\x"));
            Assert.Equal("/a/b", PartitionExplorer.ResolvePath("/a/b/", ""));
            Assert.Equal("/name", PartitionExplorer.CombineFsPath("/", "name"));
        }
    }
}
