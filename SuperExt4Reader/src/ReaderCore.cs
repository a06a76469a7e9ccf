/*
 * Reads disk images that may be wrapped in a sparse format, and exposes one logical byte view that
 * every other reader goes through. The sparse wrapper is looked for at the start of the stream or
 * at a second fixed offset, and its chunk map is expanded on demand. On that view the code parses
 * dynamic-partition metadata into partition, extent, group and block-device tables, or builds a
 * one-partition table for a plain image. The ext4, EROFS and F2FS partition readers turn
 * partition-relative offsets into logical offsets through those extents, and a partition may hold
 * a nested sparse image that is read through the outer one. TryDetectSparse or UsePrebuiltSparse
 * must run first for a sparse image, because every read picks raw or expanded bytes by whether the
 * shared sparse field is set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using SuperExt4Reader.Core.EROFS;
using SuperExt4Reader.Core.F2FS;

namespace SuperExt4Reader
{
    public class ReaderCore
    {
        /// <summary>
        /// Compared against the first field of a SparseHeader read at offset 0 and then at the
        /// fallback offset, to tell a sparse image from a raw one.
        /// </summary>
        const uint SPARSE_MAGIC = 0xED26FF3A;

        // Chunk types
        internal const ushort CHUNK_RAW = 0xCAC1;
        /// <summary>
        /// Chunk type values are compared against the first little-endian 16-bit word of each chunk
        /// header in ParseSparse and FillBuffer.
        /// </summary>
        internal const ushort CHUNK_FILL = 0xCAC2;
        internal const ushort CHUNK_DONT_CARE = 0xCAC3;
        /// <summary>
        /// CRC32 chunks hold a checksum only. They advance the file position but cover no logical
        /// bytes, so a read never selects them.
        /// </summary>
        const ushort CHUNK_CRC32 = 0xCAC4;

        /// <summary>
        /// The ext4 superblock magic is checked at byte 0x38 of the superblock, and the extent
        /// magic at byte 0 of every extent-tree node and of an inode's i_block area.
        /// </summary>
        internal const ushort EXT4_MAGIC = 0xEF53;
        internal const ushort EXT4_EXTENT_MAGIC = 0xF30A;

        /// <summary>
        /// These are the POSIX file-type bits of an inode's i_mode. The mode is masked with
        /// EXT4_MODE_MASK first and then compared with the regular-file or directory value.
        /// </summary>
        internal const uint EXT4_FILE_MODE = 0x8000;
        internal const uint EXT4_DIR_MODE = 0x4000;
        internal const uint EXT4_MODE_MASK = 0xF000;

        /// <summary>
        /// Each magic is compared with the first little-endian 32-bit word of the superblock its
        /// reader fetches.
        /// </summary>
        const uint EROFS_SUPER_MAGIC_V1 = 0xE0F5E1E2;
        const uint F2FS_SUPER_MAGIC = 0xF2F52010;

        /// <summary>
        /// Every dynamic-partition size and location is counted in 512-byte sectors, and this
        /// constant turns them into byte offsets.
        /// </summary>
        const long SUPER_SECTOR_BYTES = 512L;
        /// <summary>
        /// The metadata magics are checked in TryReadSuperMetadata and TryReadHeaderAt. The offset
        /// constant is where the primary metadata header is looked for in the logical view.
        /// </summary>
        const uint SUPER_METADATA_GEOMETRY_MAGIC = 0x616C4467;
        const uint SUPER_METADATA_HEADER_MAGIC = 0x414C5030;
        const ushort LP_METADATA_MINOR_V2 = 2;
        internal const uint LP_TARGET_TYPE_LINEAR = 0;
        const long SUPER_METADATA_OFFSET = 12288L;

        /// <summary>
        /// This header is packed with no padding, so it marshals to 28 bytes in field order.
        /// FileHdrSz and ChnkHdrSz set the strides ParseSparse uses, which lets larger headers be
        /// skipped instead of misread.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct SparseHeader
        {
            public uint Magic;
            public ushort MajorVersion;
            public ushort MinorVersion;
            public ushort FileHdrSz;
            public ushort ChnkHdrSz;
            public uint BlkSz;
            public uint TotalBlks;
            public uint TotalChunks;
            public uint Csum;
        }

        /// <summary>
        /// One parsed sparse layer. BaseOffset is where its header starts. Chunks lists the chunks
        /// in file order, so their LogicalStart values rise and give the sorted order that
        /// FindFirstOverlappingChunkIndex relies on.
        /// </summary>
        public class Sparse
        {
            public SparseHeader Header;
            public long BaseOffset;
            public List<Chunk> Chunks = new List<Chunk>();
        }

        /// <summary>
        /// FileDataOffset is the first byte after the chunk header, counted in whatever space the
        /// layer was read from: the raw stream for the top-level image, or the top-level logical
        /// view for a nested one. LogicalStart is the expanded offset at which the chunk begins.
        /// </summary>
        public struct Chunk
        {
            public ushort Type;
            public uint Blocks;
            public uint TotalSize;
            public long FileDataOffset;
            public long LogicalStart;
            public uint FillValue;
        }

        /// <summary>
        /// These values are decoded from the 1024-byte ext4 superblock by ParseSuperBlock.
        /// </summary>
        public class Ext4Super
        {
            public uint BlockSize;
            public uint InodesPerGroup;
            public uint BlocksPerGroup;
            public uint FirstDataBlock;
            public ushort InodeSize;
            public string VolumeName;
            /// <summary>
            /// The whole superblock is kept so that later lookups, such as the descriptor size in
            /// GetInodeLogicalOffset, can read fields that were not copied out.
            /// </summary>
            public byte[] Raw;
            public ushort State;
            public uint Flags;
            public uint FeatureRoCompat;
            public uint FreeBlocksCount;
            public uint FreeInodesCount;
        }

        public class Ext4GroupDescriptor
        {
            public ulong BlockBitmapBlock;
            public ulong InodeBitmapBlock;
            public ulong InodeTableBlock;
            public ushort FreeBlocksCount;
            public ushort FreeInodesCount;
            public ushort UsedDirsCount;
        }

        // ==========================================
        // Super partition structures
        // ==========================================
        public class SuperParsed
        {
            /// <summary>
            /// Geo and Hdr stay default when the object comes from MakeStandaloneSuperParsed.
            /// HeaderBaseOffset is the metadata copy that passed validation, and every table offset
            /// is measured from it plus HeaderSize.
            /// </summary>
            public Geometry Geo;
            public HeaderV10 Hdr;
            public long HeaderBaseOffset;
            public List<Partition> Partitions = new List<Partition>();
            public List<Extent> Extents = new List<Extent>();
            public List<Group> Groups = new List<Group>();
            public List<BlockDevice> BlockDevices = new List<BlockDevice>();
        }

        /// <summary>
        /// With Pack = 1 and a 32-byte checksum array this marshals to 52 bytes.
        /// TryReadSuperMetadata rejects the geometry unless StructSize equals that size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct Geometry
        {
            public uint Magic;
            public uint StructSize;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public byte[] Csum;
            public uint MaxSize;
            public uint SlotCount;
            public uint LogicalBlockSize;
        }

        /// <summary>
        /// Offset is relative to the end of the metadata header. NumEntries times EntrySize must
        /// fit inside the header's TablesSize.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct TableDesc
        {
            public uint Offset;
            public uint NumEntries;
            public uint EntrySize;
        }

        /// <summary>
        /// This header marshals to 128 bytes. TryReadHeaderAt requires HeaderSize to be at least
        /// that, and ReadTable places the tables HeaderSize bytes after the header start.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct HeaderV10
        {
            public uint Magic;
            public ushort Major;
            public ushort Minor;
            public uint HeaderSize;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public byte[] HeaderChecksum;
            public uint TablesSize;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public byte[] TablesChecksum;
            public TableDesc Partitions;
            public TableDesc Extents;
            public TableDesc Groups;
            public TableDesc BlockDevices;
        }

        /// <summary>
        /// Name is a fixed 36-byte field. Lookups trim trailing NUL characters and compare ignoring
        /// case. FirstExtentIndex and NumExtents select a contiguous run of the Extents table.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct Partition
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 36)]
            public string Name;
            public uint Attributes;
            public uint FirstExtentIndex;
            public uint NumExtents;
            public uint GroupIndex;
        }

        /// <summary>
        /// NumSectors is the extent's length and TargetData its start, both in 512-byte sectors.
        /// Only LP_TARGET_TYPE_LINEAR extents are read from the image; any other target type reads
        /// as zeroes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct Extent
        {
            public long NumSectors;
            public uint TargetType;
            public long TargetData;
            public uint TargetSource;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct Group
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 36)]
            public string Name;
            public uint Flags;
            public long MaxSize;
        }

        /// <summary>
        /// Block-device entries are parsed and stored, but ExtentToFileOffset does not use them for
        /// offsets.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct BlockDevice
        {
            public long FirstLogicalSector;
            public uint Alignment;
            public uint AlignmentOffset;
            public long Size;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 36)]
            public string PartitionName;
            public uint Flags;
        }

        /// <summary>
        /// _sparse is set by TryDetectSparse or UsePrebuiltSparse. Every logical read checks it to
        /// choose the expanded view over raw stream offsets.
        /// </summary>
        private readonly Stream _stream;
        private Sparse _sparse;  // Optional: sparse layer if this is a sparse image

        /// <summary>The top-level image's sparse map, or null for a raw image.</summary>
        internal Sparse TopLevelSparse => _sparse;

        /// <summary>
        /// The stream has to support Seek and Length, because ReadAt seeks to absolute offsets and
        /// LogicalLength reads Length when there is no sparse layer.
        /// </summary>
        public ReaderCore(Stream stream)
        {
            if (stream == null) throw new ArgumentNullException(nameof(stream));
            _stream = stream;
        }

        /// <summary>
        /// Stream.Read may return fewer bytes than asked, so this loops until count bytes are in. A
        /// zero-byte read before then throws EndOfStreamException instead of returning a short
        /// buffer. For example, asking for 100 bytes at 950 of a 1000-byte stream throws.
        /// </summary>
        public byte[] ReadAt(long offset, int count)
        {
            var buf = new byte[count];
            _stream.Seek(offset, SeekOrigin.Begin);
            int total = 0;
            while (total < count)
            {
                int read = _stream.Read(buf, total, count - total);
                if (read == 0) throw new EndOfStreamException();
                total += read;
            }
            return buf;
        }

        /// <summary>
        /// Reads exactly the marshalled size of T from the raw stream, ignoring any sparse layer,
        /// and converts it with BytesToStruct.
        /// </summary>
        T ReadStruct<T>(long offset) where T : struct
        {
            int size = Marshal.SizeOf(typeof(T));
            return BytesToStruct<T>(ReadAt(offset, size));
        }

        /// <summary>
        /// The array is pinned so its address stays fixed while PtrToStructure copies from it, and
        /// it is released in finally even if marshalling throws. data must hold at least the
        /// marshalled size of T.
        /// </summary>
        static T BytesToStruct<T>(byte[] data) where T : struct
        {
            var handle = GCHandle.Alloc(data, GCHandleType.Pinned);
            try
            {
                return (T)Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(T));
            }
            finally
            {
                handle.Free();
            }
        }

        /// <summary>
        /// These decode little-endian values byte by byte, so the result does not depend on the
        /// host's byte order.
        /// </summary>
        static ushort Le16(byte[] b, int offset) => (ushort)(b[offset] | (b[offset + 1] << 8));
        static uint Le32(byte[] b, int offset) => (uint)(b[offset] | (b[offset + 1] << 8) | (b[offset + 2] << 16) | (b[offset + 3] << 24));

        /// <summary>
        /// The header is first looked for at stream offset 0. If the magic is absent there, it is
        /// looked for at 16448 before giving up. On success the layer becomes the shared _sparse,
        /// so every later logical read expands through it.
        /// </summary>
        public bool TryDetectSparse(out ulong logicalSize)
        {
            logicalSize = 0;
            var hdr = ReadStruct<SparseHeader>(0);
            long baseOff = 0;
            if (hdr.Magic != SPARSE_MAGIC)
            {
                // When the header is found at this offset, BaseOffset records it, and the chunk
                // data offsets computed in ParseSparse are absolute stream positions past it.
                hdr = ReadStruct<SparseHeader>(16448);
                if (hdr.Magic != SPARSE_MAGIC)
                    return false;
                baseOff = 16448;
            }

            _sparse = new Sparse { Header = hdr, BaseOffset = baseOff };
            ParseSparse(_sparse);
            // The expanded size is total blocks times block size, computed in ulong. For example,
            // 262144 blocks of 4096 bytes gives 1073741824 bytes.
            logicalSize = (ulong)_sparse.Header.TotalBlks * _sparse.Header.BlkSz;
            return true;
        }

        /// <summary>
        /// sparseContext is the layer whose chunk offsets are being resolved. Only the top-level
        /// layer's offsets are raw stream positions.
        /// </summary>
        byte[] ReadSparseSource(Sparse sparseContext, long offset, int count)
        {
            // A sparse image nested inside the primary sparse image is read through the primary's logical view.
            // The primary sparse image itself (or no sparse at all) is read from the raw stream.
            if (_sparse != null && !object.ReferenceEquals(sparseContext, _sparse))
            {
                return ReadAtSparse(offset, count);
            }

            return ReadAt(offset, count);
        }

        /// <summary>
        /// Walks the chunk headers in order and fills sparse.Chunks. filePos tracks where the next
        /// chunk header lies and logicalPos tracks where its expanded data will start. The walk
        /// runs for exactly TotalChunks iterations and throws on an unknown chunk type.
        /// </summary>
        void ParseSparse(Sparse sparse)
        {
            // The first chunk header follows the file header, whose length is taken from the
            // header itself, not from the 28-byte struct.
            long filePos = sparse.BaseOffset + sparse.Header.FileHdrSz;
            long logicalPos = 0;

            for (uint i = 0; i < sparse.Header.TotalChunks; i++)
            {
                var chunkHdr = ReadSparseSource(sparse, filePos, sparse.Header.ChnkHdrSz);
                // Every chunk header holds the type at byte 0, the block count at byte 4 and the
                // total size at byte 8. The total size includes the chunk header itself.
                ushort type = Le16(chunkHdr, 0);
                uint blocks = Le32(chunkHdr, 4);
                uint totalSize = Le32(chunkHdr, 8);
                // Chunk data starts right after its header, so FileDataOffset points at raw data
                // for a RAW chunk and at the 4-byte pattern for a FILL chunk.
                long dataOffset = filePos + sparse.Header.ChnkHdrSz;

                var chunk = new Chunk
                {
                    Type = type,
                    Blocks = blocks,
                    TotalSize = totalSize,
                    FileDataOffset = dataOffset,
                    LogicalStart = logicalPos
                };

                long blockSize = sparse.Header.BlkSz;
                // Example: a RAW chunk of 2 blocks with BlkSz 4096 and a 12-byte chunk header has
                // a total size of 8204. filePos moves 8204 bytes while logicalPos moves 8192.
                long chunkBytes = blocks * blockSize;

                switch (type)
                {
                    case CHUNK_RAW:
                        filePos += totalSize;
                        logicalPos += chunkBytes;
                        break;

                    case CHUNK_FILL:
                        chunk.FillValue = Le32(ReadSparseSource(sparse, dataOffset, 4), 0);
                        filePos += totalSize;
                        logicalPos += chunkBytes;
                        break;

                    case CHUNK_DONT_CARE:
                        filePos += totalSize;
                        logicalPos += chunkBytes;
                        break;

                    // A CRC32 chunk moves only filePos. It is still added to the list, with the
                    // same LogicalStart as the next chunk, and covers no logical range.
                    case CHUNK_CRC32:
                        filePos += totalSize;
                        break;

                    // Any other type stops the parse. Callers such as TryParseSparseAt catch this
                    // and treat the data as not sparse.
                    default:
                        throw new InvalidDataException(string.Format("Unknown chunk type: 0x{0:X4}", type));
                }

                // The chunk is added after the switch so that a FILL chunk's pattern, set inside
                // the case, is stored with it.
                sparse.Chunks.Add(chunk);
            }
        }

        /// <summary>
        /// Read bytes from a sparse logical offset. Supports nested sparse inside a sparse partition.
        /// </summary>
        byte[] SparseReadLogical(ulong logicalOffset, int length)
        {
            // This works only on the top-level layer and fails if no sparse image was detected or
            // supplied.
            if (_sparse == null) throw new InvalidOperationException("Not a sparse image");
            return ReadSparseLogical(_sparse, (long)logicalOffset, length);
        }

        /// <summary>
        /// Read bytes from any sparse logical offset. Supports nested sparse inside a sparse partition.
        /// </summary>
        public byte[] ReadSparseLogical(Sparse sparse, long logicalOffset, int length)
        {
            // Bytes not covered by any chunk, including anything past the last chunk, stay zero,
            // because the result array starts zeroed and nothing writes to it there.
            if (sparse == null) throw new ArgumentNullException(nameof(sparse));
            if (length < 0) throw new ArgumentOutOfRangeException(nameof(length));
            if (length == 0) return Array.Empty<byte>();

            var result = new byte[length];
            long currentPos = logicalOffset;
            long readEnd = currentPos + length;

            var chunks = sparse.Chunks;
            // An empty chunk list returns all zeroes rather than failing.
            if (chunks == null || chunks.Count == 0) return result;

            // A binary search finds where to start, so a read near the end of a large image does
            // not scan every earlier chunk.
            int startIndex = FindFirstOverlappingChunkIndex(sparse, currentPos);

            for (int i = startIndex; i < chunks.Count; i++)
            {
                var curr = chunks[i];
                long chunkStart = curr.LogicalStart;
                long chunkEnd = chunkStart + (long)curr.Blocks * sparse.Header.BlkSz;
                // The chunks are sorted by LogicalStart, so once one starts at or after the read
                // end no later chunk can overlap.
                if (chunkStart >= readEnd) break;

                // This skips zero-length chunks such as CRC32, and any chunk that ends before the
                // current position.
                if (chunkEnd <= currentPos) continue;

                long overlapPos = Math.Max(chunkStart, currentPos);
                // The overlap is clipped to both the chunk and the request. Example with BlkSz
                // 4096: reading 500 bytes at 8000, where chunk 0 spans 0 to 8192, gives 192 bytes
                // from chunk offset 8000 into buffer 0. Chunk 1 then gives 308 bytes from its
                // offset 0 into buffer 192.
                int bytesToRead = (int)(Math.Min(chunkEnd, readEnd) - overlapPos);
                if (bytesToRead > 0)
                {
                    // The buffer position is measured from the original logicalOffset and not from
                    // currentPos, which the loop never advances.
                    int bufferOffset = (int)(overlapPos - logicalOffset);
                    long chunkInternalOffset = overlapPos - chunkStart;
                    FillBuffer(result, bufferOffset, bytesToRead, curr, chunkInternalOffset, sparse);
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the index of the first chunk whose end lies past logicalOffset, or Count if
        /// there is none. The search keeps narrowing left so that the earliest such chunk wins when
        /// zero-length chunks share a start.
        /// </summary>
        internal static int FindFirstOverlappingChunkIndex(Sparse sparse, long logicalOffset)
        {
            var chunks = sparse.Chunks;
            int left = 0;
            int right = chunks.Count - 1;
            int candidate = chunks.Count;

            while (left <= right)
            {
                int mid = left + (right - left) / 2;
                var c = chunks[mid];
                // The end is computed in ulong before being added to the start, so the block count
                // times block size cannot overflow 32-bit arithmetic.
                long end = c.LogicalStart + (long)((ulong)c.Blocks * sparse.Header.BlkSz);

                // A chunk ending at or before the offset cannot contain it, so the search moves
                // right. Otherwise mid becomes the best candidate and the left half is searched
                // for an earlier one.
                if (end <= logicalOffset)
                {
                    left = mid + 1;
                    continue;
                }

                candidate = mid;
                right = mid - 1;
            }

            return candidate;
        }

        /// <summary>
        /// Fills length bytes of buffer from one chunk, starting chunkOffset bytes into that
        /// chunk's expanded data. DONT_CARE chunks, and any type without a case here, leave the
        /// caller's zeroed bytes alone.
        /// </summary>
        void FillBuffer(byte[] buffer, int bufferOffset, int length, Chunk chunk, long chunkOffset, Sparse sparseContext)
        {
            switch (chunk.Type)
            {
                case CHUNK_RAW:
                    // The data offset plus the chunk-internal offset gives the source position for
                    // the RAW bytes being copied.
                    long physicalPos = chunk.FileDataOffset + chunkOffset;
                    // Nested-sparse support: FileDataOffset may be outside any raw extent.
                    // Resolve RAW chunk data through sparse logical mapping when available.
                    var rawBytes = ReadSparseSource(sparseContext, physicalPos, length);
                    Buffer.BlockCopy(rawBytes, 0, buffer, bufferOffset, length);
                    break;

                case CHUNK_FILL:
                    // The pattern index uses the offset inside the chunk, so the 4-byte pattern
                    // stays in step with the chunk start even when a read begins mid-pattern.
                    // Example: reading from chunk offset 6 starts at pattern byte 2.
                    var fillBytes = BitConverter.GetBytes(chunk.FillValue);
                    for (int j = 0; j < length; j++)
                        buffer[bufferOffset + j] = fillBytes[(chunkOffset + j) % 4];
                    break;

                case CHUNK_DONT_CARE:
                    // buffer already zeroed
                    break;
            }
        }

        /// <summary>
        /// Try to parse sparse header at given offset. Returns Sparse or null if not found.
        /// </summary>
        public Sparse TryParseSparseAt(long baseOffset)
        {
            // Any failure, from a short read to an unknown chunk type, makes this return null, so
            // callers can probe an offset without a try block.
            try
            {
                int headerSize = Marshal.SizeOf<SparseHeader>();
                // With a top-level layer the header is read from the expanded data, so a sparse
                // image found here is a nested one. ParseSparse then reads its chunks through
                // ReadSparseSource as well.
                var hdrBytes = _sparse != null ? ReadAtSparse(baseOffset, headerSize) : ReadAt(baseOffset, headerSize);
                var hdr = BytesToStruct<SparseHeader>(hdrBytes);
                if (hdr.Magic != SPARSE_MAGIC) return null;

                var sp = new Sparse { Header = hdr, BaseOffset = baseOffset };
                ParseSparse(sp);
                return sp;
            }
            catch { return null; }
        }

        /// <summary>
        /// Try read the ext4 superblock of the current top-level image (raw or sparse).
        /// </summary>
        public bool TryReadExt4Super(out string volumeName, out uint blockSize)
        {
            // The superblock always occupies bytes 1024 to 2047 of the filesystem. The read goes
            // through the expanded view when the image is sparse.
            volumeName = null;
            blockSize = 0;
            var sb = _sparse != null ? SparseReadLogical(1024, 1024) : ReadAt(1024, 1024);
            ushort magic = Le16(sb, 0x38);
            if (magic != EXT4_MAGIC) return false;
            var logBlockSize = Le32(sb, 0x18);
            // Block size is 1024 shifted left by s_log_block_size. For example, a value of 2 gives
            // 4096.
            blockSize = (uint)(1024 << (int)logBlockSize);
            var name = new byte[16];
            Buffer.BlockCopy(sb, 0x78, name, 0, 16);
            // The 16-byte volume label ends at its first NUL. When no NUL is present, all 16 bytes
            // are used.
            int end = Array.IndexOf(name, (byte)0);
            int len = end < 0 ? 16 : end;
            volumeName = Encoding.ASCII.GetString(name, 0, len);
            return true;
        }

        /// <summary>
        /// Read full ext4 superblock info at given sparse baseOffset. Returns null if not valid.
        /// </summary>
        public Ext4Super ReadExt4SuperBlock(long baseOffset)
        {
            // A sparse header at baseOffset means the filesystem is inside that nested image, so
            // its superblock is read at logical 1024 of the nested layer.
            var sp = TryParseSparseAt(baseOffset);
            if (sp != null)
            {
                var sb = ReadSparseLogical(sp, 1024, 1024);
                if (Le16(sb, 0x38) != EXT4_MAGIC) return null;
                return ParseSuperBlock(sb);
            }
            else
            {
                // Without a nested sparse image, the superblock is read 1024 bytes past baseOffset
                // in the top-level logical view. Both branches return null if the ext4 magic is
                // missing.
                var sb = ReadAtSparse(baseOffset + 1024, 1024);
                if (Le16(sb, 0x38) != EXT4_MAGIC) return null;
                return ParseSuperBlock(sb);
            }
        }

        /// <summary>
        /// Decodes fixed byte offsets of the ext4 superblock without further checks. The caller has
        /// already verified the magic.
        /// </summary>
        Ext4Super ParseSuperBlock(byte[] superblock)
        {
            var logBlockSize = Le32(superblock, 0x18);
            var nameBytes = new byte[16];
            Buffer.BlockCopy(superblock, 0x78, nameBytes, 0, 16);
            int nullIdx = Array.IndexOf(nameBytes, (byte)0);
            int nameLen = nullIdx < 0 ? 16 : nullIdx;
            return new Ext4Super
            {
                BlockSize = (uint)(1024 << (int)logBlockSize),
                InodesPerGroup = Le32(superblock, 0x28),
                BlocksPerGroup = Le32(superblock, 0x20),
                FirstDataBlock = Le32(superblock, 0x14),
                InodeSize = Le16(superblock, 0x58),
                VolumeName = Encoding.ASCII.GetString(nameBytes, 0, nameLen),
                Raw = superblock,
                FreeBlocksCount = Le32(superblock, 0x0C),
                FreeInodesCount = Le32(superblock, 0x10),
                State = Le16(superblock, 0x3A),
                Flags = Le32(superblock, 0x160),
                FeatureRoCompat = Le32(superblock, 0x64)
            };
        }

        /// <summary>
        /// Parse super metadata from the current top-level image (raw or sparse).
        /// </summary>
        public bool TryReadSuperMetadata(out SuperParsed parsed)
        {
            // parsed stays null on every false return, so callers can tell "no super metadata"
            // from a partial parse.
            parsed = null;

            // Geometry is typically at 0x1000 in logical data.
            var geo = ReadStructSparse<Geometry>(0x1000);
            if (geo.Magic != SUPER_METADATA_GEOMETRY_MAGIC)
            {
                // Also allow backup geometry at 0x2000 for robustness.
                geo = ReadStructSparse<Geometry>(0x2000);
                if (geo.Magic != SUPER_METADATA_GEOMETRY_MAGIC)
                    return false;
            }

            // Each of these checks rejects geometry that cannot be used. A mismatched struct size,
            // zero slots or a maximum metadata size that is not a whole number of 512-byte sectors
            // each make the image count as having no super metadata.
            if ((int)geo.StructSize != Marshal.SizeOf(typeof(Geometry)))
                return false;

            if (geo.SlotCount == 0)
                return false;

            if ((ulong)geo.MaxSize % SUPER_SECTOR_BYTES != 0)
                return false;

            // Primary metadata follows the reserved area and both geometry copies; backup follows all slots.
            long primaryOff = SUPER_METADATA_OFFSET + 0L;
            // The backup copy lies after all slots. For example, MaxSize 65536 and SlotCount 3 put
            // it at 12288 + 196608 = 208896.
            long backupOff = SUPER_METADATA_OFFSET + ((long)geo.MaxSize * geo.SlotCount) + 0L;

            // The primary header is tried first and the backup is used only if the primary fails.
            // HeaderBaseOffset is then set to the backup so that table reads follow the copy that
            // was accepted.
            if (!TryReadHeaderAt(primaryOff, out var hdr))
            {
                if (!TryReadHeaderAt(backupOff, out hdr))
                    return false;
                primaryOff = backupOff;
            }

            // Each table must lie inside the tables area before any entry is read, so a corrupt
            // descriptor fails here instead of causing an oversized read.
            if (!ValidateSuperTable(hdr.Partitions, hdr.TablesSize) ||
                !ValidateSuperTable(hdr.Extents, hdr.TablesSize) ||
                !ValidateSuperTable(hdr.Groups, hdr.TablesSize) ||
                !ValidateSuperTable(hdr.BlockDevices, hdr.TablesSize))
            {
                return false;
            }

            // Entry sizes must match the packed structs exactly: 52 bytes for partitions, 24 for
            // extents, 48 for groups and 64 for block devices. ReadTable therefore never truncates
            // an entry.
            if ((int)hdr.Partitions.EntrySize != Marshal.SizeOf(typeof(Partition)))
                return false;
            if ((int)hdr.Extents.EntrySize != Marshal.SizeOf(typeof(Extent)))
                return false;
            if ((int)hdr.Groups.EntrySize != Marshal.SizeOf(typeof(Group)))
                return false;
            if ((int)hdr.BlockDevices.EntrySize != Marshal.SizeOf(typeof(BlockDevice)))
                return false;

            parsed = new SuperParsed
            {
                Geo = geo,
                Hdr = hdr,
                HeaderBaseOffset = primaryOff
            };

            // Tables are read only after parsed exists, because ReadTable takes the header and its
            // base offset from it.
            ReadTable(parsed, hdr.Partitions, parsed.Partitions);
            ReadTable(parsed, hdr.Extents, parsed.Extents);
            ReadTable(parsed, hdr.Groups, parsed.Groups);
            ReadTable(parsed, hdr.BlockDevices, parsed.BlockDevices);

            return true;
        }

        /// <summary>Assign a pre-parsed sparse wrapper (e.g. after opening nested super on a partition reader).</summary>
        public void UsePrebuiltSparse(Sparse prebuilt)
        {
            // Replaces the shared top-level layer, which changes how every later read on this core
            // resolves offsets. Passing null returns the core to raw stream offsets.
            _sparse = prebuilt;
        }

        /// <summary>The image's logical length: a sparse image's expanded size, else the stream's length.</summary>
        private long LogicalLength => _sparse != null
            ? (long)_sparse.Header.TotalBlks * _sparse.Header.BlkSz
            : _stream.Length;

        /// <summary>
        /// Metadata when there is no dynamic partition table: single synthetic partition spanning this logical image.
        /// </summary>
        public SuperParsed MakeStandaloneSuperParsed(string syntheticPartitionName = "_standalone_")
        {
            // The byte length is truncated to whole sectors. A 1000000-byte image gives 1953
            // sectors covering 999936 bytes, and the last 64 bytes fall outside the single extent.
            long numSector = LogicalLength / SUPER_SECTOR_BYTES;
            var p = new SuperParsed();
            p.Partitions = new List<Partition>
            {
                new Partition
                {
                    // A null name falls back to the default. The single extent is linear and
                    // starts at sector 0, so the partition maps onto the whole logical image. Geo,
                    // Hdr, groups and block devices stay empty.
                    Name = syntheticPartitionName ?? "_standalone_",
                    FirstExtentIndex = 0,
                    NumExtents = 1
                }
            };
            p.Extents = new List<Extent>
            {
                new Extent
                {
                    NumSectors = numSector,
                    TargetType = LP_TARGET_TYPE_LINEAR,
                    TargetData = 0,
                    TargetSource = 0
                }
            };
            return p;
        }

        /// <summary>
        /// An empty table passes as long as its offset is in range. Otherwise its byte size must
        /// fit in what remains after the offset.
        /// </summary>
        static bool ValidateSuperTable(TableDesc table, uint tablesSize)
        {
            if (table.Offset > tablesSize)
                return false;

            if (table.NumEntries == 0 || table.EntrySize == 0)
                return true;

            // Both values are widened to ulong so that large counts and sizes cannot overflow. For
            // example, TablesSize 1000, Offset 900 and 3 entries of 52 bytes need 156 bytes
            // against 100 remaining, so the table is rejected.
            ulong byteSize = (ulong)table.NumEntries * table.EntrySize;
            ulong remaining = (ulong)tablesSize - table.Offset;
            return byteSize <= remaining;
        }

        /// <summary>
        /// Reads the header through the logical view and accepts it only if the magic, the version
        /// and a header size of at least 128 bytes all check out. Checksums are not verified.
        /// </summary>
        bool TryReadHeaderAt(long baseOff, out HeaderV10 hdr)
        {
            hdr = ReadStructSparse<HeaderV10>(baseOff);
            if (hdr.Magic != SUPER_METADATA_HEADER_MAGIC)
                return false;

            // Accept metadata major version 1 or 10, minor up to 2.
            if ((hdr.Major != 1 && hdr.Major != 10) || hdr.Minor > LP_METADATA_MINOR_V2)
                return false;

            if (hdr.HeaderSize < (uint)Marshal.SizeOf(typeof(HeaderV10)))
                return false;

            return true;
        }

        /// <summary>
        /// The list is cleared first, so a table with no entries ends up empty rather than keeping
        /// stale items.
        /// </summary>
        void ReadTable<T>(SuperParsed parsed, TableDesc desc, List<T> list) where T : struct
        {
            list.Clear();
            if (desc.NumEntries == 0 || desc.EntrySize == 0)
                return;

            // Tables start right after the header at the accepted copy, then at the descriptor's
            // own offset inside the tables area.
            long off = parsed.HeaderBaseOffset + parsed.Hdr.HeaderSize + desc.Offset;
            // The checked conversion throws OverflowException if the table is too large for one
            // buffer, rather than wrapping to a wrong length.
            int byteLen = checked((int)(desc.NumEntries * desc.EntrySize));
            var buf = ReadAtSparse(off, byteLen);

            int pos = 0;
            for (long i = 0; i < desc.NumEntries; i++)
            {
                // Each entry is read with a stride of EntrySize but decoded from at most the
                // struct's size. After the size checks in TryReadSuperMetadata these two are
                // equal.
                int copyLen = Math.Min((int)desc.EntrySize, Marshal.SizeOf(typeof(T)));
                var entryBytes = new byte[copyLen];
                Buffer.BlockCopy(buf, pos, entryBytes, 0, copyLen);
                list.Add(BytesToStruct<T>(entryBytes));
                pos += (int)desc.EntrySize;
            }
        }

        /// <summary>
        /// These helpers give offsets in the top-level logical view: expanded bytes for a sparse
        /// image, stream bytes otherwise.
        /// </summary>
        T ReadStructSparse<T>(long offset) where T : struct
        {
            int size = Marshal.SizeOf(typeof(T));
            var bytes = _sparse != null ? SparseReadLogical((ulong)offset, size) : ReadAt(offset, size);
            return BytesToStruct<T>(bytes);
        }

        byte[] ReadAtSparse(long offset, int count)
        {
            return _sparse != null ? SparseReadLogical((ulong)offset, count) : ReadAt(offset, count);
        }

        /// <summary>
        /// Read raw bytes using the same sparse-aware view as partition opening.
        /// Supports nested sparse inside super partitions.
        /// </summary>
        public byte[] ReadLogical(long offset, int count)
        {
            // Partition readers call this for every byte they fetch, so a nested sparse layer is
            // always read through the top-level expansion.
            return ReadAtSparse(offset, count);
        }

        /// <summary>
        /// One piece of a partition in its own byte space. LogicalStart and Length are
        /// partition-relative, and PhysicalStart is the byte offset in the top-level logical view.
        /// </summary>
        internal struct SuperExtentSegment
        {
            public long LogicalStart;
            public long Length;
            public long PhysicalStart;
            public uint TargetType;
        }

        /// <summary>
        /// Lays the partition's extents end to end in partition space in table order, converting
        /// sectors to bytes. Any out-of-range extent index or overflow throws.
        /// </summary>
        internal static List<SuperExtentSegment> BuildSuperPartitionMap(SuperParsed super, Partition partition)
        {
            if (super == null) throw new ArgumentNullException(nameof(super));
            if (super.Extents == null) throw new ArgumentException("Invalid super metadata: extents list is null");
            if (partition.NumExtents == 0) throw new ArgumentException("Partition has no extents");

            var segs = new List<SuperExtentSegment>(checked((int)partition.NumExtents));
            long logicalPos = 0;

            for (uint i = 0; i < partition.NumExtents; i++)
            {
                int extentIndex = checked((int)(partition.FirstExtentIndex + i));
                if (extentIndex < 0 || extentIndex >= super.Extents.Count)
                    throw new InvalidDataException("Invalid extent index");

                var ext = super.Extents[extentIndex];
                // Example: extents of 2048 sectors at sector 4096 and 1024 sectors at sector
                // 100000 give segments at partition offsets 0 and 1048576. Their lengths are
                // 1048576 and 524288, at physical offsets 2097152 and 51200000.
                long len = checked(ext.NumSectors * SUPER_SECTOR_BYTES);
                long phys = checked(ext.TargetData * SUPER_SECTOR_BYTES);

                segs.Add(new SuperExtentSegment
                {
                    LogicalStart = logicalPos,
                    Length = len,
                    PhysicalStart = phys,
                    TargetType = ext.TargetType
                });

                // Segments are contiguous by construction, and ReadFromSuperExtents relies on
                // that.
                logicalPos = checked(logicalPos + len);
            }

            return segs;
        }

        /// <summary>
        /// The partition's length is where its last segment ends. An empty or null list gives 0.
        /// </summary>
        static long GetSuperPartitionLength(List<SuperExtentSegment> segs)
        {
            if (segs == null || segs.Count == 0) return 0;
            var last = segs[segs.Count - 1];
            return checked(last.LogicalStart + last.Length);
        }

        /// <summary>
        /// Reads count bytes at a partition offset and may span several segments. A read that
        /// reaches past the partition end throws EndOfStreamException before any data is read.
        /// </summary>
        byte[] ReadFromSuperExtents(List<SuperExtentSegment> segs, long logicalOffset, int count)
        {
            if (segs == null || segs.Count == 0)
                throw new InvalidOperationException("No super partition extents map");
            if (logicalOffset < 0 || count < 0)
                throw new ArgumentOutOfRangeException();
            if (count == 0)
                return Array.Empty<byte>();

            long totalLen = GetSuperPartitionLength(segs);
            if (logicalOffset + count > totalLen)
                throw new EndOfStreamException();

            var dst = new byte[count];
            int dstPos = 0;
            long curPos = logicalOffset;
            int remaining = count;

            // The loop finds the segment holding the start offset. Because segments are contiguous
            // from 0, the earlier-start break is reached only if the map has a gap.
            int idx = 0;
            for (; idx < segs.Count; idx++)
            {
                long st = segs[idx].LogicalStart;
                long en = st + segs[idx].Length;
                if (curPos >= st && curPos < en) break;
                if (curPos < st) break;
            }

            if (idx >= segs.Count)
                throw new EndOfStreamException();

            while (remaining > 0)
            {
                if (idx >= segs.Count)
                    throw new EndOfStreamException();

                var seg = segs[idx];
                long segStart = seg.LogicalStart;
                long segEnd = segStart + seg.Length;

                // A position before the current segment means the map has a gap or overlap, and
                // the read throws instead of returning misplaced bytes.
                if (curPos < segStart)
                    throw new InvalidDataException("Invalid super extents map (non-contiguous)");

                if (curPos >= segEnd)
                {
                    idx++;
                    continue;
                }

                long within = curPos - segStart;
                long maxHere = segEnd - curPos;
                // A step takes whatever is left of the request or of the segment, whichever is
                // smaller. Example: 300 bytes at partition offset 1048476 takes 100 bytes from the
                // first segment above and 200 from the second.
                int take = (int)Math.Min(remaining, maxHere);

                // The request's destination slice is cleared explicitly, so non-linear targets
                // always yield zeroes.
                if (seg.TargetType != LP_TARGET_TYPE_LINEAR)
                {
                    // LP_TARGET_TYPE_ZERO
                    Array.Clear(dst, dstPos, take);
                }
                else
                {
                    // Linear data comes from the segment's physical start plus the offset inside
                    // the segment, read through the top-level logical view.
                    var part = ReadLogical(seg.PhysicalStart + within, take);
                    if (part == null || part.Length != take)
                        throw new EndOfStreamException();
                    Buffer.BlockCopy(part, 0, dst, dstPos, take);
                }

                curPos += take;
                dstPos += take;
                remaining -= take;

                // The segment index only advances once a segment has been used up, so the next
                // step starts in the following segment.
                if (curPos >= segEnd)
                    idx++;
            }

            return dst;
        }

        /// <summary>
        /// Only the extent's target sector is used. The block device and geometry arguments do not
        /// change the result.
        /// </summary>
        public static long ExtentToFileOffset(Extent e, BlockDevice dev, Geometry geo)
        {
            return e.TargetData * SUPER_SECTOR_BYTES;
        }

        public Ext4PartitionReader OpenPartition(SuperParsed super, string partName)
        {
            return new Ext4PartitionReader(this, super, partName);
        }

        public Ext4PartitionReader OpenExt4Partition()
        {
            return new Ext4PartitionReader(this);
        }

        /// <summary>
        /// Reads 128 bytes at the EROFS superblock offset in the top-level logical view. It checks
        /// the magic at byte 0 and takes a 16-byte UTF-8 name from byte 64. Any exception,
        /// including a too-short image, gives false.
        /// </summary>
        public bool TryReadErofsSuper(out string volumeName)
        {
            volumeName = null;
            try
            {
                var sb = _sparse != null ? SparseReadLogical(ErofsReader.SuperBlockOffset, 128) : ReadAt(ErofsReader.SuperBlockOffset, 128);
                if (Le32(sb, 0) != EROFS_SUPER_MAGIC_V1)
                    return false;

                var name = new byte[16];
                Buffer.BlockCopy(sb, 64, name, 0, 16);
                int end = Array.IndexOf(name, (byte)0);
                int len = end < 0 ? 16 : end;
                volumeName = Encoding.UTF8.GetString(name, 0, len);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Runs the same EROFS probe on one partition, resolved through its super extents. A
        /// missing partition, an empty one or a partition too short for the superblock read gives
        /// false.
        /// </summary>
        public bool IsPartitionErofs(SuperParsed super, string partName, out string volumeName)
        {
            volumeName = null;
            try
            {
                // Names match when equal after trailing NULs are trimmed, ignoring case. The first
                // match wins if several partitions share a name.
                int idx = super.Partitions.FindIndex(p =>
                    string.Equals((p.Name ?? string.Empty).TrimEnd('\0'), partName, StringComparison.OrdinalIgnoreCase));
                if (idx < 0)
                    return false;

                var part = super.Partitions[idx];
                if (part.NumExtents == 0)
                    return false;

                var map = BuildSuperPartitionMap(super, part);
                var sb = ReadFromSuperExtents(map, ErofsReader.SuperBlockOffset, 128);
                if (Le32(sb, 0) != EROFS_SUPER_MAGIC_V1)
                    return false;

                var name = new byte[16];
                Buffer.BlockCopy(sb, 64, name, 0, 16);
                int end = Array.IndexOf(name, (byte)0);
                int len = end < 0 ? 16 : end;
                volumeName = Encoding.UTF8.GetString(name, 0, len);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public ErofsPartitionReader OpenErofsPartition(SuperParsed super, string partName) =>
            new ErofsPartitionReader(this, super, partName);

        // Open non-super EROFS (e.g. system image)
        public ErofsPartitionReader OpenErofsPartition() => new ErofsPartitionReader(this);

        /// <summary>
        /// The name check scans the 512-byte UTF-16LE field two bytes at a time for a 0x0000
        /// terminator. For example, "abc" stored as 61 00 62 00 63 00 00 00 gives a length of 6 and
        /// the string "abc".
        /// </summary>
        public bool TryReadF2fsSuper(out string volumeName)
        {
            volumeName = null;
            try
            {
                var sb = _sparse != null ? SparseReadLogical(F2FSConstants.F2FS_SUPER_OFFSET, 1024) : ReadAt(F2FSConstants.F2FS_SUPER_OFFSET, 1024);
                if (Le32(sb, 0) != F2FS_SUPER_MAGIC)
                    return false;

                // Volume name is UTF-16LE, 512 bytes at 0x7C
                var name = new byte[512];
                Buffer.BlockCopy(sb, 124, name, 0, 512);
                int len = -1;
                for (int i = 0; i < 512; i += 2)
                {
                    if (name[i] == 0 && name[i + 1] == 0)
                    {
                        len = i;
                        break;
                    }
                }
                if (len < 0)
                    len = 512;
                volumeName = Encoding.Unicode.GetString(name, 0, len);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Runs the same F2FS probe on a partition, resolved through its super extents. Failures of
        /// any kind give false.
        /// </summary>
        public bool IsPartitionF2fs(SuperParsed super, string partName, out string volumeName)
        {
            volumeName = null;
            try
            {
                int idx = super.Partitions.FindIndex(p =>
                    string.Equals((p.Name ?? string.Empty).TrimEnd('\0'), partName, StringComparison.OrdinalIgnoreCase));
                if (idx < 0)
                    return false;

                var part = super.Partitions[idx];
                if (part.NumExtents == 0)
                    return false;

                var map = BuildSuperPartitionMap(super, part);
                var sb = ReadFromSuperExtents(map, F2FSConstants.F2FS_SUPER_OFFSET, 1024);
                if (Le32(sb, 0) != F2FS_SUPER_MAGIC)
                    return false;

                var name = new byte[512];
                Buffer.BlockCopy(sb, 124, name, 0, 512);
                int len = -1;
                for (int i = 0; i < 512; i += 2)
                {
                    if (name[i] == 0 && name[i + 1] == 0)
                    {
                        len = i;
                        break;
                    }
                }
                if (len < 0)
                    len = 512;
                volumeName = Encoding.Unicode.GetString(name, 0, len);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public F2fsPartitionReader OpenF2fsPartition(SuperParsed super, string partName) =>
            new F2fsPartitionReader(this, super, partName);

        // Open non-super F2FS (e.g. userdata image)
        public F2fsPartitionReader OpenF2fsPartition() => new F2fsPartitionReader(this);

        /// <summary>
        /// Reads an ext4 filesystem directly, either in a super partition or across a whole image.
        /// Reads of blocks and inodes go through a nested sparse layer if one was found, otherwise
        /// through the super extents, otherwise at a fixed base offset in the logical view.
        /// </summary>
        public class Ext4PartitionReader
        {
            private readonly ReaderCore _core;
            private readonly Ext4Super _ext4Super;
            private readonly long _baseOffset;
            /// <summary>
            /// _partitionSparse takes priority over _superMap in each read, so the two are never
            /// combined for a single read.
            /// </summary>
            private readonly Sparse _partitionSparse;
            private readonly List<SuperExtentSegment> _superMap;
            private readonly long _superLen;

            /// <summary>
            /// Resolves the named partition, builds its extent map and looks for a nested sparse
            /// image at the partition's first physical byte. It throws if the partition is missing,
            /// empty or has no ext4 superblock there.
            /// </summary>
            public Ext4PartitionReader(ReaderCore core, SuperParsed super, string partName)
            {
                _core = core;

                int idx = super.Partitions.FindIndex(p =>
                    string.Equals((p.Name ?? string.Empty).TrimEnd('\0'), partName, StringComparison.OrdinalIgnoreCase));
                if (idx < 0)
                    throw new Exception("Partition not found: " + partName);

                var part = super.Partitions[idx];
                if (part.NumExtents == 0)
                    throw new Exception("Partition has no extents");

                _superMap = BuildSuperPartitionMap(super, part);
                _superLen = GetSuperPartitionLength(_superMap);
                // The base offset is where the partition's first segment starts in the logical
                // view. Sparse detection and the superblock read both look only there.
                _baseOffset = _superMap[0].PhysicalStart;

                _partitionSparse = _core.TryParseSparseAt(_baseOffset);
                var ext4 = core.ReadExt4SuperBlock(_baseOffset);
                if (ext4 == null) throw new Exception("Not a valid ext4 partition");
                _ext4Super = ext4;
            }

            // Constructor for non-super ext4 (e.g. system image)
            public Ext4PartitionReader(ReaderCore core)
            {
                _core = core;
                _baseOffset = 0;
                // The whole image is treated as the filesystem. If the core already has a
                // top-level sparse layer, this probe reads expanded data at 0 and finds a header
                // only if a nested sparse image is there.
                _partitionSparse = _core.TryParseSparseAt(_baseOffset);
                _superMap = null;
                _superLen = 0;
                var ext4 = core.ReadExt4SuperBlock(_baseOffset);
                if (ext4 == null) throw new Exception("Not a valid ext4 filesystem");
                _ext4Super = ext4;            
            }
            public string VolumeName => _ext4Super.VolumeName;
            public uint BlockSize => _ext4Super.BlockSize;

            /// <summary>
            /// Ext4 block numbers are counted from the filesystem start. Block 10 with 4096-byte
            /// blocks is filesystem offset 40960, which is then resolved by whichever mapping this
            /// reader uses.
            /// </summary>
            private byte[] ReadBlock(long blockNum)
            {
                long logicalOff = blockNum * _ext4Super.BlockSize;
                int len = (int)_ext4Super.BlockSize;

                if (_partitionSparse != null)
                    return _core.ReadSparseLogical(_partitionSparse, logicalOff, len);

                if (_superMap != null)
                    return _core.ReadFromSuperExtents(_superMap, logicalOff, len);

                return _core.ReadLogical(_baseOffset + logicalOff, len);
            }

            /// <summary>
            /// Locates an inode by way of its group descriptor. The result is a filesystem-relative
            /// byte offset, to be resolved the same way as block reads.
            /// </summary>
            private long GetInodeLogicalOffset(uint inodeNum)
            {
                if (inodeNum == 0) throw new ArgumentException("Inode 0 is invalid");

                // Inode numbers start at 1. With 8192 inodes per group, inode 8193 falls in group
                // 1 at index 0. A superblock reporting zero inodes per group throws
                // DivideByZeroException here.
                uint group = (inodeNum - 1) / _ext4Super.InodesPerGroup;
                uint index = (inodeNum - 1) % _ext4Super.InodesPerGroup;
                // With INCOMPAT_64BIT, descriptors are s_desc_size bytes and hold the table's high 32 bits at 0x28.
                int descSize = (Le32(_ext4Super.Raw, 0x60) & 0x80) != 0 ? Le16(_ext4Super.Raw, 0xFE) : 32;
                long gdPos = (long)group * descSize;
                // The descriptor table begins in the block after FirstDataBlock. Example: group 1
                // with 32-byte descriptors and 4096-byte blocks gives block 1, offset 32, when
                // FirstDataBlock is 0.
                long gdtBlock = _ext4Super.FirstDataBlock + 1 + gdPos / _ext4Super.BlockSize;
                byte[] gdtData = ReadBlock(gdtBlock);
                int gdOffset = (int)(gdPos % _ext4Super.BlockSize);
                ulong inodeTableBlock = Le32(gdtData, gdOffset + 0x08) | (descSize >= 64 ? (ulong)Le32(gdtData, gdOffset + 0x28) << 32 : 0);
                // Example: inode table at block 1064, 4096-byte blocks, index 4999 and 256-byte
                // inodes give 4358144 + 1279744 = 5637888.
                return (long)inodeTableBlock * _ext4Super.BlockSize + index * (long)_ext4Super.InodeSize;
            }

            /// <summary>
            /// Returns exactly InodeSize bytes, so callers that read fields near the end depend on
            /// the superblock's inode size.
            /// </summary>
            private byte[] ReadInode(uint inodeNum)
            {
                long inodeOff = GetInodeLogicalOffset(inodeNum);

                if (_partitionSparse != null)
                    return _core.ReadSparseLogical(_partitionSparse, inodeOff, _ext4Super.InodeSize);

                if (_superMap != null)
                    return _core.ReadFromSuperExtents(_superMap, inodeOff, _ext4Super.InodeSize);

                return _core.ReadLogical(_baseOffset + inodeOff, _ext4Super.InodeSize);
            }
            /// <summary>
            /// Turns a filesystem-relative offset into a byte offset in the top-level logical view
            /// for writing. Nested sparse images and non-linear extents are refused with an error
            /// message instead of an exception.
            /// </summary>
            private bool TryMapPartitionLogicalOffset(long partitionLogicalOffset, out long imageOffset, out string error)
            {
                imageOffset = 0;
                error = null;

                if (_partitionSparse != null)
                {
                    error = "Sparse ext4 write is not supported";
                    return false;
                }

                if (_superMap == null)
                {
                    imageOffset = _baseOffset + partitionLogicalOffset;
                    return true;
                }

                // The search is linear because maps hold few segments. The first segment
                // containing the offset decides the result.
                for (int i = 0; i < _superMap.Count; i++)
                {
                    var seg = _superMap[i];
                    long st = seg.LogicalStart;
                    long en = st + seg.Length;
                    if (partitionLogicalOffset < st || partitionLogicalOffset >= en)
                        continue;

                    if (seg.TargetType != LP_TARGET_TYPE_LINEAR)
                    {
                        error = "Unsupported super extent target type for write mapping";
                        return false;
                    }

                    long delta = partitionLogicalOffset - st;
                    imageOffset = seg.PhysicalStart + delta;
                    return true;
                }

                error = "Partition logical offset is outside super extents";
                return false;
            }

            /// <summary>
            /// One leaf extent. BlockCount is already stripped of the uninitialized flag, and
            /// StartBlock combines the 16-bit high and 32-bit low halves of the physical block.
            /// </summary>
            private struct ExtentRec
            {
                public uint LogicalBlock;
                public ushort BlockCount;
                public bool Uninit;
                public long StartBlock;
            }

            /// <summary>
            /// The depth limit is checked at the root. Each child must then report a depth lower
            /// than its parent, so recursion stops even on looping trees.
            /// </summary>
            private const int EXT4_MAX_EXTENT_DEPTH = 5;

            private void CollectExtentsFromNode(byte[] node, List<ExtentRec> outExtents)
            {
                CollectExtentsFromNode(node, outExtents, EXT4_MAX_EXTENT_DEPTH);
            }

            /// <summary>
            /// Parses one extent-tree node: a 12-byte header, then 12-byte entries. Leaf extents
            /// are appended to outExtents in node order and index entries are descended into.
            /// </summary>
            private void CollectExtentsFromNode(byte[] node, List<ExtentRec> outExtents, int maxDepth)
            {
                if (node == null || node.Length < 12)
                    throw new InvalidDataException("Invalid extent node");

                ushort magic = Le16(node, 0);
                if (magic != EXT4_EXTENT_MAGIC)
                    throw new InvalidDataException("Invalid extent magic");

                // Entry count is at byte 2 and depth at byte 6 of the node header. Depth 0 marks a
                // leaf.
                ushort entries = Le16(node, 2);
                ushort depth = Le16(node, 6);
                // A child is called with its parent's depth minus one as the limit, so a corrupt
                // child that repeats or raises the depth throws here.
                if (depth > maxDepth)
                    throw new InvalidDataException("Invalid extent tree depth");

                if (depth == 0)
                {
                    for (int i = 0; i < entries; i++)
                    {
                        // Entries past the node's length are cut off rather than read out of
                        // range. The 60-byte root in an inode holds at most 4 entries.
                        int off = 12 + i * 12;
                        if (off + 12 > node.Length) break;

                        uint logicalBlock = Le32(node, off + 0);
                        ushort rawLen = Le16(node, off + 4);
                        // ee_len above 0x8000 marks a preallocated (uninitialized) extent of ee_len - 0x8000 blocks
                        ushort blockCount = rawLen <= 0x8000 ? rawLen : (ushort)(rawLen - 0x8000);
                        ushort startHi = Le16(node, off + 6);
                        uint startLo = Le32(node, off + 8);
                        long physicalStart = ((long)startHi << 32) | startLo;

                        // Zero-length extents are dropped. A raw length of exactly 0x8000 counts
                        // as 32768 initialized blocks, while 0x8003 gives 3 uninitialized blocks.
                        if (blockCount != 0)
                        {
                            outExtents.Add(new ExtentRec
                            {
                                LogicalBlock = logicalBlock,
                                BlockCount = blockCount,
                                Uninit = rawLen > 0x8000,
                                StartBlock = physicalStart
                            });
                        }
                    }
                }
                else
                {
                    for (int i = 0; i < entries; i++)
                    {
                        int off = 12 + i * 12;
                        if (off + 12 > node.Length) break;

                        uint childLo = Le32(node, off + 4);
                        // An index entry's child block is a 32-bit low half at byte 4 plus a
                        // 16-bit high half at byte 8.
                        long childBlock = ((long)Le16(node, off + 8) << 32) | childLo;
                        byte[] childNode = ReadBlock(childBlock);
                        CollectExtentsFromNode(childNode, outExtents, depth - 1);
                    }
                }
            }
            /// <summary>
            /// Rebuilds a regular file's or directory's contents from its extent tree into one
            /// array of exactly its size. It returns null for other inode types, files without an
            /// extent tree, files too large for an array, and malformed trees.
            /// </summary>
            private byte[] ReadInodeData(byte[] inode)
            {
                ushort mode = Le16(inode, 0x00);
                // i_size_high at 0x6C: a file too large for one array is not read
                ulong fullSize = Le32(inode, 0x04) | (ulong)Le32(inode, 0x6C) << 32;
                if (fullSize > (ulong)Array.MaxLength)
                    return null;
                uint size = (uint)fullSize;
                ushort typeBits = (ushort)(mode & EXT4_MODE_MASK);
                if (typeBits != EXT4_FILE_MODE && typeBits != EXT4_DIR_MODE)
                    return null;

                if (size == 0)
                    return new byte[0];

                // The 60-byte i_block area at inode offset 0x28 holds the extent tree root.
                byte[] i_block = new byte[60];
                Buffer.BlockCopy(inode, 0x28, i_block, 0, 60);

                ushort magic = Le16(i_block, 0x00);
                if (magic != EXT4_EXTENT_MAGIC)
                {
                    // Not supporting non-extent inodes
                    return null;
                }

                // Use recursive extent collection
                var extents = new List<ExtentRec>();
                try
                {
                    CollectExtentsFromNode(i_block, extents);
                }
                catch
                {
                    return null;
                }

                // A file of holes only (mke2fs stores no blocks for zeroes) reads as zeroes
                if (extents.Count == 0)
                    return new byte[size];

                // Sort by logical block to ensure correct order
                extents.Sort((a, b) => a.LogicalBlock.CompareTo(b.LogicalBlock));

                // Gaps between extents, and blocks past the last extent, stay zero in outBuf.
                byte[] outBuf = new byte[size];
                long blockSize = _ext4Super.BlockSize;

                foreach (var ex in extents)
                {
                    // Preallocated extents read as zeroes
                    for (int i = 0; i < ex.BlockCount && !ex.Uninit; i++)
                    {
                        // Blocks past the file size are not read. Example: size 10000 with
                        // 4096-byte blocks copies 4096, 4096, then 1808 bytes from the third
                        // block.
                        long targetOffset = (ex.LogicalBlock + i) * blockSize;
                        if (targetOffset >= size) break;

                        byte[] block = ReadBlock(ex.StartBlock + i);
                        int toCopy = (int)Math.Min(blockSize, size - targetOffset);
                        Buffer.BlockCopy(block, 0, outBuf, (int)targetOffset, toCopy);
                    }
                }

                return outBuf;
            }
            /// <summary>
            /// Scans a directory's linear entries for an exact, case-sensitive byte match. It
            /// returns 0 when the name is absent or the directory cannot be read.
            /// </summary>
            private uint FindInodeInDirectory(uint dirInode, string name)
            {
                byte[] buf = ReadInodeData(ReadInode(dirInode));
                if (buf == null) return 0;

                int p = 0;
                // Each entry has the inode at 0, the record length at 4, the name length at 6 and
                // the name from 8. The record length is the step to the next entry.
                while (p < buf.Length)
                {
                    uint entIno = Le32(buf, p);
                    ushort recLen = Le16(buf, p + 4);
                    byte nameLen = buf[p + 6];

                    // A record length of 0 would never advance the position, so the scan stops
                    // there.
                    if (recLen == 0) break;
                    if (entIno != 0 && nameLen > 0)
                    {
                        string entName = Encoding.UTF8.GetString(buf, p + 8, nameLen);
                        if (string.Equals(entName, name, StringComparison.Ordinal))
                        {
                            return entIno;
                        }
                    }

                    p += recLen;
                }

                return 0;
            }
            /// <summary>
            /// Resolves a path one component at a time from root inode 2. Any missing component
            /// gives 0.
            /// </summary>
            internal uint FindInodeByPath(string path)
            {
                if (!path.StartsWith("/")) path = "/" + path;
                // Empty components are dropped, so "/a//b/" resolves as a then b, and "/" returns
                // the root itself.
                string[] parts = path.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);

                uint current = 2;

                for (int i = 0; i < parts.Length; i++)
                {
                    current = FindInodeInDirectory(current, parts[i]);
                    if (current == 0) return 0;
                }

                return current;
            }

            /// <summary>
            /// Returns null for a missing path or unreadable data. A directory yields its raw entry
            /// bytes, since ReadInodeData accepts both types.
            /// </summary>
            public byte[] ReadFileAsBytes(string path)
            {
                uint inodeNum = FindInodeByPath(path);
                if (inodeNum == 0) return null;

                return ReadInodeData(ReadInode(inodeNum));
            }

            public string ReadFileAsText(string path)
            {
                var data = ReadFileAsBytes(path);
                if (data == null)
                    return null;

                return Encoding.UTF8.GetString(data);
            }

            /// <summary>
            /// Any inode a path resolves to counts as existing, whatever its type.
            /// </summary>
            public bool PathExists(string path) => FindInodeByPath(path) != 0;

            public bool IsDirectory(string path)
            {
                uint ino = FindInodeByPath(path);
                if (ino == 0) return false;
                var mode = Le16(ReadInode(ino), 0x00);
                return (mode & EXT4_MODE_MASK) == EXT4_DIR_MODE;
            }

            /// <summary>
            /// Lists one directory's entries, skipping "." and "..". It throws if the path is
            /// missing or is not a directory, and returns an empty list when the directory's data
            /// cannot be read.
            /// </summary>
            public System.Collections.Generic.List<PartitionFsEntry> ListDirectory(string path)
            {
                if (string.IsNullOrWhiteSpace(path)) path = "/";
                if (!path.StartsWith("/")) path = "/" + path;

                uint dirIno = FindInodeByPath(path);
                if (dirIno == 0)
                    throw new FileNotFoundException("Directory not found: " + path);

                var dirInode = ReadInode(dirIno);
                if ((Le16(dirInode, 0x00) & EXT4_MODE_MASK) != EXT4_DIR_MODE)
                    throw new InvalidOperationException("Path is not a directory: " + path);

                var data = ReadInodeData(dirInode);
                var results = new System.Collections.Generic.List<PartitionFsEntry>();
                if (data == null) 
                    return results;

                int p = 0;
                // These bounds checks keep a truncated or corrupt final entry from reading past
                // the data.
                while (p + 8 <= data.Length)
                {
                    uint entIno = Le32(data, p);
                    ushort recLen = Le16(data, p + 4);
                    byte nameLen = data[p + 6];
                    byte fileType = data[p + 7];

                    if (recLen == 0 || recLen > data.Length - p) break;

                    if (entIno != 0 && nameLen > 0 && p + 8 + nameLen <= data.Length)
                    {
                        string entName = Encoding.UTF8.GetString(data, p + 8, nameLen);
                        if (entName != "." && entName != "..")
                        {
                            // The type byte stored in the directory entry is only a fallback. It
                            // is replaced below when the child's inode can be read.
                            bool isDir = fileType == 2; // DT_DIR
                            bool isReg = fileType == 1; // DT_REG
                            bool isLnk = fileType == 7; // DT_LNK
                            long size = 0L;

                            try
                            {
                                var childInode = ReadInode(entIno);
                                ushort childMode = Le16(childInode, 0x00);
                                uint childSizeLow = Le32(childInode, 0x04);
                                // Ext4 inode size high bits are stored at 0x6C when inode is large enough.
                                uint childSizeHigh = childInode.Length >= 0x70 ? Le32(childInode, 0x6C) : 0;
                                size = ((long)childSizeHigh << 32) | childSizeLow;

                                // The child inode's own mode decides the type. 0xA000 is the
                                // symbolic-link file type.
                                isDir = (childMode & EXT4_MODE_MASK) == EXT4_DIR_MODE;
                                isReg = (childMode & EXT4_MODE_MASK) == EXT4_FILE_MODE;
                                isLnk = (childMode & EXT4_MODE_MASK) == 0xA000;
                            }
                            catch
                            {
                                // Keep directory entry type as fallback if child inode read fails.
                            }

                            results.Add(new PartitionFsEntry
                            {
                                Name = entName,
                                FullPath = CombineFsPath(path, entName),
                                Inode = entIno,
                                Size = size,
                                IsDirectory = isDir,
                                IsRegularFile = isReg,
                                IsSymlink = isLnk,
                                FileSystem = "ext4"
                            });
                        }
                    }

                    p += recLen;
                }

                // Entries are returned in the order given by PartitionFsEntry.CompareForDisplay,
                // not in the on-disk order.
                results.Sort(PartitionFsEntry.CompareForDisplay);
                return results;
            }

            /// <summary>
            /// Example: "/" and "etc" give "/etc", while "/system/" and "bin" give "/system/bin".
            /// </summary>
            private static string CombineFsPath(string parent, string name)
            {
                if (string.IsNullOrEmpty(parent) || parent == "/")
                    return "/" + name;
                return parent.TrimEnd('/') + "/" + name;
            }
            /// <summary>
            /// Offsets here are bytes in the top-level logical view. AllocatedSize is the highest
            /// file offset covered by the ranges and can exceed FileSize, because ranges are whole
            /// blocks.
            /// </summary>
            public struct FileWritePlan
            {
                public long FileSize;
                public uint BlockSize;
                public long AllocatedSize;
                public long InodeOffset; // image physical offset of target file inode
                public List<FileWriteRange> Ranges;
            }

            /// <summary>
            /// One contiguous writable piece: Length bytes at Offset hold the file bytes starting
            /// at FileOffset.
            /// </summary>
            public struct FileWriteRange
            {
                public long Offset;     // image physical offset
                public int Length;      // writable bytes in this range
                public long FileOffset; // file offset for this range
            }

            /// <summary>
            /// Lists where each allocated block of a file lives in the top-level logical view.
            /// Ranges are split wherever the super extents split. All failures come back as false
            /// with an error message.
            /// </summary>
            public bool TryGetFileWriteRanges(
                string path,
                out long fileSize,
                out uint blockSize,
                out List<FileWriteRange> ranges,
                out string error)
            {
                fileSize = 0;
                blockSize = _ext4Super.BlockSize;
                ranges = new List<FileWriteRange>();
                error = null;

                try
                {
                    if (_partitionSparse != null)
                    {
                        error = "Sparse ext4 write is not supported";
                        return false;
                    }

                    uint ino = FindInodeByPath(path);
                    if (ino == 0)
                    {
                        error = "File not found: " + path;
                        return false;
                    }

                    var inode = ReadInode(ino);
                    // At least 0x78 bytes of inode are needed, because the size's high half is
                    // read at 0x6C.
                    if (inode == null || inode.Length < 0x78)
                    {
                        error = "Invalid inode data";
                        return false;
                    }

                    uint sizeLow = Le32(inode, 0x04);
                    uint sizeHigh = Le32(inode, 0x6C);
                    fileSize = ((long)sizeHigh << 32) | sizeLow;

                    byte[] i_block = new byte[60];
                    Buffer.BlockCopy(inode, 0x28, i_block, 0, 60);

                    ushort magic = Le16(i_block, 0x00);
                    if (magic != EXT4_EXTENT_MAGIC)
                    {
                        error = "Block mapping not supported yet, only extents";
                        return false;
                    }

                    var extents = new List<ExtentRec>();
                    try
                    {
                        CollectExtentsFromNode(i_block, extents);
                    }
                    catch (Exception ex)
                    {
                        error = ex.Message;
                        return false;
                    }

                    if (extents.Count == 0)
                    {
                        error = "No extents found for file: " + path;
                        return false;
                    }

                    // Ranges follow the sort by logical block, so they come out in file order.
                    extents.Sort((a, b) => a.LogicalBlock.CompareTo(b.LogicalBlock));

                    foreach (var ex in extents)
                    {
                        // Whole extents are listed, including uninitialized ones. Example: start
                        // block 300, 4 blocks of 4096 bytes give a filesystem offset of 1228800
                        // and a length of 16384.
                        long physicalBlockOffset = ex.StartBlock * blockSize;
                        long logicalOffset = ex.LogicalBlock * (long)blockSize;
                        long blocks = (long)ex.BlockCount * blockSize;

                        if (blocks > int.MaxValue)
                        {
                            error = "Extent range too large";
                            return false;
                        }

                        // For a whole image the filesystem offset is shifted by the base offset
                        // only.
                        if (_superMap == null)
                        {
                            ranges.Add(new FileWriteRange
                            {
                                Offset = _baseOffset + physicalBlockOffset,
                                Length = (int)blocks,
                                FileOffset = logicalOffset
                            });
                            continue;
                        }

                        int remaining = (int)blocks;
                        long cur = physicalBlockOffset;
                        long curFileOffset = logicalOffset;

                        int segIndex = 0;
                        while (remaining > 0)
                        {
                            // Segments that end before the current position are skipped.
                            // Continuing the example, 1228800 lies past a first segment of 1048576
                            // bytes, so the second segment is used, 180224 bytes in.
                            while (segIndex < _superMap.Count && cur >= _superMap[segIndex].LogicalStart + _superMap[segIndex].Length)
                                segIndex++;

                            if (segIndex >= _superMap.Count)
                            {
                                error = "Extent mapping overflow";
                                return false;
                            }

                            var seg = _superMap[segIndex];
                            if (seg.TargetType != LP_TARGET_TYPE_LINEAR)
                            {
                                error = "Unsupported super extent target type for write mapping";
                                return false;
                            }

                            long st = seg.LogicalStart;
                            long en = st + seg.Length;
                            if (cur < st || cur >= en)
                            {
                                error = "Invalid super extent mapping";
                                return false;
                            }

                            // An extent crossing a segment end is split into two ranges, and the
                            // file offset advances with it.
                            long within = cur - st;
                            long maxHere = en - cur;
                            int take = (int)Math.Min(remaining, maxHere);

                            ranges.Add(new FileWriteRange
                            {
                                Offset = seg.PhysicalStart + within,
                                Length = take,
                                FileOffset = curFileOffset
                            });

                            cur += take;
                            curFileOffset += take;
                            remaining -= take;

                            if (cur >= en)
                                segIndex++;
                        }
                    }

                    // Preallocated extents still produce ranges, so an empty list means no extent
                    // produced one.
                    if (ranges.Count == 0)
                    {
                        error = "No extents found for file: " + path;
                        return false;
                    }

                    return true;
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                    return false;
                }
            }

            /// <summary>
            /// Builds on TryGetFileWriteRanges. It adds the inode's own position in the top-level
            /// logical view and the allocated length taken from the ranges.
            /// </summary>
            public bool TryGetFileWritePlan(string path, out FileWritePlan plan, out string error)
            {
                plan = default;
                error = null;

                if (!TryGetFileWriteRanges(path, out long fileSize, out uint blockSize, out var ranges, out error))
                    return false;

                try
                {
                    uint ino = FindInodeByPath(path);
                    if (ino == 0)
                    {
                        error = "File not found: " + path;
                        return false;
                    }

                    // The inode's offset is mapped like data, so it fails the same way for nested
                    // sparse images and non-linear extents.
                    long inodePartOffset = GetInodeLogicalOffset(ino);
                    if (!TryMapPartitionLogicalOffset(inodePartOffset, out long inodeImageOffset, out error))
                        return false;

                    // Example: ranges ending at file offsets 8192 and 16384 give an allocated size
                    // of 16384.
                    long allocated = 0;
                    foreach (var r in ranges)
                    {
                        long end = r.FileOffset + r.Length;
                        if (end > allocated) allocated = end;
                    }

                    plan = new FileWritePlan
                    {
                        FileSize = fileSize,
                        BlockSize = blockSize,
                        AllocatedSize = allocated,
                        InodeOffset = inodeImageOffset,
                        Ranges = ranges
                    };
                    return true;
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                    return false;
                }
            }
        }

        /// <summary>
        /// Gives EROFS parsing a bounded, partition-relative read over either a super partition or
        /// the whole logical image. File lookup is delegated to the EROFS classes.
        /// </summary>
        public class ErofsPartitionReader
        {
            private readonly ReaderCore _core;
            private readonly long _baseOffset;
            private readonly long _size;
            private readonly List<SuperExtentSegment> _superMap;

            public ErofsPartitionReader(ReaderCore core, SuperParsed super, string partName)
            {
                _core = core;

                int idx = super.Partitions.FindIndex(p =>
                    string.Equals((p.Name ?? string.Empty).TrimEnd('\0'), partName, StringComparison.OrdinalIgnoreCase));
                if (idx < 0)
                    throw new Exception("Partition not found: " + partName);

                var part = super.Partitions[idx];
                if (part.NumExtents == 0)
                    throw new Exception("Partition has no extents");

                _superMap = BuildSuperPartitionMap(super, part);
                _size = GetSuperPartitionLength(_superMap);
                // For super partitions every read goes through the extent map, and the base offset
                // is kept only as the first segment's start.
                _baseOffset = _superMap[0].PhysicalStart;
            }
            /// <summary>
            /// The size is the logical image length: expanded for a sparse image, else the stream
            /// length.
            /// </summary>
            public ErofsPartitionReader(ReaderCore core)
            {
                _core = core;
                _baseOffset = 0;
                _size = core.LogicalLength;
                _superMap = null;
            }
            public long Size => _size;

            /// <summary>
            /// Reads are refused past the partition size before any I/O. Example: with size 1000,
            /// reading 50 bytes at 980 throws InvalidOperationException.
            /// </summary>
            public byte[] ReadAt(long offset, int count)
            {
                if (offset < 0 || count < 0)
                    throw new ArgumentOutOfRangeException();

                if (offset + count > _size)
                    throw new InvalidOperationException($"Read beyond partition size: {offset + count} > {_size}");

                if (_superMap != null)
                    return _core.ReadFromSuperExtents(_superMap, offset, count);

                return _core.ReadLogical(_baseOffset + offset, count);
            }


            // Read a file inside the EROFS image by path (e.g. "/system/build.prop") and return raw bytes
            public byte[] ReadFileAsBytes(string path)
            {
                try
                {
                    // A fresh EROFS reader is opened over this partition for each call and
                    // disposed afterward, so nothing is cached between calls.
                    using (var erofsReader = new SuperExt4Reader.Core.EROFS.ErofsReader())
                    {
                        erofsReader.Open(this);
                        var inode = SuperExt4Reader.Core.EROFS.ErofsDirectory.LookupPath(erofsReader, path);
                        if (inode == null) return null;
                        // Only regular files are read. Directories, links and missing paths all
                        // return null, as does any exception.
                        int fileType = inode.Mode & 0xF000;
                        if (fileType != 0x8000) // S_IFREG
                            return null;
                        return SuperExt4Reader.Core.EROFS.ErofsData.ReadInodeData(erofsReader, inode);
                    }
                }
                catch
                {
                    return null;
                }
            }

            // Read a file inside the EROFS image by path and return text (UTF8)
            public string ReadFileAsText(string path)
            {
                try
                {
                    var data = ReadFileAsBytes(path);
                    if (data == null) return null;
                    // Empty data returns an empty string, keeping it distinct from the null that
                    // means the file was not read.
                    if (data.Length == 0) return string.Empty;
                    return Encoding.UTF8.GetString(data);
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Gives F2FS parsing a bounded, partition-relative read, like the EROFS reader. It blocks
        /// on the F2FS classes' asynchronous calls with Wait.
        /// </summary>
        public class F2fsPartitionReader
        {
            private readonly ReaderCore _core;
            private readonly long _baseOffset;
            private readonly long _size;
            private readonly List<SuperExtentSegment> _superMap;

            public F2fsPartitionReader(ReaderCore core, SuperParsed super, string partName)
            {
                _core = core;

                int idx = super.Partitions.FindIndex(p =>
                    string.Equals((p.Name ?? string.Empty).TrimEnd('\0'), partName,
                        StringComparison.OrdinalIgnoreCase));
                if (idx < 0)
                    throw new Exception("Partition not found: " + partName);

                var part = super.Partitions[idx];
                if (part.NumExtents == 0)
                    throw new Exception("Partition has no extents");

                _superMap = BuildSuperPartitionMap(super, part);
                _size = GetSuperPartitionLength(_superMap);
                _baseOffset = _superMap[0].PhysicalStart;
            }
            public F2fsPartitionReader(ReaderCore core)
            {
                _core = core;
                _baseOffset = 0;
                _size = core.LogicalLength;
                _superMap = null;
            }

            public long Size => _size;
            public long BaseOffset => _baseOffset;

            /// <summary>
            /// Reads past the partition size are refused before any I/O.
            /// </summary>
            public byte[] ReadAt(long offset, int count)
            {
                if (offset < 0 || count < 0)
                    throw new ArgumentOutOfRangeException();
                if (offset + count > _size)
                    throw new InvalidOperationException(
                        $"Read beyond partition size: {offset + count} > {_size}");

                if (_superMap != null)
                    return _core.ReadFromSuperExtents(_superMap, offset, count);

                return _core.ReadLogical(_baseOffset + offset, count);
            }

            public byte[] ReadFileAsBytes(string path)
            {
                try
                {
                    // A new filesystem object is mounted on every call. A failed mount or any
                    // exception returns null.
                    using (var reader = new SuperExt4Reader.Core.F2FS.F2FSFilesystem(
                        new F2fsPartitionImageReader(this)))
                    {
                        var mountTask = reader.MountAsync();
                        mountTask.Wait();
                        if (!mountTask.Result) return null;

                        var fileReader = new SuperExt4Reader.Core.F2FS.F2FSFileReader(reader);
                        var readTask = fileReader.ReadFileByPathAsync(path);
                        readTask.Wait();
                        return readTask.Result;
                    }
                }
                catch
                {
                    return null;
                }
            }

            public string ReadFileAsText(string path)
            {
                try
                {
                    var data = ReadFileAsBytes(path);
                    if (data == null) return null;
                    if (data.Length == 0) return string.Empty;
                    return Encoding.UTF8.GetString(data);
                }
                catch
                {
                    return null;
                }
            }

            /// <summary>
            /// Returns null on any failure, including a path that is not a directory, instead of
            /// throwing.
            /// </summary>
            public List<PartitionFsEntry> ListDirectory(string path)
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(path)) path = "/";
                    if (!path.StartsWith("/")) path = "/" + path;

                    using (var reader = new SuperExt4Reader.Core.F2FS.F2FSFilesystem(
                        new F2fsPartitionImageReader(this)))
                    {
                        var mountTask = reader.MountAsync();
                        mountTask.Wait();
                        if (!mountTask.Result) return null;

                        var directory = new SuperExt4Reader.Core.F2FS.F2FSDirectory(reader);
                        uint dirIno;
                        // The root is taken from the superblock's root inode number, and other
                        // paths are resolved through the directory lookup.
                        if (path == "/")
                        {
                            dirIno = reader.SuperBlock.RootIno;
                        }
                        else
                        {
                            var resolveTask = directory.ResolvePathAsync(path);
                            resolveTask.Wait();
                            dirIno = resolveTask.Result;
                        }

                        if (dirIno == 0) return null;

                        var nodeTask = reader.ReadNodeAsync(dirIno);
                        nodeTask.Wait();
                        var dirNode = nodeTask.Result;
                        // A node footer whose Nid is 0 is treated as a node that could not be
                        // read.
                        if (dirNode.Footer.Nid == 0 || !dirNode.I.IsDirectory())
                            return null;

                        var listTask = directory.ListAsync(dirNode);
                        listTask.Wait();
                        var entries = new List<PartitionFsEntry>();
                        foreach (var e in listTask.Result)
                        {
                            bool isDir = e.IsDirectory;
                            bool isReg = e.IsRegularFile;
                            // The directory record's types serve as a fallback, and the child
                            // node's own type and size replace them when it reads.
                            bool isLnk = e.FileType == F2FSConstants.F2FS_FT_SYMLINK;
                            ulong size = 0;

                            try
                            {
                                var resolveEntryTask = reader.ReadNodeAsync(e.Ino);
                                resolveEntryTask.Wait();
                                var childNode = resolveEntryTask.Result;
                                if (childNode.Footer.Nid != 0)
                                {
                                    isDir = childNode.I.IsDirectory();
                                    isReg = childNode.I.IsRegularFile();
                                    isLnk = childNode.I.IsSymlink();
                                    size = childNode.I.ISize;
                                }
                            }
                            catch
                            {
                                // Keep fallback metadata from directory record.
                            }

                            // The unsigned size is clamped to long.MaxValue before being stored.
                            entries.Add(new PartitionFsEntry
                            {
                                Name = e.Name,
                                FullPath = CombineFsPath(path, e.Name),
                                Inode = e.Ino,
                                Size = size > (ulong)long.MaxValue ? long.MaxValue : (long)size,
                                IsDirectory = isDir,
                                IsRegularFile = isReg,
                                IsSymlink = isLnk,
                                FileSystem = "f2fs"
                            });
                        }
                        entries.Sort(PartitionFsEntry.CompareForDisplay);
                        return entries;
                    }
                }
                catch
                {
                    return null;
                }
            }

            /// <summary>
            /// Builds child paths the same way as the ext4 reader's helper.
            /// </summary>
            private static string CombineFsPath(string parent, string name)
            {
                if (string.IsNullOrEmpty(parent) || parent == "/")
                    return "/" + name;
                return parent.TrimEnd('/') + "/" + name;
            }

            // ---- IF2FSImageReader adapter backed by the partition's ReadAt ----
            private class F2fsPartitionImageReader : SuperExt4Reader.Core.F2FS.IO.IF2FSImageReader, IDisposable
            {
                /// <summary>
                /// Adapts the partition to the F2FS image-reader interface, so the filesystem sees
                /// only partition-relative offsets.
                /// </summary>
                private readonly ReaderCore.F2fsPartitionReader _partition;
                private bool _disposed;

                public F2fsPartitionImageReader(ReaderCore.F2fsPartitionReader partition)
                {
                    _partition = partition;
                }

                /// <summary>
                /// The total size comes from the partition, and blocks are the F2FS fixed block
                /// size.
                /// </summary>
                public long TotalSize => _partition.Size;
                public int BlockSize => F2FSConstants.F2FS_BLKSIZE;
                public bool IsValid => !_disposed;

                public System.Threading.Tasks.Task<int> ReadAsync(long offset, byte[] buffer,
                    int bufferOffset, int count)
                {
                    if (_disposed)
                        throw new ObjectDisposedException(nameof(F2fsPartitionImageReader));

                    // Clamp to partition bounds to avoid beyond-end exceptions.
                    long remain = TotalSize - offset;
                    // count is cut to the bytes left in the partition. Example: size 1000, offset
                    // 900 and count 200 read and report 100.
                    if (count > remain) count = (int)remain;

                    var data = _partition.ReadAt(offset, count);
                    Buffer.BlockCopy(data, 0, buffer, bufferOffset, count);
                    return System.Threading.Tasks.Task.FromResult(count);
                }

                /// <summary>
                /// The block address is multiplied by the F2FS block size to get the byte offset,
                /// and the partition's bounds check applies.
                /// </summary>
                public System.Threading.Tasks.Task<byte[]> ReadBlockAsync(long blockAddress)
                {
                    var data = _partition.ReadAt(blockAddress * BlockSize, BlockSize);
                    return System.Threading.Tasks.Task.FromResult(data);
                }

                /// <summary>
                /// Disposing only marks the adapter, and ReadAsync throws after that. The partition
                /// reader itself stays usable.
                /// </summary>
                public void Dispose() => _disposed = true;
            }
        }
    }
}
