/*
 * Checks that EROFS images built by mkfs.erofs with several compression options can be listed,
 * read, extracted and described by layout, both standalone and as a partition inside a super
 * image. Build makes a source tree and an image from it, and each test reads the image back and
 * compares against that tree. CompareTree walks a listing recursively against the source folder.
 * Other tests cover missing paths, device reads at and past the image end, an ext4 image given to
 * the EROFS reader, and recompressing a file in place into big pclusters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SuperExt4Reader.Core.EROFS;
using Xunit;

namespace SuperExt4Reader.Tests
{
    public class ErofsTests
    {
        /// <summary>
        /// Partition name that PartitionExplorer expects for an image holding no super metadata.
        /// </summary>
        private const string Alone = "_standalone_";

        /// <summary>Builds an EROFS image with the given mkfs.erofs options from a tree with a symlink.</summary>
        private static (string Image, string Dir) Build(string options)
        {
            var files = TestImages.SampleFiles();
            // Big files for the compressed layouts: 600,000 bytes of text, 100,000 random bytes,
            // two 4096-byte blocks of random data and 1 MiB of zeros.
            files["big/text.txt"] = TestImages.Text(600_000);
            files["big/random.bin"] = TestImages.Random(100_000, 5);
            files["big/block.bin"] = TestImages.Random(8192, 6);
            files["big/empty.bin"] = new byte[1 << 20];
            // 150 long names in one folder; CompareTree counts none of them and reads only the
            // last one's bytes.
            for (int i = 0; i < 150; i++)
                files["many/entry_with_a_long_name_" + i.ToString("D3")] = new[] { (byte)i };
            string dir = TestImages.Tree(files);
            File.CreateSymbolicLink(Path.Combine(dir, "link"), "data/text.txt");
            string img = Path.Combine(TestImages.NewDir(), "erofs.img");
            // Empty options split to no arguments, so the plain "" case passes only the image path
            // and the source folder.
            TestImages.Run("mkfs.erofs", options.Split(' ', StringSplitOptions.RemoveEmptyEntries).Concat(new[] { img, dir }).ToArray());
            return (img, dir);
        }

        [Theory]
        [InlineData("", "flat_inline")]
        [InlineData("-zlz4hc", "compressed_compact")]
        [InlineData("-zlz4hc -Eztailpacking", "compressed_compact")]
        [InlineData("-zlz4hc -C16384 -T0", "compressed_compact")]
        [InlineData("-zlz4hc -Elegacy-compress", "compressed_full")]
        public void ReadsEveryFileStandaloneAndInSuper(string options, string textLayout)
        {
            var (img, dir) = Build(options);
            // SplitAt places the partition in two extents, so reads inside the super image must
            // cross an extent boundary at 256 KiB.
            string super = TestImages.Super(new SuperPart { Name = "system", Image = img, Size = 8 << 20, SplitAt = 256 << 10 });
            foreach (var (image, part) in new[] { (img, Alone), (super, "system") })
            {
                var ex = new PartitionExplorer(image);
                // 14 counts every entry outside many/, including the many folder itself, because
                // the recursion into /many adds nothing.
                Assert.Equal(14, CompareTree(ex, part, "/", dir));

                var info = ex.GetFileLayoutInfo(part, "/big/text.txt");
                Assert.Equal(textLayout, info.Layout);
                Assert.Equal(textLayout.StartsWith("compressed") ? "lz4" : "none", info.Compression);
                // Every option set, compressed or flat, is expected to allow patching text.txt in
                // place.
                Assert.True(info.InPlacePatchSupported);
                // block.bin holds random bytes and is expected to stay uncompressed even under
                // -zlz4hc.
                Assert.Equal("flat_plain", ex.GetFileLayoutInfo(part, "/big/block.bin").Layout);
                Assert.Equal("flat_inline", ex.GetFileLayoutInfo(part, "/small.txt").Layout);
                Assert.Equal(100_000, ex.GetEntryInfo(part, "/big/random.bin").Size);

                string output = Path.Combine(TestImages.NewDir(), "out.txt");
                ex.ExtractFile(part, "/big/text.txt", output);
                Assert.Equal(File.ReadAllBytes(Path.Combine(dir, "big/text.txt")), File.ReadAllBytes(output));
            }

            // The same text is read through ReaderCore from the raw image and from a sparse copy.
            // TryDetectSparse returns false on the raw one, and the read must still succeed.
            foreach (string image in new[] { img, TestImages.Sparse(img) })
                using (var stream = File.OpenRead(image))
                {
                    var core = new ReaderCore(stream);
                    core.TryDetectSparse(out _);
                    Assert.Equal(File.ReadAllText(Path.Combine(dir, "big/text.txt")), core.OpenErofsPartition().ReadFileAsText("/big/text.txt"));
                }
        }

        /// <summary>
        /// Walks the listing against the source folder: names, types and sizes, and every file's bytes.
        /// Returns how many entries were checked besides the many/ folder's.
        /// </summary>
        private static int CompareTree(PartitionExplorer ex, string part, string path, string source)
        {
            var entries = ex.ListDirectory(part, path);
            // Both name lists are sorted ordinally, so the order of the listing does not matter,
            // only the set of names.
            Assert.Equal(Directory.GetFileSystemEntries(source).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal),
                entries.Select(e => e.Name).OrderBy(n => n, StringComparer.Ordinal));
            int count = 0;
            foreach (var e in entries)
            {
                string src = Path.Combine(source, e.Name);
                var fsi = new FileInfo(src);
                bool many = path == "/many";
                if (!many) count++;
                // A symlink is checked before the directory branch, since its size is the length
                // of its target string: "data/text.txt" gives 13.
                if (fsi.LinkTarget != null)
                {
                    Assert.True(e.IsSymlink);
                    Assert.Equal(fsi.LinkTarget.Length, e.Size);
                }
                else if (e.IsDirectory)
                {
                    Assert.True(Directory.Exists(src));
                    count += CompareTree(ex, part, e.FullPath, src);
                }
                else if (!many || e.Name.EndsWith("149"))
                {
                    Assert.True(e.IsRegularFile);
                    byte[] want = File.ReadAllBytes(src);
                    Assert.Equal(want.Length, e.Size);
                    Assert.True(want.AsSpan().SequenceEqual(ex.ReadFile(part, e.FullPath)), e.FullPath);
                }
            }
            return count;
        }

        [Fact]
        public void MissingPathsAndForeignImages()
        {
            var (img, dir) = Build("-zlz4hc");
            var ex = new PartitionExplorer(img);
            // A path that continues below a regular file also resolves to null rather than
            // throwing.
            Assert.Null(ex.ReadFile(Alone, "/data/none.txt"));
            Assert.Null(ex.ReadFile(Alone, "/small.txt/below"));
            Assert.Null(ex.GetEntryInfo(Alone, "/data/none.txt"));
            Assert.Null(ex.GetFileLayoutInfo(Alone, "/none"));
            // Listing and extracting a missing path throw FileNotFoundException, while ReadFile
            // and the info lookups return null.
            Assert.Throws<FileNotFoundException>(() => ex.ListDirectory(Alone, "/no/such"));
            Assert.Throws<FileNotFoundException>(() => ex.ExtractFile(Alone, "/none", Path.Combine(TestImages.NewDir(), "x")));

            using (var stream = File.OpenRead(img))
            using (var reader = new ErofsReader())
            {
                var partition = new ReaderCore(stream).OpenErofsPartition();
                Assert.Null(partition.ReadFileAsText("/data/none.txt"));
                reader.Open(partition);
                var buffer = new byte[64];
                // A read of 64 bytes starting 10 bytes before the end is cut to 10, and one
                // starting at the end returns 0.
                Assert.Equal(10, reader.DevRead(buffer, stream.Length - 10, 64));
                Assert.Equal(0, reader.DevRead(buffer, stream.Length, 64));
                // The image length shifted right by the slot bits gives an inode number whose slot
                // lies at or past the image end, so it is expected to return null.
                Assert.Null(reader.ReadInode((ulong)(stream.Length >> reader.Sbi.ISlotBits)));
            }

            // An ext4 image of the same tree is rejected by Open with InvalidOperationException.
            using (var stream = File.OpenRead(TestImages.Ext4(dir)))
            using (var reader = new ErofsReader())
                Assert.Throws<InvalidOperationException>(() => reader.Open(new ReaderCore(stream).OpenErofsPartition()));
        }

        [Fact]
        public void RecompressionKeepsTheStreamInABigPclusterFirstBlock()
        {
            // -C16384 allows pclusters of up to 16 KiB, so one compressed unit can span several
            // blocks.
            using var stream = File.OpenRead(Build("-zlz4hc -C16384").Image);
            using var reader = new ErofsReader();
            reader.Open(new ReaderCore(stream).OpenErofsPartition());
            var inode = ErofsDirectory.LookupPath(reader, "/data/text.txt");
            var writes = new List<byte[]>();
            // The file is patched with its own contents, and each write's bytes are collected
            // instead of written.
            Assert.True(ErofsData.TryPatchCompressedFile(reader, inode, ErofsData.ReadInodeData(reader, inode), (o, b) => writes.Add(b), out _));
            // At least one write is longer than a block, so a multi-block pcluster was rewritten.
            Assert.Contains(writes, b => b.Length > 4096);
            // Each write has a nonzero byte in its first 4096 bytes, so no write starts with a
            // whole block of padding.
            Assert.All(writes, b => Assert.Contains(b.Take(4096), x => x != 0));
            // All zeros compress to far less than a block: the stream would start past the first block.
            Assert.False(ErofsData.TryPatchCompressedFile(reader, inode, new byte[inode.Size], (o, b) => { }, out string error));
            Assert.Contains("zero padding", error);
        }
    }
}
