using System.Linq;
using Xunit;

namespace SuperExt4Reader.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void SuperImageListsPartitions()
        {
            var dir = TestImages.Tree(TestImages.SampleFiles());
            var ext4 = TestImages.Ext4(dir);
            var erofs = TestImages.Erofs(dir);
            var f2fs = TestImages.F2fs(dir);
            var super = TestImages.Super(new SuperPart { Name = "system", Image = ext4, SplitAt = 4 << 20 },
                new SuperPart { Name = "vendor", Image = erofs, Size = 4 << 20 },
                new SuperPart { Name = "odm", Image = f2fs });
            var ex = new PartitionExplorer(super);
            var parts = ex.ListPartitions();
            Assert.Equal(new[] { "odm:f2fs", "system:ext4", "vendor:erofs" }, parts.Select(p => p.Name + ":" + p.FileSystem).ToArray());
            foreach (var p in new[] { "system", "vendor", "odm" })
            {
                var names = ex.ListDirectory(p, "/").Select(e => e.Name + (e.IsDirectory ? "/" : "") + e.Size).ToArray();
                System.Console.WriteLine(p + ": " + string.Join(" ", names));
                Assert.Equal(TestImages.SampleFiles()["data/text.txt"], ex.ReadFile(p, "/data/text.txt"));
                Assert.Equal(TestImages.SampleFiles()["small.txt"], ex.ReadFile(p, "/small.txt"));
            }
        }
    }
}
