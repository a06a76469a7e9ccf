/*
 * Opens an Android super image, a set of sparse chunk files or a standalone partition image, and
 * lets callers list partitions, browse directories, read files, inspect EROFS file layout and
 * apply in-place patches. Each read operation opens a fresh ExplorerContext through OpenContext,
 * works on its ReaderCore and parsed metadata, and disposes the stream before returning, so
 * nothing stays open between calls. The filesystem of a partition is probed in the order EROFS,
 * F2FS, ext4, and that result picks which reader a call dispatches to. Write operations hand the
 * chunk paths or the single image path to SuperImageZeroPatcher. Static helpers turn user paths
 * into absolute, slash-separated form before any lookup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using SuperExt4Reader.Core.EROFS;

namespace SuperExt4Reader
{
    /// <summary>
    /// Works in one of two modes fixed at construction: a single image path, or an ordered list of
    /// chunk paths that together form one sparse image.
    /// </summary>
    public sealed class PartitionExplorer
    {
        /// <summary>
        /// Extent lengths in the metadata count sectors of this size, so an extent of 8 sectors is
        /// 8 * 512 = 4096 bytes.
        /// </summary>
        private const long SectorSize = 512;
        /// <summary>
        /// Stays null when built from a single image path; IsMultiChunk tests exactly this.
        /// </summary>
        private readonly string[] _chunkPaths;

        public PartitionExplorer(string imagePath)
        {
            ImagePath = imagePath;
        }

        /// <summary>
        /// Reached only through OpenMultiChunk, which rejects an empty array, so index 0 exists;
        /// the first chunk doubles as ImagePath.
        /// </summary>
        private PartitionExplorer(string[] sortedChunkPaths)
        {
            _chunkPaths = sortedChunkPaths;
            ImagePath = sortedChunkPaths[0];
        }

        /// <summary>Creates an explorer backed by multiple sparse chunks.</summary>
        public static PartitionExplorer OpenMultiChunk(string[] sortedPaths)
        {
            // Chunks are used in the order given and are not re-sorted here; every path must exist
            // now, but later opens can still fail if a file disappears.
            if (sortedPaths == null || sortedPaths.Length == 0)
                throw new ArgumentException("At least one chunk path is required.");
            foreach (string p in sortedPaths)
                if (!File.Exists(p))
                    throw new FileNotFoundException("Chunk file not found: " + p);
            return new PartitionExplorer(sortedPaths);
        }

        public bool IsMultiChunk => _chunkPaths != null;
        public string[] ChunkPaths => _chunkPaths;

        public string ImagePath { get; }

        public List<PartitionInfo> ListPartitions()
        {
            // FileShare.ReadWrite lets the image stay open elsewhere, including by a writer, while
            // it is listed.
            using (ExplorerContext ctx = OpenContext(FileAccess.Read, FileShare.ReadWrite))
            {
                // A standalone image yields exactly one entry, named after the synthetic partition
                // from OpenContext, with one extent.
                if (ctx.IsStandalone)
                {
                    string fs = DetectFileSystem(ctx.Core, ctx.Super, ctx.Super.Partitions[0].Name);
                    return new List<PartitionInfo>
                    {
                        new PartitionInfo
                        {
                            // The size comes from building a new standalone layout and multiplying
                            // its first extent's sector count by SectorSize.
                            Name = ctx.Super.Partitions[0].Name,
                            FileSystem = fs,
                            Size = ctx.Core.MakeStandaloneSuperParsed("_standalone_").Extents[0].NumSectors * SectorSize,
                            NumExtents = 1,
                            WritableMvp = fs == "ext4" || fs == "erofs",
                            Notes = "(standalone partition image)"
                        }
                    };
                }

                List<PartitionInfo> result = new List<PartitionInfo>();
                foreach (ReaderCore.Partition partition in ctx.Super.Partitions)
                {
                    // Names in the metadata table can carry trailing NUL padding; entries whose
                    // cleaned name is blank or that have no extents are left out of the result.
                    string name = CleanName(partition.Name);
                    if (string.IsNullOrWhiteSpace(name) || partition.NumExtents == 0) continue;

                    // Detection is done with the cleaned name, so a padded name still resolves to
                    // the same partition.
                    string fs = DetectFileSystem(ctx.Core, ctx.Super, name);
                    result.Add(new PartitionInfo
                    {
                        Name = name,
                        FileSystem = fs,
                        Size = GetPartitionSize(ctx.Super, partition),
                        NumExtents = partition.NumExtents,
                        WritableMvp = fs == "ext4" || fs == "erofs",
                        Notes = fs == "f2fs" ? "read/list MVP; zero-delete pending"
                            : fs == "erofs" ? "zero-delete supports compressed encoded ranges; parent dentry must be patchable"
                            : string.Empty
                    });
                }
                // Ordinal, case-insensitive sort makes the result independent of metadata table
                // order.
                result.Sort(delegate(PartitionInfo a, PartitionInfo b) { return string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase); });
                return result;
            }
        }

        public List<PartitionFsEntry> ListDirectory(string partitionName, string path)
        {
            // Normalizing first means every reader below receives an absolute path with no "." or
            // ".." parts.
            path = NormalizePath(path);
            using (ExplorerContext ctx = OpenContext(FileAccess.Read, FileShare.ReadWrite))
            {
                string fs = DetectFileSystem(ctx.Core, ctx.Super, partitionName);
                switch (fs)
                {
                    case "erofs":
                        return ListErofsDirectory(ctx.Core, ctx.Super, partitionName, path);
                    case "ext4":
                        var ext4 = ctx.Core.OpenPartition(ctx.Super, partitionName);
                        return ext4.ListDirectory(path);
                    case "f2fs":
                        var f2fs = ctx.Core.OpenF2fsPartition(ctx.Super, partitionName);
                        // A null listing from the F2FS reader is returned as an empty list.
                        return f2fs.ListDirectory(path) ?? new List<PartitionFsEntry>();
                    default:
                        throw new InvalidOperationException("Unsupported or unknown filesystem for browsing: " + fs);
                }
            }
        }

        public byte[] ReadFile(string partitionName, string path)
        {
            path = NormalizePath(path);
            using (ExplorerContext ctx = OpenContext(FileAccess.Read, FileShare.ReadWrite))
            {
                string fs = DetectFileSystem(ctx.Core, ctx.Super, partitionName);
                switch (fs)
                {
                    case "erofs":
                        ReaderCore.ErofsPartitionReader erofs = ctx.Core.OpenErofsPartition(ctx.Super, partitionName);
                        return erofs.ReadFileAsBytes(path);

                    case "ext4":
                        var ext4 = ctx.Core.OpenPartition(ctx.Super, partitionName);
                        return ext4.ReadFileAsBytes(path);

                    case "f2fs":
                        var f2fs = ctx.Core.OpenF2fsPartition(ctx.Super, partitionName);
                        // Unlike the EROFS and ext4 readers, the F2FS reader gets the path without
                        // its leading slash, so "/etc/hosts" becomes "etc/hosts".
                        return f2fs.ReadFileAsBytes(path.TrimStart('/'));

                    default:
                        throw new InvalidOperationException("Unsupported or unknown filesystem for read: " + fs);
                }
            }
        }

        public PartitionFsEntry GetEntryInfo(string partitionName, string path)
        {
            path = NormalizePath(path);
            // The root is answered without listing anything; DetectFileSystem here opens its own
            // context.
            if (path == "/")
                return new PartitionFsEntry { Name = "/", FullPath = "/", IsDirectory = true, FileSystem = DetectFileSystem(partitionName) };

            // Other paths are found by listing the parent and matching the last component
            // case-sensitively; a missing name gives null, while a missing parent can throw from
            // ListDirectory.
            string parent = GetParentPath(path);
            string name = PathFileName(path);
            return ListDirectory(partitionName, parent).FirstOrDefault(e => string.Equals(e.Name, name, StringComparison.Ordinal));
        }

        public PartitionFileLayoutInfo GetFileLayoutInfo(string partitionName, string path)
        {
            path = NormalizePath(path);
            using (ExplorerContext ctx = OpenContext(FileAccess.Read, FileShare.ReadWrite))
            {
                string fs = DetectFileSystem(ctx.Core, ctx.Super, partitionName);
                // Non-EROFS partitions get a fixed answer without looking up the path: ext4 is
                // reported patchable in place, F2FS and unknown are not.
                if (fs != "erofs")
                {
                    return new PartitionFileLayoutInfo
                    {
                        FileSystem = fs,
                        Layout = fs,
                        IsCompressed = false,
                        Compression = "none",
                        InPlacePatchSupported = fs == "ext4",
                        Notes = fs == "f2fs" ? "F2FS write mapping is not implemented." : string.Empty
                    };
                }

                ReaderCore.ErofsPartitionReader reader = ctx.Core.OpenErofsPartition(ctx.Super, partitionName);
                using (ErofsReader erofs = new ErofsReader())
                {
                    erofs.Open(reader);
                    ErofsInode inode = ErofsDirectory.LookupPath(erofs, path);
                    // A missing path returns null here, whereas ListErofsDirectory throws for a
                    // missing directory.
                    if (inode == null)
                        return null;

                    // Layouts 1 and 3 are the two compressed forms named by FormatErofsLayout.
                    bool compressed = inode.DataLayout == 3 || inode.DataLayout == 1;
                    string compression = "none";
                    bool supported = true;
                    string notes = string.Empty;
                    if (compressed)
                    {
                        compression = FormatErofsCompression(inode);
                        // Compression counts as supported only when both algorithm slots are
                        // accepted by IsSupportedErofsAlgorithm, the second slot also passing when
                        // it is 0.
                        supported = IsSupportedErofsCompression(inode);
                        notes = supported
                            ? "Compressed EROFS: patching requires full pcluster recompression and must fit the original physical slots."
                            : "Compressed EROFS uses an unsupported algorithm for in-place recompression.";

                        string safetyError;
                        // The safety check runs only for supported algorithms; when it fails its
                        // message replaces the notes and patching is reported unsupported.
                        if (supported && !ErofsData.ValidateCompressedPatchSafety(erofs, inode, out safetyError))
                        {
                            supported = false;
                            notes = safetyError;
                        }
                    }

                    // InPlacePatchSafe mirrors the final supported flag.
                    return new PartitionFileLayoutInfo
                    {
                        FileSystem = "erofs",
                        Layout = FormatErofsLayout(inode.DataLayout),
                        IsCompressed = compressed,
                        Compression = compression,
                        InPlacePatchSupported = supported,
                        InPlacePatchSafe = supported,
                        Notes = notes
                    };
                }
            }
        }

        /// <summary>
        /// Convenience overload that opens and disposes its own context for a single detection.
        /// </summary>
        public string DetectFileSystem(string partitionName)
        {
            using (ExplorerContext ctx = OpenContext(FileAccess.Read, FileShare.ReadWrite))
                return DetectFileSystem(ctx.Core, ctx.Super, partitionName);
        }

        public SuperImageZeroPatcher.PatchResult ZeroFile(string partitionName, string path)
        {
            // With chunks, zeroing goes through PatchExistingFile with no data and zeroRemainder
            // set; a single image uses ZeroFileContent.
            if (IsMultiChunk)
                return SuperImageZeroPatcher.PatchExistingFile(_chunkPaths, partitionName, NormalizePath(path), null, true);
            return SuperImageZeroPatcher.ZeroFileContent(ImagePath, partitionName, NormalizePath(path));
        }

        public SuperImageZeroPatcher.PatchResult ZeroPathRecursive(string partitionName, string path)
        {
            if (IsMultiChunk)
                return SuperImageZeroPatcher.ZeroPathRecursive(_chunkPaths, partitionName, NormalizePath(path));
            return SuperImageZeroPatcher.ZeroPathRecursive(ImagePath, partitionName, NormalizePath(path));
        }

        public SuperImageZeroPatcher.PatchResult PatchText(string partitionName, string path, string text, bool zeroRemainder)
        {
            // Null text is treated as empty; Encoding.UTF8.GetBytes writes no byte-order mark.
            return PatchBytes(partitionName, path, Encoding.UTF8.GetBytes(text ?? string.Empty), zeroRemainder);
        }

        public SuperImageZeroPatcher.PatchResult PatchBytes(string partitionName, string path, byte[] data, bool zeroRemainder)
        {
            if (IsMultiChunk)
                return SuperImageZeroPatcher.PatchExistingFile(_chunkPaths, partitionName, NormalizePath(path), data, zeroRemainder);
            return SuperImageZeroPatcher.PatchExistingFile(ImagePath, partitionName, NormalizePath(path), data, zeroRemainder);
        }

        public SuperImageZeroPatcher.PatchResult PatchErofsFileByAppendingToPadding(string partitionName, string path, byte[] data)
        {
            if (IsMultiChunk)
                return SuperImageZeroPatcher.PatchErofsFileByAppendingToPadding(_chunkPaths, partitionName, NormalizePath(path), data);
            return SuperImageZeroPatcher.PatchErofsFileByAppendingToPadding(ImagePath, partitionName, NormalizePath(path), data);
        }

        public void ExtractFile(string partitionName, string path, string outputPath)
        {
            // The whole file is read into memory before anything is written; a null result becomes
            // FileNotFoundException.
            byte[] data = ReadFile(partitionName, path);
            if (data == null)
                throw new FileNotFoundException("File not found or unsupported: " + path);

            // Relative output paths are resolved against the current directory so their parent
            // folder can be created first.
            string parent = Path.GetDirectoryName(Path.GetFullPath(outputPath));
            if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
            File.WriteAllBytes(outputPath, data);
        }

        /// <summary>Finds directories by name anywhere on the partition (case-insensitive). Skips descending into matches.</summary>
        public List<string> FindDirectoriesByName(string partitionName, ICollection<string> targetNames)
        {
            // Breadth-first walk from the root; every ListDirectory call opens the image again, so
            // cost grows with the number of directories visited.
            List<string> results = new List<string>();
            Queue<string> queue = new Queue<string>();
            HashSet<string> visited = new HashSet<string>(StringComparer.Ordinal);
            // Visited paths are compared ordinally on FullPath so each directory is listed at most
            // once.
            queue.Enqueue("/");
            visited.Add("/");

            while (queue.Count > 0)
            {
                string dir = queue.Dequeue();
                List<PartitionFsEntry> entries;
                try
                {
                    entries = ListDirectory(partitionName, dir);
                }
                catch
                {
                    // A directory that cannot be listed is skipped silently, and the walk goes on
                    // with the rest of the queue.
                    continue;
                }

                foreach (PartitionFsEntry entry in entries)
                {
                    if (!entry.IsDirectory) continue;
                    // Skipping "." and ".." keeps the walk from re-entering the current or parent
                    // directory.
                    if (entry.Name == "." || entry.Name == "..") continue;

                    string full = entry.FullPath;
                    if (!visited.Add(full)) continue;

                    bool matched = false;
                    // Target names match case-insensitively; an empty target collection matches
                    // nothing, so the whole tree is walked.
                    foreach (string target in targetNames)
                    {
                        if (string.Equals(target, entry.Name, StringComparison.OrdinalIgnoreCase))
                        {
                            matched = true;
                            break;
                        }
                    }

                    // A matched directory is recorded but never queued, so matches nested inside
                    // it are not reported.
                    if (matched)
                        results.Add(full);
                    else
                        queue.Enqueue(full);
                }
            }
            return results;
        }

        /// <summary>
        /// The caller owns the returned context and must dispose it; on any failure the stream is
        /// closed here before the exception propagates.
        /// </summary>
        internal ExplorerContext OpenContext(FileAccess access, FileShare share)
        {
            if (IsMultiChunk)
                return OpenMultiChunkContext(access);

            // A blank or missing image path fails before any stream is opened.
            if (string.IsNullOrWhiteSpace(ImagePath) || !File.Exists(ImagePath))
                throw new FileNotFoundException("Image not found", ImagePath);

            FileStream fs = new FileStream(ImagePath, FileMode.Open, access, share);
            try
            {
                ReaderCore core = new ReaderCore(fs);
                ulong origSize;
                // Sparse detection runs before any metadata read; its size output is not used
                // here.
                core.TryDetectSparse(out origSize);

                ReaderCore.SuperParsed super;
                // Super metadata is preferred; only when it cannot be read is the image probed as
                // a standalone partition.
                if (core.TryReadSuperMetadata(out super))
                    return new ExplorerContext(fs, core, super);

                ReaderCore.SuperParsed standalone = core.MakeStandaloneSuperParsed("_standalone_");
                string verifyError;
                // Standalone probes run in the order EROFS, F2FS, ext4 and stop at the first that
                // succeeds.
                if (core.IsPartitionErofs(standalone, "_standalone_", out verifyError) ||
                    core.IsPartitionF2fs(standalone, "_standalone_", out verifyError) ||
                    TryOpenExt4Standalone(core))
                {
                    return new ExplorerContext(fs, core, standalone, true);
                }

                throw new InvalidDataException("Could not parse Android super metadata/liblp tables, and the image does not appear to be a standalone ext4/EROFS/F2FS partition.");
            }
            catch
            {
                // The stream belongs to the context only once one is returned, so every failure
                // path disposes it here.
                fs.Dispose();
                throw;
            }
        }

        private ExplorerContext OpenMultiChunkContext(FileAccess access)
        {
            // Read access opens the chunks read-only; any other access opens them read-write.
            MultiChunkSparseStream ms = access == FileAccess.Read
                ? MultiChunkSparseStream.OpenRead(_chunkPaths)
                : MultiChunkSparseStream.OpenReadWrite(_chunkPaths);
            try
            {
                // The unified sparse map is built from all chunks and handed to the core after
                // TryDetectSparse, so it is the last map the core receives.
                ReaderCore.Sparse unified = ms.BuildUnifiedSparse();
                ReaderCore core = new ReaderCore(ms);

                ulong origSize;
                core.TryDetectSparse(out origSize);
                core.UsePrebuiltSparse(unified);

                ReaderCore.SuperParsed super;
                if (core.TryReadSuperMetadata(out super))
                    return new ExplorerContext(ms, core, super);

                // Unlike the single-image path, a chunk set without super metadata is treated as
                // standalone without probing its filesystem.
                ReaderCore.SuperParsed standalone = core.MakeStandaloneSuperParsed("_standalone_");
                return new ExplorerContext(ms, core, standalone, true);
            }
            catch
            {
                ms.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Any exception from OpenExt4Partition is taken to mean the image is not ext4.
        /// </summary>
        private static bool TryOpenExt4Standalone(ReaderCore core)
        {
            try
            {
                core.OpenExt4Partition();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// EROFS and F2FS are recognized by their probes, ext4 only by OpenPartition not throwing;
        /// probe errors are discarded and "unknown" is returned when all three fail.
        /// </summary>
        internal static string DetectFileSystem(ReaderCore core, ReaderCore.SuperParsed super, string partitionName)
        {
            string error;
            if (core.IsPartitionErofs(super, partitionName, out error)) return "erofs";
            if (core.IsPartitionF2fs(super, partitionName, out error)) return "f2fs";
            try
            {
                core.OpenPartition(super, partitionName);
                return "ext4";
            }
            catch
            {
                return "unknown";
            }
        }

        private static List<PartitionFsEntry> ListErofsDirectory(ReaderCore core, ReaderCore.SuperParsed super, string partitionName, string path)
        {
            List<PartitionFsEntry> entries = new List<PartitionFsEntry>();
            ReaderCore.ErofsPartitionReader reader = core.OpenErofsPartition(super, partitionName);

            using (ErofsReader erofs = new ErofsReader())
            {
                erofs.Open(reader);
                ErofsInode dir = ErofsDirectory.LookupPath(erofs, path);
                if (dir == null) throw new FileNotFoundException("Directory not found: " + path);
                // The mask 0xF000 keeps the file-type bits of the mode; 0x4000 marks a directory,
                // 0x8000 a regular file and 0xA000 a symbolic link.
                if ((dir.Mode & 0xF000) != 0x4000) throw new InvalidOperationException("Path is not a directory: " + path);

                foreach (ValueTuple<string, ulong> kv in ErofsDirectory.IterateDir(erofs, dir))
                {
                    // Entries pointing at inode 0, or at an inode that cannot be read, are left
                    // out of the listing.
                    if (kv.Item2 == 0) continue;
                    ErofsInode ino = erofs.ReadInode(kv.Item2);
                    if (ino == null) continue;

                    int mode = ino.Mode & 0xF000;
                    entries.Add(new PartitionFsEntry
                    {
                        Name = kv.Item1,
                        FullPath = CombineFsPath(path, kv.Item1),
                        Inode = kv.Item2,
                        Size = ino.Size,
                        IsDirectory = mode == 0x4000,
                        IsRegularFile = mode == 0x8000,
                        IsSymlink = mode == 0xA000,
                        FileSystem = "erofs"
                    });
                }
            }

            // Listings are shown with directories first, then by case-insensitive name.
            entries.Sort(PartitionFsEntry.CompareForDisplay);
            return entries;
        }

        private static long GetPartitionSize(ReaderCore.SuperParsed super, ReaderCore.Partition partition)
        {
            long total = 0;
            for (uint i = 0; i < partition.NumExtents; i++)
            {
                // Extents are consecutive from FirstExtentIndex, e.g. index 3 with 2 extents sums
                // extents 3 and 4; indices outside the table are skipped, and index or size
                // overflow throws OverflowException.
                int idx = checked((int)(partition.FirstExtentIndex + i));
                if (idx >= 0 && idx < super.Extents.Count)
                    total += checked(super.Extents[idx].NumSectors * SectorSize);
            }
            return total;
        }

        /// <summary>
        /// Resolves "." and ".." textually; for example "a\b/./../c/" becomes "/a/c", ".." at the
        /// root is dropped, and null or blank input gives "/".
        /// </summary>
        public static string NormalizePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return "/";
            path = path.Replace('\\', '/').Trim();
            if (!path.StartsWith("/")) path = "/" + path;

            List<string> stack = new List<string>();
            foreach (string part in path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (part == ".") continue;
                if (part == "..")
                {
                    if (stack.Count > 0) stack.RemoveAt(stack.Count - 1);
                    continue;
                }
                stack.Add(part);
            }

            return "/" + string.Join("/", stack);
        }

        public static string ResolvePath(string currentDirectory, string inputPath)
        {
            // Blank input returns the normalized current directory and absolute input ignores it;
            // otherwise "/system" plus "../vendor" normalizes to "/vendor".
            if (string.IsNullOrWhiteSpace(inputPath)) return NormalizePath(currentDirectory);
            inputPath = inputPath.Replace('\\', '/').Trim();
            if (inputPath.StartsWith("/")) return NormalizePath(inputPath);
            string baseDir = currentDirectory == "/" ? "/" : currentDirectory.TrimEnd('/') + "/";
            return NormalizePath(baseDir + inputPath);
        }

        public static string CombineFsPath(string parent, string name)
        {
            // No normalization happens here; an empty or root parent gives "/name", and a trailing
            // slash on the parent is not doubled.
            if (string.IsNullOrEmpty(parent) || parent == "/") return "/" + name;
            return parent.TrimEnd('/') + "/" + name;
        }

        /// <summary>
        /// "/a/b" gives "/a"; "/a" has its only slash at index 0 and so gives "/".
        /// </summary>
        private static string GetParentPath(string path)
        {
            path = NormalizePath(path);
            if (path == "/") return "/";
            int idx = path.LastIndexOf('/');
            if (idx > 0) return path.Substring(0, idx);
            return "/";
        }

        /// <summary>
        /// Returns the last component, e.g. "/a/b" gives "b"; the root returns "/".
        /// </summary>
        private static string PathFileName(string path)
        {
            path = NormalizePath(path);
            if (path == "/") return "/";
            int idx = path.LastIndexOf('/');
            if (idx >= 0) return path.Substring(idx + 1);
            return path;
        }

        private static string CleanName(string value)
        {
            return (value ?? string.Empty).TrimEnd('\0').Trim();
        }

        /// <summary>
        /// Unrecognized layout numbers are shown as "layout_" plus the number.
        /// </summary>
        private static string FormatErofsLayout(int layout)
        {
            switch (layout)
            {
                case 0: return "flat_plain";
                case 1: return "compressed_full";
                case 2: return "flat_inline";
                case 3: return "compressed_compact";
                case 4: return "chunk_based";
                default: return "layout_" + layout;
            }
        }

        private static string FormatErofsCompression(ErofsInode inode)
        {
            if (inode == null) return "unknown";
            // ZAlgorithmType holds a head and a trailing algorithm code; a trailing code of 0 is
            // left out, so codes 2 and 0 give "deflate" while 0 and 3 give "lz4/zstd".
            string head = FormatErofsAlgorithm(inode.ZAlgorithmType[0]);
            string trailing = FormatErofsAlgorithm(inode.ZAlgorithmType[1]);
            return inode.ZAlgorithmType[1] == 0 ? head : head + "/" + trailing;
        }

        private static bool IsSupportedErofsCompression(ErofsInode inode)
        {
            if (inode == null) return false;
            return IsSupportedErofsAlgorithm(inode.ZAlgorithmType[0])
                && (inode.ZAlgorithmType[1] == 0 || IsSupportedErofsAlgorithm(inode.ZAlgorithmType[1]));
        }

        /// <summary>
        /// Only code 0, which FormatErofsAlgorithm names "lz4", is accepted.
        /// </summary>
        private static bool IsSupportedErofsAlgorithm(byte algorithm)
        {
            return algorithm == 0;
        }

        private static string FormatErofsAlgorithm(byte algorithm)
        {
            switch (algorithm)
            {
                case 0: return "lz4";
                case 1: return "lzma";
                case 2: return "deflate";
                case 3: return "zstd";
                default: return "algorithm_" + algorithm;
            }
        }

        /// <summary>
        /// Owns the stream it wraps: Dispose closes that stream only, while Core and Super are
        /// exposed for the duration of one operation.
        /// </summary>
        internal sealed class ExplorerContext : IDisposable
        {
            private readonly Stream _stream;
            public ExplorerContext(Stream stream, ReaderCore core, ReaderCore.SuperParsed super, bool isStandalone = false)
            {
                _stream = stream;
                Core = core;
                Super = super;
                IsStandalone = isStandalone;
            }

            public ReaderCore Core { get; }
            public ReaderCore.SuperParsed Super { get; }
            public bool IsStandalone { get; }
            public Stream Stream => _stream;
            public void Dispose() { _stream.Dispose(); }
        }
    }

    /// <summary>
    /// Row produced by ListPartitions; WritableMvp is set only for ext4 and EROFS partitions.
    /// </summary>
    public sealed class PartitionInfo
    {
        public string Name { get; set; }
        public string FileSystem { get; set; }
        public long Size { get; set; }
        public uint NumExtents { get; set; }
        public bool WritableMvp { get; set; }
        public string Notes { get; set; }
    }

    public sealed class PartitionFsEntry
    {
        public string Name { get; set; }
        public string FullPath { get; set; }
        public string FileSystem { get; set; }
        public ulong Inode { get; set; }
        public long Size { get; set; }
        public bool IsDirectory { get; set; }
        public bool IsRegularFile { get; set; }
        public bool IsSymlink { get; set; }

        /// <summary>
        /// When several flags are set, directory wins over symlink and symlink over regular file.
        /// </summary>
        public string TypeLabel
        {
            get
            {
                if (IsDirectory) return "dir";
                if (IsSymlink) return "lnk";
                if (IsRegularFile) return "file";
                return "other";
            }
        }

        /// <summary>
        /// Nulls sort first, then directories before everything else, then names compared ordinally
        /// ignoring case.
        /// </summary>
        public static int CompareForDisplay(PartitionFsEntry left, PartitionFsEntry right)
        {
            if (left == null && right == null) return 0;
            if (left == null) return -1;
            if (right == null) return 1;
            if (left.IsDirectory != right.IsDirectory) return left.IsDirectory ? -1 : 1;
            return string.Compare(left.Name, right.Name, StringComparison.OrdinalIgnoreCase);
        }
    }

    public sealed class PartitionFileLayoutInfo
    {
        public string FileSystem { get; set; }
        public string Layout { get; set; }
        public bool IsCompressed { get; set; }
        public string Compression { get; set; }
        public bool InPlacePatchSupported { get; set; }
        /// <summary>
        /// Defaults to true; GetFileLayoutInfo sets it only in the EROFS branch, so other
        /// filesystems report true.
        /// </summary>
        public bool InPlacePatchSafe { get; set; } = true;
        public string Notes { get; set; }
    }
}
