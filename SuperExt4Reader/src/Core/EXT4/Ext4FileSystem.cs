/*
 * Opens an ext4 image, optionally starting at a byte offset inside a larger file, for exclusive
 * read-write access. The constructor parses the superblock and the group descriptor table once.
 * Paths are resolved by scanning directory entries, starting from root inode 2. Reads follow inode
 * number, then group descriptor, then inode table slot, then the extent header, then the data
 * blocks; only depth-0 extent trees with at most four in-inode extents are read. A delete runs in
 * a fixed order: it collects the inode's blocks while the inode is still intact, zeroes the inode
 * field of the parent's directory entry, zeroes the inode, clears bitmap bits (each change also
 * adjusts and re-checksums its group descriptor), and finally adds to the superblock free counts.
 * The cached superblock free counts are shared state, updated after every delete so later deletes
 * on the same instance build on them.
 */
using System;
using System.IO;
using static SuperExt4Reader.ReaderCore;

namespace SuperExt4Reader.Core.EXT4
{
    /// <summary>
    /// EXT4 file system operations with read/write support
    /// </summary>
    internal class Ext4FileSystem : IDisposable
    {
        /// <summary>
        /// The one stream used by every method. Each read and write seeks explicitly first, because
        /// the methods share its position.
        /// </summary>
        private readonly FileStream _fs;
        /// <summary>
        /// Byte position of the filesystem's start in the image file. It is added to every computed
        /// position, so block N lives at _baseOffset + N * BlockSize.
        /// </summary>
        private readonly long _baseOffset;
        /// <summary>
        /// Parsed superblock. Its Raw bytes are kept for the checksum seed, the uuid and the inode
        /// count.
        /// </summary>
        private readonly Ext4Super _super;
        /// <summary>
        /// Indexed by group number and read only once. Later count changes go straight to disk:
        /// UpdateGroupDescriptor re-reads the on-disk descriptor instead of using these objects.
        /// </summary>
        private readonly System.Collections.Generic.List<Ext4GroupDescriptor> _groupDescriptors;
        /// <summary>
        /// Bytes per descriptor: 32, or s_desc_size when the 64-bit feature is set.
        /// ReadGroupDescriptors sets it; UpdateGroupDescriptor uses it to find and size a
        /// descriptor.
        /// </summary>
        private int _descSize;
        private bool _disposed = false;

        public Ext4FileSystem(string imagePath, long baseOffset = 0)
        {
            // FileShare.None makes any other open of the file fail while this instance lives, so
            // the stream must be closed on every path, including constructor failure.
            _fs = new FileStream(imagePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            _baseOffset = baseOffset;
            try
            {
                byte[] sb = new byte[1024];
                // The superblock always sits 1024 bytes from the filesystem start, whatever the
                // block size.
                _fs.Seek(_baseOffset + 1024, SeekOrigin.Begin);
                if (_fs.Read(sb, 0, 1024) != 1024)
                    throw new IOException("Failed to read superblock");

                // s_magic is at offset 56 of the superblock.
                ushort magic = BitConverter.ToUInt16(sb, 56);
                if (magic != EXT4_MAGIC)
                    throw new InvalidDataException($"Not a valid EXT4 filesystem (magic = 0x{magic:X4})");

                // Order matters: ReadGroupDescriptors reads _super, so the superblock must be
                // parsed first.
                _super = ParseSuperBlock(sb);
                _groupDescriptors = ReadGroupDescriptors();
            }
            catch
            {
                // The stream is opened exclusively, so it is closed here rather than left to the GC.
                _fs.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Block size is 1024 shifted left by s_log_block_size; for example 2 gives 4096. The
        /// volume name is the 16 bytes at offset 120, cut at the first zero byte, or all 16 if
        /// there is none.
        /// </summary>
        private Ext4Super ParseSuperBlock(byte[] sb)
        {
            uint logBlockSize = BitConverter.ToUInt32(sb, 24);
            byte[] nameBuf = new byte[16];
            Buffer.BlockCopy(sb, 120, nameBuf, 0, 16);
            int nameLen = Array.IndexOf(nameBuf, (byte)0);
            if (nameLen < 0) nameLen = 16;

            return new Ext4Super
            {
                BlockSize = (uint)(1024 << (int)logBlockSize),
                InodesPerGroup = BitConverter.ToUInt32(sb, 40),
                BlocksPerGroup = BitConverter.ToUInt32(sb, 32),
                FirstDataBlock = BitConverter.ToUInt32(sb, 20),
                InodeSize = BitConverter.ToUInt16(sb, 88),
                VolumeName = System.Text.Encoding.ASCII.GetString(nameBuf, 0, nameLen),
                Raw = sb,
                FreeBlocksCount = BitConverter.ToUInt32(sb, 12),
                FreeInodesCount = BitConverter.ToUInt32(sb, 16),
                State = BitConverter.ToUInt16(sb, 58),
                Flags = BitConverter.ToUInt32(sb, 0x160),
                FeatureRoCompat = BitConverter.ToUInt32(sb, 100)
            };
        }

        /// <summary>
        /// Read group descriptor table
        /// </summary>
        private System.Collections.Generic.List<Ext4GroupDescriptor> ReadGroupDescriptors()
        {
            var gds = new System.Collections.Generic.List<Ext4GroupDescriptor>();

            // Group descriptors start at block after superblock
            long gdtBlock = _super.FirstDataBlock + 1;
            // With 4096-byte blocks FirstDataBlock is 0, so the table starts at block 1 (byte
            // 4096). With 1024-byte blocks it is 1, so the table is at block 2 (byte 2048).
            long gdtOffset = _baseOffset + gdtBlock * _super.BlockSize;

            // Calculate number of groups from s_inodes_count
            uint groupCount = (BitConverter.ToUInt32(_super.Raw, 0) + _super.InodesPerGroup - 1) / _super.InodesPerGroup;

            // Read GDT (each descriptor is 32 bytes for 32-bit, s_desc_size (64) bytes with INCOMPAT_64BIT)
            _descSize = (BitConverter.ToUInt32(_super.Raw, 0x60) & 0x80) != 0 ? BitConverter.ToUInt16(_super.Raw, 0xFE) : 32;
            // The buffer holds at least one full block, or every descriptor if they need more
            // room.
            byte[] gdt = new byte[Math.Max(_super.BlockSize, groupCount * _descSize)];
            _fs.Seek(gdtOffset, SeekOrigin.Begin);
            // Only a read shorter than one 32-byte descriptor counts as a failure; bytes not read
            // stay zero in the buffer.
            if (_fs.Read(gdt, 0, gdt.Length) < 32)
                throw new IOException("Failed to read group descriptors");

            // Parse group descriptors
            for (uint i = 0; i < groupCount; i++)
            {
                int offset = (int)i * _descSize;
                // Parsing stops at the first descriptor that would run past the buffer.
                if (offset + 32 > gdt.Length) break;

                // Only the low 32-bit and low 16-bit halves are read here, so the high halves of
                // 64-byte descriptors do not affect these fields.
                var gd = new Ext4GroupDescriptor
                {
                    BlockBitmapBlock = BitConverter.ToUInt32(gdt, offset + 0x00),
                    InodeBitmapBlock = BitConverter.ToUInt32(gdt, offset + 0x04),
                    InodeTableBlock = BitConverter.ToUInt32(gdt, offset + 0x08),
                    FreeBlocksCount = BitConverter.ToUInt16(gdt, offset + 0x0C),
                    FreeInodesCount = BitConverter.ToUInt16(gdt, offset + 0x0E),
                    UsedDirsCount = BitConverter.ToUInt16(gdt, offset + 0x10)
                };

                gds.Add(gd);
            }

            return gds;
        }

        /// <summary>
        /// Find inode by path and return its parent inode
        /// </summary>
        public (uint inode, uint parentInode, string fileName) FindInodeWithParent(string path)
        {
            // Null, empty or "/" yield root inode 2 with parent 0. DeleteInode takes parent 0 to
            // mean there is no directory entry to remove.
            if (string.IsNullOrEmpty(path) || path == "/")
                return (2, 0, "");  // Root inode, no parent

            // Empty parts from doubled slashes are skipped below. For example
            // "/system//build.prop" splits into "system", "" and "build.prop".
            path = path.Trim('/');
            string[] parts = path.Split('/');
            uint currentInode = 2;  // Start at root
            uint parentInode = 2;

            for (int i = 0; i < parts.Length; i++)
            {
                string part = parts[i];
                if (string.IsNullOrEmpty(part)) continue;

                uint foundInode = FindInodeInDirectory(currentInode, part);
                // A miss at any level ends the walk with inode 0, which callers treat as not
                // found.
                if (foundInode == 0)
                    return (0, 0, "");  // Not found

                // If this is the last part, return the file's inode and its parent
                if (i == parts.Length - 1)
                {
                    // Returns the found inode, the directory it was found in, and the last path
                    // component as the entry name.
                    return (foundInode, currentInode, part);
                }

                parentInode = currentInode;
                currentInode = foundInode;
            }

            // Reached only when the loop never returns, for example "//", which trims to "" and
            // yields (2, 2, "").
            return (currentInode, parentInode, parts[parts.Length - 1]);
        }

        /// <summary>
        /// Find inode by path (backward compatibility)
        /// </summary>
        public uint FindInode(string path)
        {
            return FindInodeWithParent(path).inode;
        }

        /// <summary>
        /// Linear scan of the directory's data blocks. Each entry holds the inode (4 bytes),
        /// rec_len (2 bytes), name_len (1 byte) and the name starting at byte 8; the file-type byte
        /// at +7 is not used. Returns 0 when the directory cannot be read or the name is absent.
        /// </summary>
        private uint FindInodeInDirectory(uint dirInode, string name)
        {
            byte[] inode = ReadInode(dirInode);
            byte[] data = ReadInodeData(inode);

            if (data == null || data.Length == 0) return 0;

            // Parse directory entries (simple linked list traversal)
            int pos = 0;
            while (pos + 8 <= data.Length)
            {
                uint entryInode = BitConverter.ToUInt32(data, pos);
                ushort recLen = BitConverter.ToUInt16(data, pos + 4);
                byte nameLen = data[pos + 6];

                // A rec_len below the 8-byte header, or past the remaining data, stops the scan;
                // this also prevents looping on a zero length.
                if (recLen < 8 || recLen > data.Length - pos) break;

                // Entries with inode 0 are unused slots. Names are compared exactly, byte-decoded
                // as UTF-8 and case-sensitive.
                if (entryInode != 0 && nameLen > 0 && pos + 8 + nameLen <= data.Length)
                {
                    string entryName = System.Text.Encoding.UTF8.GetString(data, pos + 8, nameLen);
                    if (entryName == name)
                        return entryInode;
                }

                // The scan advances by rec_len rather than by the name length, because rec_len
                // includes padding and any unused space the entry spans.
                pos += recLen;
            }

            return 0;
        }

        /// <summary>
        /// Read inode structure
        /// </summary>
        private byte[] ReadInode(uint inodeNum)
        {
            // Inode numbering starts at 1, so 0 cannot be mapped to a table slot.
            if (inodeNum == 0)
                throw new ArgumentException("Inode 0 is invalid");

            // Calculate which group and offset
            uint group = (inodeNum - 1) / _super.InodesPerGroup;
            uint indexInGroup = (inodeNum - 1) % _super.InodesPerGroup;

            if (group >= _groupDescriptors.Count)
                throw new ArgumentException($"Inode {inodeNum} group {group} out of range");

            var gd = _groupDescriptors[(int)group];

            // Find inode table location
            long inodeTableOffset = _baseOffset + (long)gd.InodeTableBlock * _super.BlockSize;
            // Slot size is s_inode_size (for example 256), not a fixed 128 bytes.
            long inodeOffset = inodeTableOffset + indexInGroup * _super.InodeSize;

            // Read inode
            byte[] inodeBuf = new byte[_super.InodeSize];
            _fs.Seek(inodeOffset, SeekOrigin.Begin);
            if (_fs.Read(inodeBuf, 0, _super.InodeSize) != _super.InodeSize)
                throw new IOException($"Failed to read inode {inodeNum}");

            return inodeBuf;
        }

        /// <summary>
        /// Read data from inode (extents only, no block mapping)
        /// </summary>
        private byte[] ReadInodeData(byte[] inode)
        {
            // Mode is at offset 0. Only the low 32 bits of the size (offset 4) are used.
            ushort mode = BitConverter.ToUInt16(inode, 0x00);
            uint size = BitConverter.ToUInt32(inode, 0x04);

            // Only support files and directories
            if ((mode & EXT4_MODE_MASK) != EXT4_DIR_MODE && (mode & EXT4_MODE_MASK) != EXT4_FILE_MODE)
                return null;  // Not a file or directory

            // Empty file
            if (size == 0)
                return Array.Empty<byte>();

            // Check for extents
            uint flags = BitConverter.ToUInt32(inode, 0x20);
            // Flag 0x00080000 is EXTENTS_FL. Inodes without it are reported and read as null.
            if ((flags & 0x00080000) == 0)  // No extents, use block mapping
            {
                Console.WriteLine("  ⚠ Block mapping not supported yet, only extents");
                return null;
            }

            // Read from extents
            return ReadExtentData(inode, size);
        }

        /// <summary>
        /// i_block (60 bytes at 0x28) holds a 12-byte header followed by up to four 12-byte
        /// extents. The header has the magic at 0, the entry count at 2 and the tree depth at 6.
        /// </summary>
        private byte[] ReadExtentData(byte[] inode, uint size)
        {
            // Parse extent header
            byte[] extentData = new byte[60];  // i_block area
            Buffer.BlockCopy(inode, 0x28, extentData, 0, 60);

            // Check extent header magic
            ushort magic = BitConverter.ToUInt16(extentData, 0);
            if (magic != EXT4_EXTENT_MAGIC)
                return null;

            ushort extEntries = BitConverter.ToUInt16(extentData, 2);
            ushort depth = BitConverter.ToUInt16(extentData, 6);

            // Only leaf extents stored in the inode itself are read; deeper trees return null.
            if (depth != 0)
            {
                Console.WriteLine("  ⚠ Multi-level extents not supported yet");
                return null;
            }

            // Read data from all extents
            var result = new System.Collections.Generic.List<byte>();
            // The cap of 4 is the number of extent entries that fit in i_block after the header.
            for (int i = 0; i < extEntries && i < 4; i++)
            {
                int offset = 12 + i * 12;  // Extent entry = 12 bytes
                uint eLen = BitConverter.ToUInt16(extentData, offset + 4);
                ulong ePStart_hi = BitConverter.ToUInt16(extentData, offset + 6);
                uint ePStart_lo = BitConverter.ToUInt32(extentData, offset + 8);
                // The physical start block joins ee_start_hi (16 bits, at +6) and ee_start_lo (32
                // bits, at +8).
                ulong ePStart = (ePStart_hi << 32) | ePStart_lo;

                // The extent's bytes are capped at what the file still needs. For example, size
                // 5000 with 4096-byte blocks and a 2-block extent gives min(8192, 5000) = 5000;
                // two blocks are read and the first 5000 bytes kept.
                uint blockLen = Math.Min(eLen * _super.BlockSize, size - (uint)result.Count);
                byte[] blocks = ReadBlocks(ePStart, (blockLen + _super.BlockSize - 1) / _super.BlockSize);
                // A short read, as at the end of the image, ends the loop and returns the bytes
                // gathered so far.
                if (blocks.Length < blockLen)
                    break;
                byte[] data = new byte[blockLen];
                Array.Copy(blocks, 0, data, 0, (int)blockLen);

                result.AddRange(data);
                if (result.Count >= size)
                    break;
            }

            return result.ToArray();
        }

        /// <summary>
        /// The result shrinks to the bytes actually read when the image ends early, so callers
        /// compare its length.
        /// </summary>
        private byte[] ReadBlocks(ulong blockNum, uint count)
        {
            long offset = _baseOffset + (long)blockNum * _super.BlockSize;
            byte[] data = new byte[count * _super.BlockSize];

            _fs.Seek(offset, SeekOrigin.Begin);
            int read = _fs.Read(data, 0, data.Length);

            if (read < data.Length)
                Array.Resize(ref data, read);

            return data;
        }

        /// <summary>
        /// Delete an inode and free its blocks
        /// </summary>
        public bool DeleteInode(uint inodeNum, uint parentInode, string fileName)
        {
            // Read inode to find what blocks to free
            byte[] inode = ReadInode(inodeNum);
            // Mode 0 means the slot was already zeroed; false is returned without writing
            // anything. The blocks are gathered next, while the inode still describes them,
            // because ClearInodeEntry erases that information.
            ushort mode = BitConverter.ToUInt16(inode, 0x00);

            if (mode == 0)  // Already deleted
                return false;

            // Get blocks to free
            var blocks = GetInodeBlocks(inode);

            // Remove from parent directory
            if (parentInode > 0)
            {
                // Only the inode field of the matching entry is zeroed; the entry's rec_len chain
                // is left intact.
                RemoveDirectoryEntry(parentInode, fileName, inodeNum);
            }

            // Clear inode
            ClearInodeEntry(inodeNum);

            // Update bitmaps
            UpdateInodeBitmap(inodeNum, false);
            // Each block clears one bit and raises its group's free block count by one, so a
            // descriptor is rewritten once per block. Afterwards the superblock gains blocks.Count
            // free blocks, which includes index and indirect blocks, and one free inode.
            foreach (ulong block in blocks)
            {
                UpdateBlockBitmap(block, false);
            }

            // Update superblock
            UpdateSuperblockCounts(blocks.Count, 1);

            return true;
        }

        /// <summary>
        /// Remove entry from directory
        /// </summary>
        private void RemoveDirectoryEntry(uint parentInode, string entryName, uint targetInode)
        {
            // The parent is read through the same path as lookups, so a directory that
            // ReadInodeData cannot read is left untouched.
            byte[] dirInode = ReadInode(parentInode);
            byte[] dirData = ReadInodeData(dirInode);

            if (dirData == null || dirData.Length == 0) return;

            // Find and zero out the entry
            int pos = 0;
            bool found = false;
            while (pos + 8 <= dirData.Length)
            {
                uint entryInode = BitConverter.ToUInt32(dirData, pos);
                ushort recLen = BitConverter.ToUInt16(dirData, pos + 4);
                byte nameLen = dirData[pos + 6];

                if (recLen < 8 || recLen > dirData.Length - pos) break;

                // Both the inode number and the name must match, so other hard-link names for the
                // same inode keep their entries.
                if (entryInode == targetInode && nameLen > 0 && pos + 8 + nameLen <= dirData.Length)
                {
                    string name = System.Text.Encoding.UTF8.GetString(dirData, pos + 8, nameLen);
                    if (name == entryName)
                    {
                        // Zero out inode in this entry
                        Array.Clear(dirData, pos, 4);
                        // rec_len is kept, so the slot stays in the chain and readers skip it as
                        // an unused entry.
                        found = true;
                        break;
                    }
                }

                pos += recLen;
            }

            // When no entry matched, nothing is written back.
            if (!found) return;

            // Write updated directory data back
            WriteInodeData(parentInode, dirInode, dirData);
        }

        /// <summary>
        /// Write data to an inode's extents
        /// </summary>
        private void WriteInodeData(uint inodeNum, byte[] inode, byte[] data)
        {
            // Parse extent header to find blocks
            uint flags = BitConverter.ToUInt32(inode, 0x20);
            if ((flags & 0x00080000) == 0)  // No extents
            {
                Console.WriteLine("    ⚠ Block mapping write not supported");
                return;
            }

            byte[] extentData = new byte[60];
            Buffer.BlockCopy(inode, 0x28, extentData, 0, 60);

            ushort magic = BitConverter.ToUInt16(extentData, 0);
            if (magic != EXT4_EXTENT_MAGIC) return;

            ushort extEntries = BitConverter.ToUInt16(extentData, 2);
            ushort depth = BitConverter.ToUInt16(extentData, 6);

            // Only flat extent trees with at least one extent are written.
            if (depth != 0 || extEntries == 0) return;

            // With metadata_csum, a directory block ending in a 12-byte tail (inode 0, rec_len 12, type 0xDE)
            // keeps there the crc32c of the inode number, its generation and the entries before the tail
            for (int b = 0; (_super.FeatureRoCompat & 0x400) != 0 && b + _super.BlockSize <= data.Length; b += (int)_super.BlockSize)
            {
                // The tail is the last 12 bytes of each full block. For example, with 4096-byte
                // blocks and b = 0, the tail starts at 4084 and the checksum lands at 4092.
                int tail = b + (int)_super.BlockSize - 12;
                // The tail is recognized by inode 0, rec_len 12 and the byte 0xDE at +7; other
                // blocks are written without checksum changes.
                if (BitConverter.ToUInt32(data, tail) != 0 || BitConverter.ToUInt16(data, tail + 4) != 12 || data[tail + 7] != 0xDE)
                    continue;
                // The crc32c is chained: filesystem seed, then the 4-byte little-endian inode
                // number, then the generation at inode offset 0x64, then the block bytes before
                // the tail.
                uint crc = SuperImageZeroPatcher.Crc32C(SuperImageZeroPatcher.Ext4ChecksumSeed(_super.Raw), BitConverter.GetBytes(inodeNum), 0, 4);
                crc = SuperImageZeroPatcher.Crc32C(crc, inode, 0x64, 4);
                Array.Copy(BitConverter.GetBytes(SuperImageZeroPatcher.Crc32C(crc, data, b, tail - b)), 0, data, tail + 8, 4);
            }

            // Write each extent's share of the data, in the order ReadExtentData read them
            int written = 0;
            // Data is split across extents in the same order and sizes that ReadExtentData used,
            // so each byte returns to the block it came from.
            for (int i = 0; i < extEntries && i < 4 && written < data.Length; i++)
            {
                int offset = 12 + i * 12;
                uint eLen = BitConverter.ToUInt16(extentData, offset + 4);
                ulong ePStart_hi = BitConverter.ToUInt16(extentData, offset + 6);
                uint ePStart_lo = BitConverter.ToUInt32(extentData, offset + 8);
                ulong ePStart = (ePStart_hi << 32) | ePStart_lo;

                // An ee_len above 32768 marks an uninitialized extent; the real length is the
                // value minus 32768.
                if (eLen > 32768) eLen -= 32768;  // Uninitialized extent
                // An extent reaching past the image end stops writing; extents already written
                // stay written.
                if (ePStart + eLen > ImageBlockCount()) return;

                // Calculate block offset
                long blockOffset = _baseOffset + (long)ePStart * _super.BlockSize;

                // Write data
                uint writeLen = Math.Min((uint)(data.Length - written), eLen * _super.BlockSize);
                // Writes are not padded, so the last block keeps whatever bytes follow the data.
                _fs.Seek(blockOffset, SeekOrigin.Begin);
                _fs.Write(data, written, (int)writeLen);
                written += (int)writeLen;
            }
            // Flushed so the directory change reaches the file before the inode and bitmap updates
            // that follow.
            _fs.Flush();
        }

        /// <summary>
        /// Get list of block numbers used by inode
        /// </summary>
        private System.Collections.Generic.List<ulong> GetInodeBlocks(byte[] inode)
        {
            // Collects every block a delete must free: data blocks plus the indirect or extent
            // index blocks that point to them.
            var blocks = new System.Collections.Generic.List<ulong>();

            uint flags = BitConverter.ToUInt32(inode, 0x20);
            if ((flags & 0x00080000) == 0)  // No extents
            {
                // 12 direct, then single, double and triple indirect pointers. Devices, symlinks under
                // 60 bytes and inline data keep other things in i_block.
                ushort type = (ushort)(BitConverter.ToUInt16(inode, 0x00) & EXT4_MODE_MASK);
                // i_block holds block pointers only for regular files, directories and symlinks of
                // at least 60 bytes (shorter symlinks keep their target there), and only when the
                // inline-data flag 0x10000000 is clear.
                bool mapped = (type == EXT4_FILE_MODE || type == EXT4_DIR_MODE || (type == 0xA000 && BitConverter.ToUInt32(inode, 0x04) >= 60))
                    && (flags & 0x10000000) == 0;
                // Math.Max(0, i - 11) gives indirection 0 for slots 0–11, then 1, 2 and 3 for
                // slots 12, 13 and 14.
                for (int i = 0; mapped && i < 15; i++)
                    AddMappedBlocks(BitConverter.ToUInt32(inode, 0x28 + i * 4), Math.Max(0, i - 11), blocks);
                return blocks;
            }

            byte[] extentData = new byte[60];
            Buffer.BlockCopy(inode, 0x28, extentData, 0, 60);

            ushort magic = BitConverter.ToUInt16(extentData, 0);
            // Without the extent magic the list stays empty, so the delete frees no blocks.
            if (magic != EXT4_EXTENT_MAGIC) return blocks;

            ushort extEntries = BitConverter.ToUInt16(extentData, 2);
            ushort depth = BitConverter.ToUInt16(extentData, 6);

            // Deeper trees are walked recursively, starting from the root node held in i_block.
            if (depth != 0)
            {
                AddExtentTreeBlocks(extentData, blocks);
                return blocks;
            }

            ulong imageBlocks = ImageBlockCount();

            // Get blocks from extents
            for (int i = 0; i < extEntries && i < 4; i++)
            {
                int offset = 12 + i * 12;
                uint eLen = BitConverter.ToUInt16(extentData, offset + 4);
                ulong ePStart_hi = BitConverter.ToUInt16(extentData, offset + 6);
                uint ePStart_lo = BitConverter.ToUInt32(extentData, offset + 8);
                ulong ePStart = (ePStart_hi << 32) | ePStart_lo;

                if (eLen > 32768) eLen -= 32768;  // Uninitialized extent
                // Extents reaching past the image end are skipped instead of added.
                if (ePStart + eLen > imageBlocks) continue;

                // Add all blocks in this extent
                for (ulong b = ePStart; b < ePStart + eLen; b++)
                {
                    blocks.Add(b);
                }
            }

            return blocks;
        }

        /// <summary>
        /// Add a block-mapped pointer's block and, for an indirect block, the blocks it points to
        /// </summary>
        private void AddMappedBlocks(ulong block, int indirection, System.Collections.Generic.List<ulong> blocks)
        {
            // A zero pointer is a hole; it and everything it would lead to are skipped.
            if (block == 0) return;
            blocks.Add(block);
            if (indirection == 0) return;

            // The indirect block itself was just added; its 4-byte entries are then followed one
            // level down. A 4096-byte block holds 1024 of them.
            byte[] pointers = ReadBlocks(block, 1);
            for (int i = 0; i + 4 <= pointers.Length; i += 4)
                AddMappedBlocks(BitConverter.ToUInt32(pointers, i), indirection - 1, blocks);
        }

        /// <summary>
        /// Add the blocks below an extent index node: each child node block and, in the leaves,
        /// every block that an extent covers
        /// </summary>
        private void AddExtentTreeBlocks(byte[] node, System.Collections.Generic.List<ulong> blocks)
        {
            // The same routine handles the 60-byte root in i_block and the one-block child nodes
            // read from disk.
            if (node.Length < 12 || BitConverter.ToUInt16(node, 0) != EXT4_EXTENT_MAGIC) return;

            ushort entries = BitConverter.ToUInt16(node, 2);
            ushort depth = BitConverter.ToUInt16(node, 6);
            // The check 24 + i * 12 <= length keeps the 12-byte entry at 12 + i * 12 inside the
            // node; for the 60-byte root that allows four entries.
            for (int i = 0; i < entries && 24 + i * 12 <= node.Length; i++)
            {
                int offset = 12 + i * 12;
                if (depth == 0)
                {
                    uint eLen = BitConverter.ToUInt16(node, offset + 4);
                    if (eLen > 32768) eLen -= 32768;  // Uninitialized extent
                    ulong ePStart = ((ulong)BitConverter.ToUInt16(node, offset + 6) << 32) | BitConverter.ToUInt32(node, offset + 8);
                    for (ulong b = ePStart; b < ePStart + eLen; b++)
                        blocks.Add(b);
                }
                else
                {
                    // Index entries use a different layout from leaves: ei_leaf_lo is at +4 and
                    // ei_leaf_hi at +8.
                    ulong child = ((ulong)BitConverter.ToUInt16(node, offset + 8) << 32) | BitConverter.ToUInt32(node, offset + 4);
                    // The index block is added too, so it is freed along with the data.
                    blocks.Add(child);
                    AddExtentTreeBlocks(ReadBlocks(child, 1), blocks);
                }
            }
        }

        /// <summary>
        /// Counts whole blocks from the filesystem start to the end of the file. For example,
        /// 10,000,000 bytes at 4096 bytes per block give 2441.
        /// </summary>
        private ulong ImageBlockCount()
        {
            long usable = Math.Max(0L, _fs.Length - _baseOffset);
            return (ulong)usable / _super.BlockSize;
        }

        /// <summary>
        /// Clear inode entry (zero it out)
        /// </summary>
        private void ClearInodeEntry(uint inodeNum)
        {
            // Uses the same group and slot math as ReadInode, but an out-of-range group is skipped
            // silently instead of throwing.
            uint group = (inodeNum - 1) / _super.InodesPerGroup;
            uint indexInGroup = (inodeNum - 1) % _super.InodesPerGroup;

            if (group >= _groupDescriptors.Count) return;

            var gd = _groupDescriptors[(int)group];
            long inodeTableOffset = _baseOffset + (long)gd.InodeTableBlock * _super.BlockSize;
            long inodeOffset = inodeTableOffset + indexInGroup * _super.InodeSize;

            // Write zeros
            byte[] zeros = new byte[_super.InodeSize];
            _fs.Seek(inodeOffset, SeekOrigin.Begin);
            _fs.Write(zeros, 0, zeros.Length);
        }

        /// <summary>
        /// Update inode bitmap
        /// </summary>
        private void UpdateInodeBitmap(uint inodeNum, bool allocated)
        {
            // Bits are numbered least significant first within each byte. For example, index 10 is
            // byte 1, mask 0x04.
            uint group = (inodeNum - 1) / _super.InodesPerGroup;
            uint indexInGroup = (inodeNum - 1) % _super.InodesPerGroup;

            if (group >= _groupDescriptors.Count) return;

            var gd = _groupDescriptors[(int)group];
            // A bitmap block beyond the image causes no write and no descriptor change.
            if (gd.InodeBitmapBlock >= ImageBlockCount()) return;
            long bitmapOffset = _baseOffset + (long)gd.InodeBitmapBlock * _super.BlockSize;

            uint byteIndex = indexInGroup / 8;
            if (byteIndex >= _super.BlockSize) return;
            byte bitMask = (byte)(1 << (int)(indexInGroup % 8));

            _fs.Seek(bitmapOffset + byteIndex, SeekOrigin.Begin);
            byte current = (byte)_fs.ReadByte();

            if (allocated)
                current |= bitMask;  // Set bit
            else
                current &= (byte)~bitMask;  // Clear bit

            _fs.Seek(bitmapOffset + byteIndex, SeekOrigin.Begin);
            _fs.WriteByte(current);
            // Freeing an inode adds 1 to the group's free inode count; allocating subtracts 1.
            UpdateGroupDescriptor(group, gd, 0, allocated ? -1 : 1);
        }

        /// <summary>
        /// Update block bitmap
        /// </summary>
        private void UpdateBlockBitmap(ulong blockNum, bool allocated)
        {
            // Block numbers are counted from FirstDataBlock. With 1024-byte blocks (FirstDataBlock
            // 1) and 8192 blocks per group, block 8193 is group 1, index 0.
            uint group = (uint)((blockNum - _super.FirstDataBlock) / _super.BlocksPerGroup);
            uint indexInGroup = (uint)((blockNum - _super.FirstDataBlock) % _super.BlocksPerGroup);

            if (group >= _groupDescriptors.Count) return;

            var gd = _groupDescriptors[(int)group];
            if (gd.BlockBitmapBlock >= ImageBlockCount()) return;
            long bitmapOffset = _baseOffset + (long)gd.BlockBitmapBlock * _super.BlockSize;

            uint byteIndex = indexInGroup / 8;
            if (byteIndex >= _super.BlockSize) return;
            byte bitMask = (byte)(1 << (int)(indexInGroup % 8));

            _fs.Seek(bitmapOffset + byteIndex, SeekOrigin.Begin);
            byte current = (byte)_fs.ReadByte();

            if (allocated)
                current |= bitMask;  // Set bit
            else
                current &= (byte)~bitMask;  // Clear bit

            _fs.Seek(bitmapOffset + byteIndex, SeekOrigin.Begin);
            _fs.WriteByte(current);
            UpdateGroupDescriptor(group, gd, allocated ? -1 : 1, 0);
        }

        /// <summary>
        /// Add freed blocks and inodes to a group descriptor's free counts, and set its checksums: with
        /// metadata_csum the bitmaps' crc32c and its own, with gdt_csum its crc16
        /// </summary>
        private void UpdateGroupDescriptor(uint group, Ext4GroupDescriptor gd, int blocksFreed, int inodesFreed)
        {
            // The descriptor is located at the same table position ReadGroupDescriptors used and
            // re-read from disk, so the on-disk counts are the base. ReadExactly throws if the
            // image ends early.
            long descOffset = _baseOffset + (_super.FirstDataBlock + 1L) * _super.BlockSize + (long)group * _descSize;
            byte[] desc = new byte[_descSize];
            _fs.Seek(descOffset, SeekOrigin.Begin);
            _fs.ReadExactly(desc, 0, desc.Length);

            // A 32-bit field's low half is at lo; its high half, at hi, only in 64-byte descriptors
            uint Get(int lo, int hi) => BitConverter.ToUInt16(desc, lo) | (desc.Length >= hi + 2 ? (uint)BitConverter.ToUInt16(desc, hi) << 16 : 0);
            void Set(int lo, int hi, uint value)
            {
                Array.Copy(BitConverter.GetBytes((ushort)value), 0, desc, lo, 2);
                if (desc.Length >= hi + 2) Array.Copy(BitConverter.GetBytes((ushort)(value >> 16)), 0, desc, hi, 2);
            }

            Set(0x0C, 0x2C, (uint)(Get(0x0C, 0x2C) + blocksFreed));
            Set(0x0E, 0x2E, (uint)(Get(0x0E, 0x2E) + inodesFreed));

            // RO_COMPAT 0x400 is metadata_csum.
            if ((_super.FeatureRoCompat & 0x400) != 0)
            {
                uint seed = SuperImageZeroPatcher.Ext4ChecksumSeed(_super.Raw);
                // Only the bitmap that changed is read again
                if (blocksFreed != 0)
                    Set(0x18, 0x38, SuperImageZeroPatcher.Crc32C(seed, ReadBlocks(gd.BlockBitmapBlock, 1), 0, (int)_super.BlocksPerGroup / 8));
                if (inodesFreed != 0)
                    Set(0x1A, 0x3A, SuperImageZeroPatcher.Crc32C(seed, ReadBlocks(gd.InodeBitmapBlock, 1), 0, (int)_super.InodesPerGroup / 8));
                // bg_checksum at 0x1E is zeroed before hashing the whole descriptor, so it does
                // not feed into itself. The seed is chained with the group number, and the low 16
                // bits are stored.
                desc[0x1E] = desc[0x1F] = 0;
                uint crc = SuperImageZeroPatcher.Crc32C(seed, BitConverter.GetBytes(group), 0, 4);
                Array.Copy(BitConverter.GetBytes((ushort)SuperImageZeroPatcher.Crc32C(crc, desc, 0, desc.Length)), 0, desc, 0x1E, 2);
            }
            else if ((_super.FeatureRoCompat & 0x10) != 0)  // gdt_csum: crc16 of the uuid, the group and the descriptor but its checksum
            {
                // Bytes after the checksum, from 0x20, exist only in 64-byte descriptors; with
                // 32-byte ones that count is 0.
                ushort crc = Crc16(Crc16(Crc16(0xFFFF, _super.Raw, 0x68, 16), BitConverter.GetBytes(group), 0, 4), desc, 0, 0x1E);
                Array.Copy(BitConverter.GetBytes(Crc16(crc, desc, 0x20, desc.Length - 0x20)), 0, desc, 0x1E, 2);
            }

            // Written back in place, to the same position it was read from.
            _fs.Seek(descOffset, SeekOrigin.Begin);
            _fs.Write(desc, 0, desc.Length);
        }

        /// <summary>
        /// crc16 (polynomial 0x8005, bits reversed) as gdt_csum uses it
        /// </summary>
        private static ushort Crc16(ushort crc, byte[] data, int offset, int count)
        {
            // Each byte is XORed in, then eight shift steps run, least significant bit first;
            // 0xA001 is 0x8005 with its bits reversed.
            for (int i = offset; i < offset + count; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = (ushort)((crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1);
            }
            return crc;
        }

        /// <summary>
        /// Update superblock free counts
        /// </summary>
        private void UpdateSuperblockCounts(int blocksFreed, int inodesFreed)
        {
            // Compute new free counts
            uint newBlocksFree = _super.FreeBlocksCount + (uint)blocksFreed;
            // The counts start from the cached superblock values, not from a fresh disk read.
            uint newInodesFree = _super.FreeInodesCount + (uint)inodesFreed;

            // Write back to disk
            _fs.Seek(_baseOffset + 1024 + 0x000C, SeekOrigin.Begin);
            // s_free_blocks_count_lo is at superblock offset 0x0C and s_free_inodes_count at 0x10.
            _fs.Write(BitConverter.GetBytes(newBlocksFree), 0, 4);

            _fs.Seek(_baseOffset + 1024 + 0x0010, SeekOrigin.Begin);
            _fs.Write(BitConverter.GetBytes(newInodesFree), 0, 4);

            // With metadata_csum (RO_COMPAT 0x400), s_checksum covers the bytes before it
            if ((_super.FeatureRoCompat & 0x400) != 0)
            {
                byte[] sb = new byte[1024];
                _fs.Seek(_baseOffset + 1024, SeekOrigin.Begin);
                // The superblock is re-read after the two writes so the crc32c (seed ~0, over the
                // first 0x3FC bytes) covers the new counts; it is stored at 0x3FC.
                _fs.ReadExactly(sb, 0, 1024);
                _fs.Seek(_baseOffset + 1024 + 0x3FC, SeekOrigin.Begin);
                _fs.Write(BitConverter.GetBytes(SuperImageZeroPatcher.Crc32C(~0u, sb, 0, 0x3FC)), 0, 4);
            }

            // Keep the cached counts, so a second delete in this session adds to these.
            _super.FreeBlocksCount = newBlocksFree;
            _super.FreeInodesCount = newInodesFree;

            // The flush also covers the earlier writes made through this stream during the delete.
            _fs.Flush();
        }

        /// <summary>
        /// Dispose unmanaged resources
        /// </summary>
        public void Dispose()
        {
            // The flag makes repeated calls harmless; the finalizer calls this too.
            if (_disposed)
                return;

            _fs?.Close();
            _fs?.Dispose();
            _disposed = true;

            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Destructor
        /// </summary>
        ~Ext4FileSystem()
        {
            // Runs only if Dispose was never called, since Dispose suppresses finalization.
            Dispose();
        }
    }
}
