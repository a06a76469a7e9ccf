using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using SuperExt4Reader.Core.EROFS;

namespace SuperExt4Reader
{
    /// <summary>
    /// Zeroes and patches files in place inside an image or a set of sparse chunks. Each call opens
    /// the image read-write the way PartitionExplorer does, finds where the file's bytes are stored,
    /// and closes the image before it returns. Every failure comes back as a PatchResult.
    /// </summary>
    public static class SuperImageZeroPatcher
    {
        private const int ZeroPieceSize = 1 << 20;
        private static readonly byte[] ZeroPiece = new byte[ZeroPieceSize];

        /// <summary>Success, or Error saying what failed and where.</summary>
        public sealed class PatchResult
        {
            public bool Success { get; set; }
            public string Error { get; set; }
        }

        /// <summary>
        /// Overwrites with zeros every byte stored for a file: ext4 data up to its size, or every
        /// EROFS raw range (encoded compressed data and the inline tail included). The size stays.
        /// </summary>
        public static PatchResult ZeroFileContent(string imagePath, string partitionName, string path) =>
            Run(() => new PartitionExplorer(imagePath), partitionName, path, ZeroOne);

        /// <summary>
        /// Writes data (null is no bytes) from the file's start. On ext4 the content becomes data,
        /// within the blocks already allocated, and the size follows it unless data is null; on EROFS
        /// data may not be longer than the file and the size stays. zeroRemainder zeroes what
        /// follows data.
        /// </summary>
        public static PatchResult PatchExistingFile(string imagePath, string partitionName, string path, byte[] data, bool zeroRemainder) =>
            Run(() => new PartitionExplorer(imagePath), partitionName, path, (t, p) => Patch(t, p, data, zeroRemainder));

        public static PatchResult PatchExistingFile(string[] chunkPaths, string partitionName, string path, byte[] data, bool zeroRemainder) =>
            Run(() => PartitionExplorer.OpenMultiChunk(chunkPaths), partitionName, path, (t, p) => Patch(t, p, data, zeroRemainder));

        /// <summary>
        /// Zeroes a file as ZeroFileContent does, or every regular file under a directory at any
        /// depth. The result fails and names the files that could not be zeroed.
        /// </summary>
        public static PatchResult ZeroPathRecursive(string imagePath, string partitionName, string path) =>
            Run(() => new PartitionExplorer(imagePath), partitionName, path, ZeroTree);

        public static PatchResult ZeroPathRecursive(string[] chunkPaths, string partitionName, string path) =>
            Run(() => PartitionExplorer.OpenMultiChunk(chunkPaths), partitionName, path, ZeroTree);

        /// <summary>
        /// Gives an EROFS file data as its whole new content: data goes block-aligned into the
        /// padding after the filesystem's last block, the inode becomes a flat plain file there and
        /// the superblock's block count grows over it, so a later call appends after this one.
        /// </summary>
        public static PatchResult PatchErofsFileByAppendingToPadding(string imagePath, string partitionName, string path, byte[] data) =>
            Run(() => new PartitionExplorer(imagePath), partitionName, path, (t, p) => AppendErofs(t, p, data ?? Array.Empty<byte>()));

        public static PatchResult PatchErofsFileByAppendingToPadding(string[] chunkPaths, string partitionName, string path, byte[] data) =>
            Run(() => PartitionExplorer.OpenMultiChunk(chunkPaths), partitionName, path, (t, p) => AppendErofs(t, p, data ?? Array.Empty<byte>()));

        private static PatchResult Ok() => new PatchResult { Success = true };

        private static PatchResult Fail(string error) => new PatchResult { Success = false, Error = error };

        /// <summary>
        /// Opens the image read-write, finds the partition and its filesystem, and runs the job on
        /// the normalized path. Unknown partitions, F2FS and unknown filesystems, and any exception
        /// fail the result.
        /// </summary>
        private static PatchResult Run(Func<PartitionExplorer> open, string partitionName, string path, Func<Target, string, PatchResult> job)
        {
            try
            {
                using (PartitionExplorer.ExplorerContext ctx = open().OpenContext(FileAccess.ReadWrite, FileShare.Read))
                {
                    int idx = ctx.Super.Partitions.FindIndex(p =>
                        string.Equals((p.Name ?? string.Empty).TrimEnd('\0'), partitionName, StringComparison.OrdinalIgnoreCase));
                    if (idx < 0)
                        return Fail("Partition not found: " + partitionName);

                    string fs = PartitionExplorer.DetectFileSystem(ctx.Core, ctx.Super, partitionName);
                    if (fs == "f2fs")
                        return Fail("F2FS write mapping is not implemented.");
                    if (fs != "ext4" && fs != "erofs")
                        return Fail("Unsupported or unknown filesystem for write: " + fs + " (partition " + partitionName + ")");

                    return job(new Target(ctx, partitionName, fs, ReaderCore.BuildSuperPartitionMap(ctx.Super, ctx.Super.Partitions[idx])),
                        PartitionExplorer.NormalizePath(path));
                }
            }
            catch (Exception ex)
            {
                return Fail(ex.Message);
            }
        }

        private static PatchResult ZeroOne(Target t, string path)
        {
            string error = t.FileSystem == "ext4" ? WriteExt4(t, path, Array.Empty<byte>(), -1, false) : ZeroErofs(t, path);
            return error == null ? Ok() : Fail(error);
        }

        private static PatchResult Patch(Target t, string path, byte[] data, bool zeroRemainder)
        {
            byte[] bytes = data ?? Array.Empty<byte>();
            string error = t.FileSystem == "ext4"
                ? WriteExt4(t, path, bytes, zeroRemainder ? long.MaxValue : bytes.Length, data != null)
                : PatchErofs(t, path, bytes, zeroRemainder);
            return error == null ? Ok() : Fail(error);
        }

        private static PatchResult ZeroTree(Target t, string path)
        {
            List<string> files = new List<string>();
            if (t.FileSystem == "ext4")
            {
                ReaderCore.Ext4PartitionReader ext4 = t.Core.OpenPartition(t.Super, t.Partition);
                if (path != "/" && !ext4.PathExists(path))
                    return Fail("File not found: " + path + " in " + t.Partition);
                if (path != "/" && !ext4.IsDirectory(path))
                    return ZeroOne(t, path);
                CollectExt4Files(ext4, path, files);
            }
            else
            {
                using (ErofsReader erofs = t.OpenErofs())
                {
                    ErofsInode inode = ErofsDirectory.LookupPath(erofs, path);
                    if (inode == null)
                        return Fail("File not found: " + path + " in " + t.Partition);
                    if ((inode.Mode & 0xF000) != 0x4000)
                        return ZeroOne(t, path);
                    CollectErofsFiles(erofs, inode, path, files);
                }
            }

            List<string> failed = new List<string>();
            foreach (string file in files)
            {
                PatchResult result;
                try
                {
                    result = ZeroOne(t, file);
                }
                catch (Exception ex)
                {
                    result = Fail(ex.Message);
                }
                t.Discard();
                if (!result.Success)
                    failed.Add(file + " (" + result.Error + ")");
            }
            return failed.Count == 0 ? Ok()
                : Fail("Could not zero " + failed.Count + " of " + files.Count + " files under " + path + ": " + string.Join("; ", failed));
        }

        private static void CollectExt4Files(ReaderCore.Ext4PartitionReader ext4, string dir, List<string> files)
        {
            foreach (PartitionFsEntry entry in ext4.ListDirectory(dir))
            {
                if (entry.IsDirectory) CollectExt4Files(ext4, entry.FullPath, files);
                else if (entry.IsRegularFile) files.Add(entry.FullPath);
            }
        }

        private static void CollectErofsFiles(ErofsReader erofs, ErofsInode dir, string path, List<string> files)
        {
            foreach (ValueTuple<string, ulong> kv in ErofsDirectory.IterateDir(erofs, dir).ToList())
            {
                ErofsInode child = erofs.ReadInode(kv.Item2);
                string full = PartitionExplorer.CombineFsPath(path, kv.Item1);
                if (child == null) files.Add(full);
                else if ((child.Mode & 0xF000) == 0x4000) CollectErofsFiles(erofs, child, full, files);
                else if ((child.Mode & 0xF000) == 0x8000) files.Add(full);
            }
        }

        /// <summary>
        /// Writes data from an ext4 file's start and zeros after it up to zeroEnd (the file's size
        /// when negative, capped at the allocated blocks); with setSize the inode's size becomes
        /// data.Length. Returns the error, or null once written.
        /// </summary>
        private static string WriteExt4(Target t, string path, byte[] data, long zeroEnd, bool setSize)
        {
            ReaderCore.Ext4PartitionReader ext4 = t.Core.OpenPartition(t.Super, t.Partition);
            if (path == "/" || ext4.IsDirectory(path))
                return "Path is a directory, not a file: " + path;
            ReaderCore.Ext4PartitionReader.FileWritePlan plan;
            string error;
            if (!ext4.TryGetFileWritePlan(path, out plan, out error))
                return error + " (" + t.Partition + ":" + path + ")";
            if (data.Length > plan.AllocatedSize)
                return "Data of " + data.Length + " bytes does not fit the " + plan.AllocatedSize + " bytes allocated to " + path + ".";

            long end = Math.Min(zeroEnd < 0 ? plan.FileSize : zeroEnd, plan.AllocatedSize);
            var ranges = plan.Ranges.Select(r => new FileRange { At = r.Offset, FileOffset = r.FileOffset, Length = r.Length });
            if ((error = t.QueueFileContent(ranges, data, end, false, path)) != null)
                return error;

            if (setSize && data.Length != plan.FileSize)
            {
                ReaderCore.Ext4Super sb = t.Core.ReadExt4SuperBlock(t.Map[0].PhysicalStart);
                byte[] inode = t.Core.ReadLogical(plan.InodeOffset, sb.InodeSize);
                SetExt4InodeSize(inode, ext4.FindInodeByPath(path), data.Length, sb.Raw);
                if (!t.QueueImageWrite(plan.InodeOffset, inode, 0, inode.Length, out error))
                    return error + " (inode of " + path + ")";
            }
            t.Commit();
            return null;
        }

        /// <summary>
        /// Sets i_size_lo/i_size_high and, with metadata_csum, the inode checksum: crc32c seeded from
        /// the superblock's seed (or its uuid), then the inode number, generation and the inode with
        /// both checksum fields zeroed.
        /// </summary>
        private static void SetExt4InodeSize(byte[] inode, uint inodeNumber, long size, byte[] sb)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(inode.AsSpan(0x04), (uint)size);
            BinaryPrimitives.WriteUInt32LittleEndian(inode.AsSpan(0x6C), (uint)(size >> 32));
            if ((BinaryPrimitives.ReadUInt32LittleEndian(sb.AsSpan(0x64)) & 0x400) == 0) // RO_COMPAT_METADATA_CSUM
                return;

            uint seed = Ext4ChecksumSeed(sb);
            bool hasHi = inode.Length > 128 && BinaryPrimitives.ReadUInt16LittleEndian(inode.AsSpan(0x80)) >= 4;
            inode[0x7C] = inode[0x7D] = 0;
            if (hasHi) inode[0x82] = inode[0x83] = 0;

            uint crc = Crc32C(seed, Le32(inodeNumber), 0, 4);
            crc = Crc32C(crc, inode, 0x64, 4);
            crc = Crc32C(crc, inode, 0, inode.Length);
            BinaryPrimitives.WriteUInt16LittleEndian(inode.AsSpan(0x7C), (ushort)crc);
            if (hasHi) BinaryPrimitives.WriteUInt16LittleEndian(inode.AsSpan(0x82), (ushort)(crc >> 16));
        }

        /// <summary>The ext4 metadata_csum seed: s_checksum_seed with INCOMPAT_CSUM_SEED, else the crc32c of the uuid.</summary>
        internal static uint Ext4ChecksumSeed(byte[] sb)
        {
            return (BinaryPrimitives.ReadUInt32LittleEndian(sb.AsSpan(0x60)) & 0x2000) != 0 // INCOMPAT_CSUM_SEED
                ? BinaryPrimitives.ReadUInt32LittleEndian(sb.AsSpan(0x270))
                : Crc32C(~0u, sb, 0x68, 16);
        }

        private static byte[] Le32(uint value)
        {
            byte[] bytes = new byte[4];
            BinaryPrimitives.WriteUInt32LittleEndian(bytes, value);
            return bytes;
        }

        /// <summary>crc32c as ext4 and EROFS use it: the register updated from crc, no final xor.</summary>
        internal static uint Crc32C(uint crc, byte[] data, int offset, int count)
        {
            for (int i = 0; i < count; i++)
                crc = BitOperations.Crc32C(crc, data[offset + i]);
            return crc;
        }

        /// <summary>Looks up an EROFS regular file; the error is set when it is missing or not a file.</summary>
        private static ErofsInode LookupErofsFile(Target t, ErofsReader erofs, string path, out string error)
        {
            error = null;
            ErofsInode inode = ErofsDirectory.LookupPath(erofs, path);
            if (inode == null)
                error = "File not found: " + path + " in " + t.Partition;
            else if ((inode.Mode & 0xF000) == 0x4000)
                error = "Path is a directory, not a file: " + path;
            else if ((inode.Mode & 0xF000) != 0x8000)
                error = "Not a regular file: " + path;
            return error == null ? inode : null;
        }

        private static string ZeroErofs(Target t, string path)
        {
            using (ErofsReader erofs = t.OpenErofs())
            {
                string error;
                ErofsInode inode = LookupErofsFile(t, erofs, path, out error);
                List<ErofsData.RawMappedRange> ranges;
                if (inode == null || !ErofsData.TryGetRawMappedRanges(erofs, inode, out ranges, out error))
                    return inode == null ? error : error + " (" + t.Partition + ":" + path + ")";
                foreach (ErofsData.RawMappedRange r in ranges)
                {
                    if ((error = t.QueueZeros(r.PartitionOffset, r.Length, path)) != null)
                        return error;
                }
                t.Commit();
                return null;
            }
        }

        private static string PatchErofs(Target t, string path, byte[] data, bool zeroRemainder)
        {
            using (ErofsReader erofs = t.OpenErofs())
            {
                string error;
                ErofsInode inode = LookupErofsFile(t, erofs, path, out error);
                if (inode == null)
                    return error;
                if (data.Length > inode.Size)
                    return "Data of " + data.Length + " bytes is longer than " + path + " (" + inode.Size
                        + " bytes); use PatchErofsFileByAppendingToPadding to grow it.";

                if (inode.DataLayout == 1 || inode.DataLayout == 3)
                {
                    byte[] content = zeroRemainder ? new byte[inode.Size] : ErofsData.ReadInodeData(erofs, inode);
                    Buffer.BlockCopy(data, 0, content, 0, data.Length);
                    string writeError = null;
                    bool ok = ErofsData.TryPatchCompressedFile(erofs, inode, content, (offset, bytes) =>
                    {
                        if (writeError == null)
                            writeError = t.QueueBytes(offset, bytes, path);
                    }, out error);
                    if (!ok || writeError != null)
                        return ok ? writeError : error + " (" + t.Partition + ":" + path + ")";
                    t.Commit();
                    return null;
                }

                List<ErofsData.RawMappedRange> ranges;
                if (!ErofsData.TryGetRawMappedRanges(erofs, inode, out ranges, out error))
                    return error + " (" + t.Partition + ":" + path + ")";
                var fileRanges = ranges.Select(r => new FileRange { At = r.PartitionOffset, FileOffset = r.FileOffset, Length = r.Length });
                if ((error = t.QueueFileContent(fileRanges, data, zeroRemainder ? inode.Size : data.Length, true, path)) != null)
                    return error;
                t.Commit();
                return null;
            }
        }

        private static PatchResult AppendErofs(Target t, string path, byte[] data)
        {
            if (t.FileSystem != "erofs")
                return Fail("Appending to padding needs an EROFS partition; " + t.Partition + " is " + t.FileSystem + ".");

            ReaderCore.ErofsPartitionReader partition = t.Core.OpenErofsPartition(t.Super, t.Partition);
            using (ErofsReader erofs = new ErofsReader())
            {
                erofs.Open(partition);
                string error;
                ErofsInode inode = LookupErofsFile(t, erofs, path, out error);
                if (inode == null)
                    return Fail(error);

                int blksize = erofs.Sbi.Blksize;
                long start = (long)erofs.Sbi.Blocks * blksize;
                long needed = ((long)data.Length + blksize - 1) / blksize * blksize;
                long free = partition.Size - start;
                if (needed > free)
                    return Fail("Not enough padding after the EROFS filesystem in " + t.Partition + " for " + path
                        + ": needed " + needed + " bytes, " + Math.Max(0, free) + " free.");

                if ((error = t.QueueBytes(start, data, path)) != null || (error = t.QueueZeros(start + data.Length, needed - data.Length, path)) != null)
                    return Fail(error);

                // Flat plain inode at the new blocks: the version bit stays, data layout 0.
                long inodeOffset = ErofsData.GetInodeOff(erofs, inode);
                byte[] raw = partition.ReadAt(inodeOffset, inode.InodeISize);
                BinaryPrimitives.WriteUInt16LittleEndian(raw, (ushort)(BinaryPrimitives.ReadUInt16LittleEndian(raw) & ~0x000E));
                if (inode.InodeISize == 64)
                    BinaryPrimitives.WriteUInt64LittleEndian(raw.AsSpan(8), (ulong)data.Length);
                else
                    BinaryPrimitives.WriteUInt32LittleEndian(raw.AsSpan(8), (uint)data.Length);
                BinaryPrimitives.WriteUInt32LittleEndian(raw.AsSpan(16), erofs.Sbi.Blocks);

                // The superblock's block count covers the new blocks; Commit renews its checksum.
                byte[] blocks = Le32(checked((uint)(erofs.Sbi.Blocks + needed / blksize)));
                if ((error = t.QueueBytes(inodeOffset, raw, path)) != null || (error = t.QueueBytes(ErofsReader.SuperBlockOffset + 36, blocks, path)) != null)
                    return Fail(error);
                t.Commit();
                return Ok();
            }
        }

        private struct FileRange
        {
            public long At;         // image offset (ext4) or partition offset (EROFS)
            public long FileOffset;
            public int Length;
        }

        private struct PendingWrite
        {
            public long Offset;     // offset in the opened stream
            public byte[] Buffer;
            public int Index;
            public int Count;
        }

        /// <summary>
        /// One open partition: maps partition offsets through the super extents to image offsets,
        /// and image offsets through the top-level sparse map to stream offsets. Writes are queued
        /// and checked first, then Commit writes them all, so a refused write leaves the image as it was.
        /// </summary>
        private sealed class Target
        {
            private readonly PartitionExplorer.ExplorerContext _ctx;
            private readonly List<PendingWrite> _pending = new List<PendingWrite>();
            private long _lowestPartitionWrite = long.MaxValue;

            public Target(PartitionExplorer.ExplorerContext ctx, string partition, string fileSystem, List<ReaderCore.SuperExtentSegment> map)
            {
                _ctx = ctx;
                Partition = partition;
                FileSystem = fileSystem;
                Map = map;
            }

            public ReaderCore Core => _ctx.Core;
            public ReaderCore.SuperParsed Super => _ctx.Super;
            public string Partition { get; }
            public string FileSystem { get; }
            public List<ReaderCore.SuperExtentSegment> Map { get; }

            public ErofsReader OpenErofs()
            {
                ErofsReader erofs = new ErofsReader();
                erofs.Open(Core.OpenErofsPartition(Super, Partition));
                return erofs;
            }

            /// <summary>
            /// Queues a file's new content over its ranges: data where the file offset is below
            /// data.Length, zeros from there to end. Fails if data reaches past the ranges.
            /// </summary>
            public string QueueFileContent(IEnumerable<FileRange> ranges, byte[] data, long end, bool partitionOffsets, string path)
            {
                long covered = 0;
                foreach (FileRange r in ranges)
                {
                    long from = r.FileOffset;
                    long to = Math.Min(r.FileOffset + r.Length, end);
                    long dataTo = Math.Min(to, data.Length);
                    string error = null;
                    if (dataTo > from)
                    {
                        covered += dataTo - from;
                        if (partitionOffsets)
                            error = QueuePartitionWrite(r.At, data, (int)from, (int)(dataTo - from), path);
                        else if (!QueueImageWrite(r.At, data, (int)from, (int)(dataTo - from), out error))
                            error += " (" + path + ")";
                    }
                    long zeroFrom = Math.Max(from, data.Length);
                    if (error == null && to > zeroFrom)
                        error = partitionOffsets ? QueueZeros(r.At + (zeroFrom - from), to - zeroFrom, path) : QueueImageZeros(r.At + (zeroFrom - from), to - zeroFrom, path);
                    if (error != null)
                        return error;
                }
                return covered < data.Length ? "Data of " + data.Length + " bytes reaches past the blocks stored for " + path + "." : null;
            }

            public string QueueZeros(long partitionOffset, long length, string path)
            {
                for (long done = 0; done < length; done += ZeroPieceSize)
                {
                    string error = QueuePartitionWrite(partitionOffset + done, ZeroPiece, 0, (int)Math.Min(ZeroPieceSize, length - done), path);
                    if (error != null) return error;
                }
                return null;
            }

            private string QueueImageZeros(long imageOffset, long length, string path)
            {
                string error;
                for (long done = 0; done < length; done += ZeroPieceSize)
                {
                    if (!QueueImageWrite(imageOffset + done, ZeroPiece, 0, (int)Math.Min(ZeroPieceSize, length - done), out error))
                        return error + " (" + path + ")";
                }
                return null;
            }

            public string QueueBytes(long partitionOffset, byte[] bytes, string path) =>
                QueuePartitionWrite(partitionOffset, bytes, 0, bytes.Length, path);

            /// <summary>Maps a partition range through the super extents and queues it.</summary>
            public string QueuePartitionWrite(long partitionOffset, byte[] buffer, int index, int count, string path)
            {
                long pos = partitionOffset;
                long end = partitionOffset + count;
                if (end > ErofsReader.SuperBlockOffset)
                    _lowestPartitionWrite = Math.Min(_lowestPartitionWrite, partitionOffset);
                foreach (ReaderCore.SuperExtentSegment seg in Map)
                {
                    long segEnd = seg.LogicalStart + seg.Length;
                    if (pos >= end) break;
                    if (pos < seg.LogicalStart || pos >= segEnd) continue;
                    if (seg.TargetType != ReaderCore.LP_TARGET_TYPE_LINEAR)
                        return "Unsupported super extent target type for write mapping at partition offset 0x" + pos.ToString("X") + " (" + Partition + ":" + path + ")";

                    int take = (int)(Math.Min(end, segEnd) - pos);
                    string error;
                    if (!QueueImageWrite(seg.PhysicalStart + (pos - seg.LogicalStart), buffer, index + (int)(pos - partitionOffset), take, out error))
                        return error + " (" + Partition + ":" + path + ")";
                    pos += take;
                }
                return pos < end ? "Write at partition offset 0x" + pos.ToString("X") + " is outside partition " + Partition + " (" + path + ")" : null;
            }

            /// <summary>
            /// Queues bytes at an image offset. In a sparse image they go into RAW chunks at the
            /// chunk's data; zeros landing in DONT_CARE or a zero FILL are already there; anything
            /// else in a non-RAW chunk is refused.
            /// </summary>
            public bool QueueImageWrite(long imageOffset, byte[] buffer, int index, int count, out string error)
            {
                error = null;
                ReaderCore.Sparse sparse = Core.TopLevelSparse;
                if (sparse == null)
                {
                    _pending.Add(new PendingWrite { Offset = imageOffset, Buffer = buffer, Index = index, Count = count });
                    return true;
                }

                long blockSize = sparse.Header.BlkSz;
                long pos = imageOffset;
                long end = imageOffset + count;
                for (int i = ReaderCore.FindFirstOverlappingChunkIndex(sparse, pos); i < sparse.Chunks.Count && pos < end; i++)
                {
                    ReaderCore.Chunk c = sparse.Chunks[i];
                    long chunkEnd = c.LogicalStart + c.Blocks * blockSize;
                    if (chunkEnd <= pos || c.LogicalStart > pos) continue;

                    int take = (int)(Math.Min(end, chunkEnd) - pos);
                    int at = index + (int)(pos - imageOffset);
                    if (c.Type == ReaderCore.CHUNK_RAW)
                    {
                        _pending.Add(new PendingWrite { Offset = c.FileDataOffset + (pos - c.LogicalStart), Buffer = buffer, Index = at, Count = take });
                    }
                    else if (!((c.Type == ReaderCore.CHUNK_DONT_CARE || (c.Type == ReaderCore.CHUNK_FILL && c.FillValue == 0))
                        && IsZero(buffer, at, take)))
                    {
                        error = "Write at image offset 0x" + pos.ToString("X") + " lands in a non-RAW sparse chunk (type 0x" + c.Type.ToString("X4") + ")";
                        return false;
                    }
                    pos += take;
                }
                if (pos < end)
                    error = "Write at image offset 0x" + pos.ToString("X") + " is past the end of the sparse image";
                return error == null;
            }

            /// <summary>Drops the writes queued for a job that failed.</summary>
            public void Discard()
            {
                _pending.Clear();
                _lowestPartitionWrite = long.MaxValue;
            }

            /// <summary>
            /// Writes every queued range to the stream and flushes it. On EROFS with SB_CHKSUM, a
            /// write into [1024, blksize) is followed by the superblock's new checksum: crc32c over
            /// those bytes with the checksum field zeroed, seeded with ~0 and no final xor.
            /// </summary>
            public void Commit()
            {
                long lowest = _lowestPartitionWrite;
                WritePending();
                if (FileSystem != "erofs" || lowest == long.MaxValue)
                    return;

                ReaderCore.ErofsPartitionReader partition = Core.OpenErofsPartition(Super, Partition);
                byte[] head = partition.ReadAt(ErofsReader.SuperBlockOffset, 16);
                int blksize = 1 << head[12];
                if ((BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(8)) & 1) == 0 || lowest >= blksize)
                    return;
                byte[] sb = partition.ReadAt(ErofsReader.SuperBlockOffset, blksize - ErofsReader.SuperBlockOffset);
                Array.Clear(sb, 4, 4);
                string error = QueueBytes(ErofsReader.SuperBlockOffset + 4, Le32(Crc32C(~0u, sb, 0, sb.Length)), "superblock");
                if (error != null)
                    throw new IOException(error);
                WritePending();
            }

            private void WritePending()
            {
                Stream stream = _ctx.Stream;
                foreach (PendingWrite w in _pending)
                {
                    stream.Seek(w.Offset, SeekOrigin.Begin);
                    stream.Write(w.Buffer, w.Index, w.Count);
                }
                stream.Flush();
                Discard();
            }

            private static bool IsZero(byte[] buffer, int index, int count)
            {
                for (int i = index; i < index + count; i++)
                    if (buffer[i] != 0) return false;
                return true;
            }
        }
    }
}
