using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using SuperExt4Reader.Core.F2FS.Structures;
using SuperExt4Reader.Core.F2FS.Utils;

namespace SuperExt4Reader.Core.F2FS
{
    /// <summary>
    /// F2FS Directory operations.
    /// </summary>
    public class F2FSDirectory
    {
        private readonly F2FSFilesystem _fs;

        public F2FSDirectory(F2FSFilesystem fs)
        {
            _fs = fs;
        }

        /// <summary>
        /// Directory entry info
        /// </summary>
        public sealed class F2FSDirectoryEntryInfo
        {
            public string Name { get; set; } // Filename
            public uint Ino { get; set; } // Inode number
            public byte FileType { get; set; } // File type
            public bool IsDirectory { get; set; } // Is directory
            public bool IsRegularFile { get; set; } // Is regular file
        }

        /// <summary>
        /// Lists directory entries for a directory inode.
        /// </summary>
        /// <param name="dirNode">Directory inode</param>
        /// <returns>Directory entry list</returns>
        public async Task<List<F2FSDirectoryEntryInfo>> ListAsync(F2FSNode dirNode)
        {
            if (!dirNode.I.IsDirectory())
            {
                throw new ArgumentException("Node is not a directory");
            }

            List<F2FSDirectoryEntryInfo> result = new List<F2FSDirectoryEntryInfo>();

            // Check for inline dentry
            if (dirNode.I.HasInlineDentry())
            {
                return result; // Inline dentry handling is skipped
            }

            int numBlocks = GetDirectoryBlockCount(dirNode.I.ISize);

            // Iterate all data blocks
            for (int blockIndex = 0; blockIndex < numBlocks; blockIndex++)
            {
                uint blockAddr = await GetDataBlockAddressAsync(dirNode, blockIndex);
                if (blockAddr == 0) continue;

                byte[] blockData = await _fs._reader.ReadBlockAsync(blockAddr);
                F2FSDentryBlock dentryBlock = BinaryHelper.ReadStruct<F2FSDentryBlock>(blockData, 0);

                // Scan dentry block bitmap
                CollectDentryBlock(dentryBlock, result);
            }

            return result;
        }

        /// <summary>
        /// Collects directory entries in a single block into the result list.
        /// </summary>
        private void CollectDentryBlock(F2FSDentryBlock dentryBlock, List<F2FSDirectoryEntryInfo> result)
        {
            for (int i = 0; i < F2FSConstants.NR_DENTRY_IN_BLOCK; i++)
            {
                // Check bitmap
                if (!dentryBlock.IsBitSet(i)) continue;

                // Get dentry
                F2FSDirEntry dentry = dentryBlock.GetDentry(i);

                if (!dentry.IsValid()) continue;

                // Get filename
                string filename = dentryBlock.GetFilename(i, dentry.NameLen);

                // Skip .  and ..
                if (filename == "." || filename == "..")
                {
                    int dotSlots = F2FSConstants.GetDentrySlots(dentry.NameLen);
                    i += (dotSlots - 1); // Skip slots
                    continue;
                }

                result.Add(new F2FSDirectoryEntryInfo
                {
                    Name = filename,
                    Ino = dentry.Ino,
                    FileType = dentry.FileType,
                    IsDirectory = dentry.IsDirectory(),
                    IsRegularFile = dentry.IsRegularFile()
                });

                // Compute occupied slots
                int slots = F2FSConstants.GetDentrySlots(dentry.NameLen);
                i += (slots - 1); // Skip current slot group
            }
        }

        /// <summary>
        /// Looks up a filename under a directory and returns inode ID.
        /// </summary>
        /// <param name="dirNode">Directory inode</param>
        /// <param name="name">Filename</param>
        /// <returns>Inode id (0 if missing)</returns>
        public async Task<uint> LookupAsync(F2FSNode dirNode, string name)
        {
            if (!dirNode.I.IsDirectory())
            {
                throw new ArgumentException("Node is not a directory");
            }

            uint hash = CalculateNameHash(name);

            // Check inline dentry
            if (dirNode.I.HasInlineDentry())
            {
                return await LookupInlineDentryAsync(dirNode, name, hash);
            }

            // Regular directory: iterate dentry blocks
            return await LookupRegularDentryAsync(dirNode, name, hash);
        }

        /// <summary>
        /// Looks up in an inline dentry directory.
        /// </summary>
        private Task<uint> LookupInlineDentryAsync(F2FSNode dirNode, string name, uint hash)
        {
            // Inline dentry handling not ported; return not found
            return Task.FromResult(0u);
        }

        /// <summary>
        /// Looks up in a regular (non-inline) directory's dentry blocks.
        /// Iterates all data blocks, reads each dentry block, and runs a hash
        /// + name match to find the matching entry.
        /// </summary>
        private async Task<uint> LookupRegularDentryAsync(F2FSNode dirNode, string name, uint hash)
        {
            int numBlocks = GetDirectoryBlockCount(dirNode.I.ISize);

            // Iterate all data blocks to search the dentry list
            for (int blockIndex = 0; blockIndex < numBlocks; blockIndex++)
            {
                uint blockAddr = await GetDataBlockAddressAsync(dirNode, blockIndex);
                if (blockAddr == 0) continue;

                byte[] blockData = await _fs._reader.ReadBlockAsync(blockAddr);
                F2FSDentryBlock dentryBlock = BinaryHelper.ReadStruct<F2FSDentryBlock>(blockData, 0);

                // Search within dentry block
                uint found = SearchDentryBlock(dentryBlock, name, hash);
                if (found != 0)
                {
                    return found;
                }
            }

            return 0;
        }

        /// <summary>
        /// Searches a dentry block's slot bitmap to locate a name match.
        /// </summary>
        private uint SearchDentryBlock(F2FSDentryBlock dentryBlock, string name, uint hash)
        {
            int nameLen = Encoding.UTF8.GetByteCount(name);

            for (int i = 0; i < F2FSConstants.NR_DENTRY_IN_BLOCK; i++)
            {
                // Check bitmap
                if (!dentryBlock.IsBitSet(i)) continue;

                // Get dentry
                F2FSDirEntry dentry = dentryBlock.GetDentry(i);

                // Filename lookup
                string filename = dentryBlock.GetFilename(i, dentry.NameLen);

                // Hash compare
                uint dentryHash = dentry.HashCode & 0x7FFFFFFF; // Drop collision bit
                uint searchHash = hash & 0x7FFFFFFF;

                if (dentryHash != searchHash || dentry.NameLen != nameLen)
                {
                    // Skip
                    int skippedSlots = F2FSConstants.GetDentrySlots(dentry.NameLen);
                    i += (skippedSlots - 1);
                    continue;
                }

                // Name compare
                if (filename == name)
                {
                    return dentry.Ino;
                }

                // Compute occupied slots
                int slots = F2FSConstants.GetDentrySlots(dentry.NameLen);
                i += (slots - 1);
            }

            return 0;
        }

        /// <summary>
        /// Gets the number of directory data blocks to scan, limited to the blocks that can be addressed.
        /// </summary>
        private static int GetDirectoryBlockCount(ulong dirSize)
        {
            ulong blocks = dirSize / F2FSConstants.F2FS_BLKSIZE + (dirSize % F2FSConstants.F2FS_BLKSIZE != 0 ? 1ul : 0ul);
            ulong maxBlocks = (ulong)F2FSConstants.DEF_ADDRS_PER_INODE + 2ul * F2FSConstants.DEF_ADDRS_PER_BLOCK;
            return (int)Math.Min(blocks, maxBlocks);
        }

        /// <summary>
        /// Gets data block address for a block index.
        /// </summary>
        private async Task<uint> GetDataBlockAddressAsync(F2FSNode fileNode, int blockIndex)
        {
            // Direct addressing
            int addrsPerInode = fileNode.I.AddrsPerInode();
            if (blockIndex < addrsPerInode)
            {
                return await GetDirectBlockAddressAsync(fileNode, blockIndex);
            }

            blockIndex -= addrsPerInode;

            // First indirect block
            if (blockIndex < F2FSConstants.DEF_ADDRS_PER_BLOCK)
            {
                return await GetIndirectBlockAddressAsync(fileNode, 0, blockIndex);
            }

            blockIndex -= F2FSConstants.DEF_ADDRS_PER_BLOCK;

            // Second indirect block
            if (blockIndex < F2FSConstants.DEF_ADDRS_PER_BLOCK)
            {
                return await GetIndirectBlockAddressAsync(fileNode, 1, blockIndex);
            }

            return 0; // Deeper levels are not handled
        }

        /// <summary>
        /// Gets direct block address.
        /// </summary>
        private unsafe Task<uint> GetDirectBlockAddressAsync(F2FSNode fileNode, int index)
        {
            uint* addrPtr = &fileNode.I.IAddrOrExtra.FixedElementField;
            return Task.FromResult(addrPtr[fileNode.I.ExtraAddrs() + index]);
        }

        /// <summary>
        /// Gets indirect block address.
        /// </summary>
        private async Task<uint> GetIndirectBlockAddressAsync(F2FSNode fileNode, int indirectIndex, int blockIndex)
        {
            uint nid = GetIndirectNid(fileNode, indirectIndex);

            if (nid == 0) return 0;

            F2FSNode indirectNode = await _fs.ReadNodeAsync(nid);

            return GetNodeBlockAddress(indirectNode, blockIndex);
        }

        /// <summary>
        /// Gets the NID of the indirect node referenced by the inode.
        /// </summary>
        private unsafe uint GetIndirectNid(F2FSNode fileNode, int indirectIndex)
        {
            return indirectIndex == 0 ? fileNode.I.INid0[0] : fileNode.I.INid1[0];
        }

        /// <summary>
        /// Reads a block address from an indirect node.
        /// </summary>
        private unsafe uint GetNodeBlockAddress(F2FSNode indirectNode, int blockIndex)
        {
            uint* addrPtr = &indirectNode.IAddrOrExtra.FixedElementField;
            return addrPtr[blockIndex];
        }

        /// <summary>
        /// Calculates hash of a filename (F2FS dentry hash).
        /// f2fs uses TEA (Tiny Encryption Algorithm) to compute directory entry hash
        /// </summary>
        private uint CalculateNameHash(string name)
        {
            byte[] data = Encoding.UTF8.GetBytes(name);
            int len = data.Length;

            // Fast path: special entries
            if (len <= 2 && data[0] == '.')
            {
                if (len == 1 || data[1] == '.')
                {
                    return F2FSConstants.F2FS_DOT_HASH; // Handle '.' and '..'
                }
            }

            // TEA state
            uint[] buf = new uint[4];
            buf[0] = 0x67452301;
            buf[1] = 0xefcdab89;
            buf[2] = 0x98badcfe;
            buf[3] = 0x10325476;

            uint[] msgBuf = new uint[8];
            int offset = 0;

            while (true)
            {
                // Convert 16-byte block to u32[4]
                Str2HashBuf(data, offset, len, msgBuf, 4);
                TEATransform(buf, msgBuf);

                offset += 16;
                if (len <= 16)
                {
                    break; // Last block
                }
                len -= 16;
            }

            return buf[0]; // Return first word as hash
        }

        /// <summary>
        /// Converts a string block to u32 pack.
        /// Packs up to num*4 bytes big-endian into words seeded with a length pad;
        /// a partially filled word is emitted next, and the remaining slots get the pad.
        /// </summary>
        private void Str2HashBuf(byte[] msg, int offset, int len, uint[] buf, int num)
        {
            // Pad value
            uint pad = (uint)len | ((uint)len << 8);
            pad |= pad << 16;

            uint val = pad;

            // Compute slot count
            int cap = (num) * 4;
            if (len > cap)
            {
                len = cap;
            }

            int bufIdx = 0;
            for (int i = 0; i < len; i++)
            {
                if ((i % 4) == 0)
                {
                    val = pad;
                }
                int idx = offset + i;
                if (idx < msg.Length)
                {
                    val = msg[idx] + (val << 8);
                }
                else
                {
                    val <<= 8; // Missing bytes are padded with 0 (shift, no add)
                }
                if ((i % 4) == 3)
                {
                    buf[bufIdx++] = val;
                    val = pad;
                    num--;
                }
            }

            // Emit the partially filled word, then pad the remaining slots
            if ((num = num - 1) >= 0)
            {
                buf[bufIdx++] = val;
            }
            for (; (num = num - 1) >= 0;)
            {
                buf[bufIdx++] = pad;
            }
        }

        /// TEA (Tiny Encryption Algorithm) hash transform.
        /// Mixes 4 input words into the first two state words over 16 rounds,
        /// accumulating into Buf via delta.
        private void TEATransform(uint[] buf, uint[] input)
        {
            uint sum = 0;
            uint b0 = buf[0], b1 = buf[1];
            uint a = input[0], b = input[1], c = input[2], d = input[3];
            const uint Delta = 0x9E3779B9;

            int n = 16;
            do
            {
                sum += Delta;
                b0 += ((b1 << 4) + a) ^ (b1 + sum) ^ ((b1 >> 5) + b);
                b1 += ((b0 << 4) + c) ^ (b0 + sum) ^ ((b0 >> 5) + d);
            } while (--n > 0);

            buf[0] += b0;
            buf[1] += b1;
        }

        /// <summary>
        /// Resolves a path, starting at the root directory, to an inode number.
        /// </summary>
        public async Task<uint> ResolvePathAsync(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return 0;
            }

            // Load root inode
            F2FSNode rootNode = await _fs.GetRootInodeAsync();

            if (rootNode.Footer.Nid == 0)
            {
                return 0;
            }

            uint currentIno = _fs.SuperBlock.RootIno;

            // Split path components
            string[] parts = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);

            F2FSNode currentNode = rootNode;

            foreach (string part in parts)
            {
                if (!currentNode.I.IsDirectory())
                {
                    return 0;
                }

                // Lookup current directory
                uint nextIno = await LookupAsync(currentNode, part);
                if (nextIno == 0)
                {
                    return 0;
                }

                // Load next inode
                currentNode = await _fs.ReadNodeAsync(nextIno);
                if (currentNode.Footer.Nid == 0)
                {
                    return 0;
                }

                currentIno = nextIno;
            }

            return currentIno;
        }
    }
}
