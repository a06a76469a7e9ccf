/*
 * Creates throwaway test inputs under a per-process temp folder. These are file trees, ext4, EROFS
 * and F2FS images made by external tools, sparse and chunked conversions, and super images written
 * byte by byte. Run executes every external tool and throws with the tool's output when it fails.
 * Super places the partition extents in two passes, then writes the geometry, a metadata header
 * with table descriptors, the tables, and finally the partition data. Each helper writes into a
 * fresh folder from NewDir, so calls never share paths.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace SuperExt4Reader.Tests
{
    /// <summary>One partition of a test super image: its filesystem image and the partition size.</summary>
    internal sealed class SuperPart
    {
        public string Name;
        public string Image;
        /// <summary>
        /// Partition size in bytes; zero or less means the image file's own length, and a larger
        /// size leaves zeros after the image.
        /// </summary>
        public long Size;
        // When set, the partition is stored as two extents, the second one after all other partitions.
        public long SplitAt;
    }

    /// <summary>
    /// Builds test images at run time with Debian's tools, and super images around them by writing
    /// the liblp geometry and metadata that ReaderCore reads.
    /// </summary>
    internal static class TestImages
    {
        /// <summary>
        /// One folder per test process, deleted on exit; the process id keeps parallel runs apart.
        /// </summary>
        private static readonly string Root = Path.Combine(Path.GetTempPath(), "superext4-tests-" + Environment.ProcessId);

        static TestImages()
        {
            AppDomain.CurrentDomain.ProcessExit += (s, e) =>
            {
                try { Directory.Delete(Root, true); } catch { }
            };
        }

        public static string NewDir()
        {
            string dir = Path.Combine(Root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>Writes files (relative path to content) into a new folder and returns it.</summary>
        public static string Tree(IDictionary<string, byte[]> files)
        {
            string dir = NewDir();
            foreach (var f in files)
            {
                // TrimStart keeps a key like "/x" relative; a rooted second part would make
                // Path.Combine drop dir.
                string path = Path.Combine(dir, f.Key.TrimStart('/'));
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllBytes(path, f.Value);
            }
            return dir;
        }

        /// <summary>The tree most tests use: a small file, multi-block files, build.prop, nested folders.</summary>
        public static Dictionary<string, byte[]> SampleFiles()
        {
            return new Dictionary<string, byte[]>
            {
                ["build.prop"] = Encoding.ASCII.GetBytes("ro.build.id=ABC123\nro.build.display.id=ABC123 release-keys\n"),
                ["small.txt"] = Encoding.ASCII.GetBytes("hello small file\n"),
                ["data/random.bin"] = Random(20000, 1),
                ["data/text.txt"] = Text(50000),
                ["data/sub/deep.txt"] = Encoding.ASCII.GetBytes("deep\n"),
            };
        }

        public static byte[] Random(int length, int seed)
        {
            var data = new byte[length];
            // Seeded, so a seed gives the same bytes on every call; tests compare results against
            // a second SampleFiles call.
            new Random(seed).NextBytes(data);
            return data;
        }

        /// <summary>Compressible text of the given length.</summary>
        public static byte[] Text(int length)
        {
            var sb = new StringBuilder();
            // Lines are appended until the length is reached, then ToString cuts to exactly length
            // characters, so Text(50000) is 50000 bytes.
            for (int i = 0; sb.Length < length; i++)
                sb.Append("line ").Append(i).Append(" of some compressible text\n");
            return Encoding.ASCII.GetBytes(sb.ToString(0, length));
        }

        public static string Ext4(string dir, long size = 8 << 20, params string[] options)
        {
            string img = Path.Combine(NewDir(), "ext4.img");
            // Block size 4096 and no journal. The size is passed in KiB, so the 8 MiB default
            // becomes "8192K", and extra options go before -d.
            Run("mke2fs", new[] { "-q", "-t", "ext4", "-b", "4096", "-O", "^has_journal" }.Concat(options).Concat(new[] { "-d", dir, img, (size / 1024) + "K" }).ToArray());
            return img;
        }

        public static string Erofs(string dir, bool compressed = false)
        {
            string img = Path.Combine(NewDir(), "erofs.img");
            if (compressed) Run("mkfs.erofs", "-zlz4hc", img, dir);
            else Run("mkfs.erofs", img, dir);
            return img;
        }

        public static string F2fs(string dir, params string[] options)
        {
            string img = Path.Combine(NewDir(), "f2fs.img");
            // mkfs.f2fs formats an existing file, so a 64 MiB file is created first; sload.f2fs
            // then copies the folder into it.
            using (var fs = File.Create(img)) fs.SetLength(64 << 20);
            Run("mkfs.f2fs", new[] { "-q" }.Concat(options).Append(img).ToArray());
            Run("sload.f2fs", "-f", dir, img);
            return img;
        }

        public static string Sparse(string raw)
        {
            string img = Path.Combine(NewDir(), "sparse.img");
            Run("img2simg", raw, img);
            return img;
        }

        /// <summary>Splits a sparse image into chunk files and returns them in order.</summary>
        public static string[] Chunks(string sparse, long maxBytes)
        {
            string prefix = Path.Combine(NewDir(), "chunk");
            Run("simg2simg", sparse, prefix, maxBytes.ToString());
            // The fresh folder holds only the chunk files, and they are sorted by the number after
            // the prefix, so 10 sorts after 9 rather than after 1.
            return Directory.GetFiles(Path.GetDirectoryName(prefix))
                .OrderBy(p => int.Parse(p.Substring(prefix.Length).TrimStart('.')))
                .ToArray();
        }

        public static string Copy(string path)
        {
            string copy = Path.Combine(NewDir(), Path.GetFileName(path));
            File.Copy(path, copy);
            return copy;
        }

        public static void Run(string tool, params string[] args)
        {
            var psi = new ProcessStartInfo(tool) { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (string a in args) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi);
            string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
            p.WaitForExit();
            // Output from both streams goes into the exception, so a failing tool shows its own
            // error.
            if (p.ExitCode != 0)
                throw new InvalidOperationException(tool + " failed (" + p.ExitCode + "): " + output);
        }

        private const int Sector = 512;
        private const long FirstPartitionOffset = 1 << 20;
        private const uint MetadataMaxSize = 65536;

        /// <summary>
        /// Writes a super image: liblp geometry at 0x1000 and 0x2000, one metadata slot at 12288,
        /// then each partition's image at 1 MiB alignment, padded with zeros to its size.
        /// </summary>
        public static string Super(params SuperPart[] parts)
        {
            // Each partition's first extent in order; a split partition's second extent comes after
            // all of them, so that partition is not contiguous.
            var perPart = new List<(long Sectors, long Offset, long ImageOffset)>[parts.Length];
            // next is the byte offset of the next free 1 MiB-aligned spot; after both passes it is
            // the image length.
            long next = FirstPartitionOffset;
            for (int i = 0; i < parts.Length; i++)
            {
                long size = parts[i].Size > 0 ? parts[i].Size : new FileInfo(parts[i].Image).Length;
                long head = parts[i].SplitAt > 0 ? parts[i].SplitAt : size;
                // head / Sector gives the sector count: SplitAt 65536 gives 128 sectors at offset
                // 1 MiB. ImageOffset 0 means the extent starts at the image's first byte.
                perPart[i] = new List<(long, long, long)> { (head / Sector, next, 0) };
                next = Align(next + head);
            }
            for (int i = 0; i < parts.Length; i++)
            {
                long size = parts[i].Size > 0 ? parts[i].Size : new FileInfo(parts[i].Image).Length;
                if (parts[i].SplitAt <= 0 || parts[i].SplitAt >= size) continue;
                // The tail starts at SplitAt in the image. For an 8 MiB image split at 65536 it
                // holds 8323072 bytes, or 16256 sectors, placed at the next aligned offset, 2 MiB;
                // next then becomes 10 MiB.
                perPart[i].Add(((size - parts[i].SplitAt) / Sector, next, parts[i].SplitAt));
                next = Align(next + size - parts[i].SplitAt);
            }
            var ordered = new List<(long Sectors, long Offset, string Image, long ImageOffset)>();
            var newFirst = new int[parts.Length];
            var numExtents = new int[parts.Length];
            // Flattens the extents partition by partition, so each partition's extents sit
            // together in the table even where they are apart on disk; newFirst and numExtents
            // record the index and count for its entry.
            for (int i = 0; i < parts.Length; i++)
            {
                newFirst[i] = ordered.Count;
                numExtents[i] = perPart[i].Count;
                ordered.AddRange(perPart[i].Select(e => (e.Sectors, e.Offset, parts[i].Image, e.ImageOffset)));
            }

            string path = Path.Combine(NewDir(), "super.img");
            using (var fs = new FileStream(path, FileMode.Create, FileAccess.ReadWrite))
            {
                // Sizes the file to the end of the last extent; ranges never written read as
                // zeros.
                fs.SetLength(next);
                var geo = new BinaryWriter(new MemoryStream());
                // The geometry block is 4+4+32+4+4+4 = 52 bytes long, matching the second value
                // written.
                geo.Write(0x616C4467u); geo.Write(52u); geo.Write(new byte[32]);
                geo.Write(MetadataMaxSize); geo.Write(1u); geo.Write(4096u);
                byte[] geoBytes = ((MemoryStream)geo.BaseStream).ToArray();
                WriteAt(fs, 0x1000, geoBytes);
                WriteAt(fs, 0x2000, geoBytes);

                var tables = new BinaryWriter(new MemoryStream());
                for (int i = 0; i < parts.Length; i++)
                {
                    // Each partition entry is 36+4+4+4+4 = 52 bytes, with its first extent index
                    // and extent count among the four 32-bit values.
                    tables.Write(Name36(parts[i].Name)); tables.Write(1u);
                    tables.Write((uint)newFirst[i]); tables.Write((uint)numExtents[i]); tables.Write(0u);
                }
                int extentsOff = (int)tables.BaseStream.Length;
                foreach (var e in ordered)
                {
                    // Each extent entry is 8+4+8+4 = 24 bytes: the sector count, a zero, the disk
                    // offset in sectors and another zero.
                    tables.Write(e.Sectors); tables.Write(0u); tables.Write(e.Offset / Sector); tables.Write(0u);
                }
                int groupsOff = (int)tables.BaseStream.Length;
                // One group entry of 36+4+8 = 48 bytes follows, then one device entry of
                // 8+4+4+8+36+4 = 64 bytes. The device entry's first value is 2048, the 1 MiB start
                // in sectors, and its size field is next, the full image length.
                tables.Write(Name36("default")); tables.Write(0u); tables.Write(0L);
                int devicesOff = (int)tables.BaseStream.Length;
                tables.Write(FirstPartitionOffset / Sector); tables.Write(0u); tables.Write(0u);
                tables.Write(next); tables.Write(Name36("super")); tables.Write(0u);
                byte[] tableBytes = ((MemoryStream)tables.BaseStream).ToArray();

                var hdr = new BinaryWriter(new MemoryStream());
                // The header is 4+2+2+4+32+4+32 bytes plus four 12-byte table descriptors, 128 in
                // all, which is why the tables are written at 12288 + 128.
                hdr.Write(0x414C5030u); hdr.Write((ushort)10); hdr.Write((ushort)0); hdr.Write(128u);
                hdr.Write(new byte[32]); hdr.Write((uint)tableBytes.Length); hdr.Write(new byte[32]);
                // Each descriptor gives a table's offset within tableBytes, its entry count and
                // its entry size, matching the 52, 24, 48 and 64 bytes written above.
                foreach (var (off, count, size) in new[] { (0, parts.Length, 52), (extentsOff, ordered.Count, 24), (groupsOff, 1, 48), (devicesOff, 1, 64) })
                {
                    hdr.Write((uint)off); hdr.Write((uint)count); hdr.Write((uint)size);
                }
                WriteAt(fs, 12288, ((MemoryStream)hdr.BaseStream).ToArray());
                WriteAt(fs, 12288 + 128, tableBytes);

                foreach (var e in ordered)
                {
                    using var src = File.OpenRead(e.Image);
                    // Copies no more than the extent's sectors and no more than the image holds
                    // past ImageOffset; when Size exceeds the image, the rest stays zero from
                    // SetLength.
                    long len = Math.Min(e.Sectors * Sector, Math.Max(0, src.Length - e.ImageOffset));
                    var buf = new byte[len];
                    src.Seek(e.ImageOffset, SeekOrigin.Begin);
                    src.ReadExactly(buf);
                    WriteAt(fs, e.Offset, buf);
                }
            }
            return path;
        }

        /// <summary>
        /// Rounds up to the next multiple of 1 MiB, so 1114112 (1 MiB + 64 KiB) becomes 2097152;
        /// values already aligned stay as they are.
        /// </summary>
        private static long Align(long value) => (value + FirstPartitionOffset - 1) / FirstPartitionOffset * FirstPartitionOffset;

        private static byte[] Name36(string name)
        {
            var b = new byte[36];
            // Zero-padded to 36 bytes; a name longer than 36 characters throws because it does not
            // fit in b.
            Encoding.ASCII.GetBytes(name, 0, name.Length, b, 0);
            return b;
        }

        private static void WriteAt(FileStream fs, long offset, byte[] data)
        {
            fs.Seek(offset, SeekOrigin.Begin);
            fs.Write(data, 0, data.Length);
        }
    }
}
