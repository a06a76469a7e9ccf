using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using SuperExt4Reader.Core.F2FS.Structures;
using SuperExt4Reader.Core.F2FS.Utils;

namespace SuperExt4Reader.Core.F2FS
{
    /// <summary>
    /// F2FS File Reader - Reads file data
    /// </summary>
    public class F2FSFileReader
    {
        private readonly F2FSFilesystem _fs;
        private readonly F2FSDirectory _dir;

        public F2FSFileReader(F2FSFilesystem fs)
        {
            _fs = fs;
            _dir = new F2FSDirectory(fs);
        }


        /// <summary>
        /// Read a file by inode number.
        /// </summary>
        /// <param name="ino">Inode Number</param>
        /// <returns>File contents</returns>
        public async Task<byte[]> ReadFileAsync(uint ino)
        {
            // Load inode
            F2FSNode fileNode = await _fs.ReadNodeAsync(ino);

            if (fileNode.Footer.Nid == 0)
            {
                return null;
            }

            if (!fileNode.I.IsRegularFile())
            {
                return null;
            }

            // Read file contents
            return await ReadFileContentAsync(fileNode);
        }

        /// <summary>
        /// Reads a file by path.
        /// </summary>
        /// <param name="path">Absolute path such as /build.prop</param>
        /// <returns>File contents</returns>
        public async Task<byte[]> ReadFileByPathAsync(string path)
        {
            // Resolve path to inode id
            uint ino = await _dir.ResolvePathAsync(path);

            if (ino == 0)
            {
                return null;
            }

            return await ReadFileAsync(ino);
        }

        /// <summary>
        /// Reads a file as UTF-8 by path.
        /// </summary>
        public async Task<string> ReadTextFileByPathAsync(string path)
        {
            byte[] data = await ReadFileByPathAsync(path);
            if (data == null)
            {
                return null;
            }
            return Encoding.UTF8.GetString(data);
        }

        /// <summary>
        /// Reads file body.
        /// </summary>
        private async Task<byte[]> ReadFileContentAsync(F2FSNode fileNode)
        {
            ulong fileSize = fileNode.I.ISize;

            if (fileSize == 0)
            {
                return Array.Empty<byte>();
            }

            // Check inline data
            if (fileNode.I.HasInlineData())
            {
                return ReadInlineData(fileNode);
            }

            // Regular block data
            return await ReadRegularFileDataAsync(fileNode, fileSize);
        }

        /// <summary>
        /// Reads inline data.
        /// </summary>
        private unsafe byte[] ReadInlineData(F2FSNode fileNode)
        {
            int size = (int)Math.Min(3692ul, fileNode.I.ISize);
            byte[] data = new byte[size];

            fixed (byte* dstPtr = data)
            {
                // Inline data starts at the second i_addr slot after the extra attributes; the first is reserved.
                byte* srcPtr = (byte*)(&fileNode.I.IAddrOrExtra.FixedElementField + fileNode.I.ExtraAddrs() + 1);
                for (int i = 0; i < size; i++)
                {
                    dstPtr[i] = srcPtr[i];
                }
            }
            return data;
        }

        /// <summary>
        /// Reads regular file data block by block.
        /// </summary>
        private async Task<byte[]> ReadRegularFileDataAsync(F2FSNode fileNode, ulong fileSize)
        {
            int blockSize = F2FSConstants.F2FS_BLKSIZE;

            // The size must fit in a single array and within the blocks this reader can address
            ulong maxAddressableBlocks = (ulong)F2FSConstants.DEF_ADDRS_PER_INODE
                + 2ul * F2FSConstants.DEF_ADDRS_PER_BLOCK
                + (ulong)F2FSConstants.NIDS_PER_BLOCK * F2FSConstants.NIDS_PER_BLOCK;
            if (fileSize > int.MaxValue || fileSize > maxAddressableBlocks * (ulong)blockSize)
            {
                return null;
            }

            byte[] result = new byte[fileSize];
            int numBlocks = (int)((fileSize + (ulong)blockSize - 1) / (ulong)blockSize);

            int bytesRead = 0;

            for (int blockIndex = 0; blockIndex < numBlocks; blockIndex++)
            {
                uint blockAddr = await GetDataBlockAddressAsync(fileNode, blockIndex);

                if (blockAddr == 0)
                {
                    // Sparse file - fill with zeros
                    int bytesToFill = Math.Min(blockSize, (int)(fileSize - (ulong)bytesRead));
                    for (int i = 0; i < bytesToFill; i++)
                    {
                        result[bytesRead + i] = 0;
                    }
                    bytesRead += bytesToFill;
                    continue;
                }

                // Read block
                byte[] blockData = await _fs._reader.ReadBlockAsync(blockAddr);

                // Copy data
                int bytesToCopy = Math.Min(blockSize, (int)(fileSize - (ulong)bytesRead));
                Array.Copy(blockData, 0, result, bytesRead, bytesToCopy);
                bytesRead += bytesToCopy;
            }

            return result;
        }

        /// <summary>
        /// Gets the data block address for a given block index, resolving
        /// direct, single-indirect, and double-indirect pointers.
        /// F2FS addressing layout:
        ///   - Direct block: DEF_ADDRS_PER_INODE (923) entries in inode, less
        ///     DEFAULT_INLINE_XATTR_ADDRS (50) when the inode keeps inline xattrs
        ///   - Single indirect: DEF_ADDRS_PER_BLOCK (1018) entries per node block
        ///   - Double indirect: NIDS_PER_BLOCK (1018) x NIDS_PER_BLOCK entries
        /// </summary>
        private async Task<uint> GetDataBlockAddressAsync(F2FSNode fileNode, int blockIndex)
        {
            // Direct block; extra attributes take the first i_addr slots, inline xattrs the last
            int addrsPerInode = fileNode.I.AddrsPerInode();
            if (blockIndex < addrsPerInode)
            {
                return GetDirectBlockAddress(fileNode, blockIndex);
            }

            blockIndex -= addrsPerInode;

            // Single indirect block
            if (blockIndex < F2FSConstants.DEF_ADDRS_PER_BLOCK)
            {
                return await GetIndirectBlockAddressAsync(fileNode, 0, blockIndex);
            }

            blockIndex -= F2FSConstants.DEF_ADDRS_PER_BLOCK;

            // Another indirect block
            if (blockIndex < F2FSConstants.DEF_ADDRS_PER_BLOCK)
            {
                return await GetIndirectBlockAddressAsync(fileNode, 1, blockIndex);
            }

            blockIndex -= F2FSConstants.DEF_ADDRS_PER_BLOCK;

            // Double indirect block
            if (blockIndex < F2FSConstants.NIDS_PER_BLOCK * F2FSConstants.NIDS_PER_BLOCK)
            {
                int primaryIdx = blockIndex / F2FSConstants.NIDS_PER_BLOCK;
                int secondaryIdx = blockIndex % F2FSConstants.NIDS_PER_BLOCK;
                return await GetDoubleIndirectBlockAddressAsync(fileNode, primaryIdx, secondaryIdx);
            }

            // Triple indirect block is not handled
            return 0;
        }

        /// <summary>
        /// Reads the block address from an inode's direct block pointer slot.
        /// </summary>
        private unsafe uint GetDirectBlockAddress(F2FSNode fileNode, int index)
        {
            uint* addrPtr = &fileNode.I.IAddrOrExtra.FixedElementField;
            return addrPtr[fileNode.I.ExtraAddrs() + index];
        }

        /// <summary>
        /// Resolves an indirect block address: reads the NID stored at
        /// <paramref name="indirectIndex"/> in the inode and looks into the
        /// indirect node block's address array.
        /// </summary>
        private async Task<uint> GetIndirectBlockAddressAsync(F2FSNode fileNode, int indirectIndex, int blockIndex)
        {
            // Load I_NID0[indirectIndex]
            uint nid = GetIndirectNid(fileNode, indirectIndex);

            if (nid == 0)
            {
                return 0;
            }

            // Load the indirect node block and fetch a block address
            F2FSNode indirectNode = await _fs.ReadNodeAsync(nid);

            return GetNodeBlockAddress(indirectNode, blockIndex);
        }

        /// <summary>
        /// Resolves a double-indirect block address: walks to the indirect node
        /// i_nid[2], follows its slot <paramref name="indirectIndex"/> to a direct
        /// node, and returns the block address at <paramref name="blockIndex"/> there.
        /// </summary>
        private async Task<uint> GetDoubleIndirectBlockAddressAsync(F2FSNode fileNode, int indirectIndex, int blockIndex)
        {
            // Load I_NID[2]
            uint nid = fileNode.I.INid2[0];

            if (nid == 0)
            {
                return 0;
            }

            // Load indirect node
            F2FSNode indirectNode = await _fs.ReadNodeAsync(nid);

            // Load direct node id
            uint directNid = GetNodeBlockAddress(indirectNode, indirectIndex);

            if (directNid == 0)
            {
                return 0;
            }

            // Load direct node
            F2FSNode directNode = await _fs.ReadNodeAsync(directNid);

            // Final block address
            return GetNodeBlockAddress(directNode, blockIndex);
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
        private unsafe uint GetNodeBlockAddress(F2FSNode indirectNode, int index)
        {
            uint* addrPtr = &indirectNode.IAddrOrExtra.FixedElementField;
            return addrPtr[index];
        }
    }
}
