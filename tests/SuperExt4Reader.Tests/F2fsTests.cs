using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using SuperExt4Reader.Core.F2FS;
using Xunit;

namespace SuperExt4Reader.Tests
{
    public class F2fsTests
    {
        private static readonly Dictionary<string, byte[]> Files = new(TestImages.SampleFiles()) { ["data/ü/é.txt"] = Encoding.UTF8.GetBytes("non-ASCII\n") };

        // small.txt is stored inline (data from the second i_addr slot), data/text.txt in blocks;
        // data/ü/é.txt has names whose UTF-8 byte length is not their char count.
        private static readonly string Image = TestImages.F2fs(TestImages.Tree(Files));

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ListsAndReadsStandaloneAndInSuper(bool inSuper)
        {
            string path = inSuper ? TestImages.Super(new SuperPart { Name = "odm", Image = Image }) : Image;
            var ex = new PartitionExplorer(path);
            var part = Assert.Single(ex.ListPartitions());
            Assert.Equal("f2fs", part.FileSystem);

            var root = ex.ListDirectory(part.Name, "/").ToDictionary(e => e.Name);
            Assert.Equal(new[] { "build.prop", "data", "small.txt" }, root.Keys.OrderBy(k => k).ToArray());
            Assert.True(root["data"].IsDirectory);
            Assert.True(root["small.txt"].IsRegularFile);
            Assert.Equal(17, root["small.txt"].Size);
            var data = ex.ListDirectory(part.Name, "/data").ToDictionary(e => e.Name);
            Assert.True(data["sub"].IsDirectory);
            Assert.Equal(50000, data["text.txt"].Size);

            foreach (var f in new[] { "small.txt", "data/text.txt", "data/sub/deep.txt", "data/ü/é.txt" })
                Assert.Equal(Files[f], ex.ReadFile(part.Name, "/" + f));
            Assert.Null(ex.ReadFile(part.Name, "/data/missing.txt"));

            using var stream = File.OpenRead(path);
            var core = new ReaderCore(stream);
            string prop = inSuper
                ? F2fsHelper.TryReadBuildProp(core, core.TryReadSuperMetadata(out var super) ? super : null, "odm")
                : F2fsHelper.TryReadBuildProp(core);
            Assert.Equal(Encoding.ASCII.GetString(Files["build.prop"]), prop);
            if (inSuper)
                return;

            // A sparse image is read in its logical size, which is past the sparse file's end.
            using var sparse = File.OpenRead(TestImages.Sparse(Image));
            var sparseCore = new ReaderCore(sparse);
            Assert.True(sparseCore.TryDetectSparse(out _));
            Assert.Equal(Encoding.ASCII.GetString(Files["build.prop"]), F2fsHelper.TryReadBuildProp(sparseCore));
        }

        /// <summary>
        /// With extra_attr, i_extra_isize bytes at the start of i_addr come before the block addresses
        /// and the inline data.
        /// </summary>
        [Fact]
        public void ReadsInodesWithExtraAttributes()
        {
            var ex = new PartitionExplorer(TestImages.F2fs(TestImages.Tree(Files), "-O", "extra_attr,inode_checksum"));
            string part = ex.ListPartitions().Single().Name;
            Assert.Equal(new[] { "build.prop", "data", "small.txt" }, ex.ListDirectory(part, "/").Select(e => e.Name).OrderBy(n => n).ToArray());
            foreach (var f in new[] { "small.txt", "data/text.txt", "data/ü/é.txt" })
                Assert.Equal(Files[f], ex.ReadFile(part, "/" + f));
        }

        /// <summary>
        /// A file past the inode's addresses (873 with inline xattrs), both direct nodes and into
        /// the indirect node needs more room than TestImages.F2fs leaves, so this image is larger.
        /// </summary>
        [Fact]
        public async Task MountsRawImageByPathAndReadsAllAddressLevels()
        {
            var big = TestImages.Random(13 << 20, 2);
            string img = Path.Combine(TestImages.NewDir(), "big.img");
            using (var f = File.Create(img)) f.SetLength(96 << 20);
            TestImages.Run("mkfs.f2fs", "-q", img);
            TestImages.Run("sload.f2fs", "-f", TestImages.Tree(new Dictionary<string, byte[]> { ["d/big.bin"] = big }), img);

            using var fs = new F2FSFilesystem(img);
            Assert.True(await fs.MountAsync());
            var reader = new F2FSFileReader(fs);
            Assert.True(big.SequenceEqual(await reader.ReadFileByPathAsync("/d/big.bin")));
            Assert.Null(await reader.ReadFileByPathAsync("/nope/big.bin"));
        }

        /// <summary>
        /// Growing an image with resize.f2fs -i leaves the second checkpoint pack current, with a large
        /// NAT bitmap (after a 4-byte crc). Its bit for NAT block 0 (root and file nids) is set here, the
        /// block moved to the second NAT segment of the pair and the first copy zeroed.
        /// </summary>
        [Fact]
        public void ReadsNatBlockFromSecondCopyAfterResize()
        {
            string img = Path.Combine(TestImages.NewDir(), "f2fs.img");
            using (var f = File.Create(img)) f.SetLength(64 << 20);
            TestImages.Run("mkfs.f2fs", "-q", img);
            using (var f = File.OpenWrite(img)) f.SetLength(128 << 20);
            TestImages.Run("resize.f2fs", "-i", img);
            TestImages.Run("sload.f2fs", "-f", TestImages.Tree(Files), img);

            byte[] b = File.ReadAllBytes(img);
            int I(int offset) => System.BitConverter.ToInt32(b, offset);
            int seg = (1 << I(1024 + 20)) * 4096, cp2 = I(1024 + 76) * 4096 + seg, nat = I(1024 + 84) * 4096;
            b[cp2 + 192 + 4] |= 0x80;
            System.Array.Copy(b, nat, b, nat + seg, 4096);
            System.Array.Clear(b, nat, 4096);
            File.WriteAllBytes(img, b);

            var ex = new PartitionExplorer(img);
            foreach (var f in new[] { "small.txt", "data/text.txt", "data/ü/é.txt" })
                Assert.Equal(Files[f], ex.ReadFile(ex.ListPartitions().Single().Name, "/" + f));
        }

        /// <summary>
        /// The kernel leaves recently changed NAT entries only in the NAT journal of the current pack's
        /// hot data summary. Here the entries of the root and the files (nid 3 on) are moved there from NAT block 0.
        /// </summary>
        [Fact]
        public void ReadsNatEntriesFromTheSummaryJournal()
        {
            string img = TestImages.F2fs(TestImages.Tree(Files));
            byte[] b = File.ReadAllBytes(img);
            int I(int offset) => System.BitConverter.ToInt32(b, offset);
            int seg = (1 << I(1024 + 20)) * 4096, cp = I(1024 + 76) * 4096, nat = I(1024 + 84) * 4096, n = 0;
            if (System.BitConverter.ToUInt64(b, cp + seg) > System.BitConverter.ToUInt64(b, cp)) cp += seg;
            int journal = cp + I(cp + 140) * 4096 + ((I(cp + 132) & 4) != 0 ? 0 : 3584);
            for (int nid = 3; nid < 455; nid++)
            {
                if (I(nat + nid * 9 + 5) == 0) continue;
                System.BitConverter.GetBytes(nid).CopyTo(b, journal + 2 + 13 * n);
                System.Array.Copy(b, nat + nid * 9, b, journal + 6 + 13 * n++, 9);
                System.Array.Clear(b, nat + nid * 9, 9);
            }
            System.BitConverter.GetBytes((ushort)n).CopyTo(b, journal);
            File.WriteAllBytes(img, b);

            var ex = new PartitionExplorer(img);
            foreach (var f in new[] { "small.txt", "data/text.txt", "data/ü/é.txt" })
                Assert.Equal(Files[f], ex.ReadFile(ex.ListPartitions().Single().Name, "/" + f));
        }
    }
}
