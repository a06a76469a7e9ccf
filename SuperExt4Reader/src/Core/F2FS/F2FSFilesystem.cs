using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SuperExt4Reader.Core.F2FS.IO;
using SuperExt4Reader.Core.F2FS.Structures;
using SuperExt4Reader.Core.F2FS.Utils;

namespace SuperExt4Reader.Core.F2FS
{
    /// <summary>
    /// F2FS file system shell implementation
    /// </summary>
    public class F2FSFilesystem : IDisposable
    {
        internal readonly IF2FSImageReader _reader;
        private bool _disposed;

        // Cache
        private Dictionary<uint, uint> _natCache; // NID -> Block Address
        private Dictionary<uint, F2FSNode> _nodeCache; // NID -> Node
        private long _cpBlkaddr; // Start block address of the current checkpoint pack
        private byte[] _hotDataSummary; // The current pack's hot data summary, whose journal holds recent NAT entries

        /// <summary>
        /// Super block information.
        /// </summary>
        public F2FSSuperBlock SuperBlock { get; private set; }

        /// <summary>
        /// Checkpoint information
        /// </summary>
        public F2FSCheckpoint Checkpoint { get; private set; }

        /// <summary>
        /// Whether mounted
        /// </summary>
        public bool IsMounted { get; private set; }

        /// <summary>
        /// Construct an F2FS handle for the image at the given path.
        /// Wraps a RawImageReader with the standard F2FS 4 KB block size.
        /// </summary>
        public F2FSFilesystem(string imagePath)
        {
            _reader = new RawImageReader(imagePath, F2FSConstants.F2FS_BLKSIZE);
            _natCache = new Dictionary<uint, uint>();
            _nodeCache = new Dictionary<uint, F2FSNode>();
        }

        /// <summary>
        /// Construct an F2FS handle backed by an arbitrary reader.
        /// </summary>
        public F2FSFilesystem(IF2FSImageReader reader)
        {
            _reader = reader;
            _natCache = new Dictionary<uint, uint>();
            _nodeCache = new Dictionary<uint, F2FSNode>();
        }

        /// <summary>
        /// Load F2FS super block and checkpoint metadata.
        /// </summary>
        /// <returns>True if mounted successfully</returns>
        public async Task<bool> MountAsync()
        {
            try
            {
                // Read super block
                if (!await ReadSuperBlockAsync())
                {
                    return false;
                }

                // Read checkpoint
                if (!await ReadCheckpointAsync())
                {
                    return false;
                }

                IsMounted = true;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the F2FS superblock, preferring the canonical offset 1024 and
        /// falling back to the backup at offset 1024 of block 1 when the magic is not present there.
        /// </summary>
        private async Task<bool> ReadSuperBlockAsync()
        {
            try
            {
                byte[] buffer = new byte[F2FSConstants.F2FS_BLKSIZE];

                // F2FS_SUPER_OFFSET = 1024
                await _reader.ReadAsync(F2FSConstants.F2FS_SUPER_OFFSET, buffer, 0, F2FSConstants.F2FS_BLKSIZE);

                F2FSSuperBlock testSB = BinaryHelper.ReadStruct<F2FSSuperBlock>(buffer, 0);

                if (testSB.IsValid())
                {
                    // Successfully read from Offset 1024
                    SuperBlock = testSB;
                    return true;
                }

                // If read from 1024 failed, try the backup at 4096 + 1024
                await _reader.ReadAsync(F2FSConstants.F2FS_BLKSIZE + F2FSConstants.F2FS_SUPER_OFFSET, buffer, 0, F2FSConstants.F2FS_BLKSIZE);

                SuperBlock = BinaryHelper.ReadStruct<F2FSSuperBlock>(buffer, 0);

                return SuperBlock.IsValid();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads checkpoint structure of the current pack: the one of the two
        /// (cp_blkaddr and one segment on) with the higher checkpoint version; and its hot data summary.
        /// </summary>
        private async Task<bool> ReadCheckpointAsync()
        {
            try
            {
                // Read the first Checkpoint block of both packs
                byte[] blockData = await _reader.ReadBlockAsync(SuperBlock.CpBlkaddr);
                long secondCpBlkaddr = SuperBlock.CpBlkaddr + (1L << (int)SuperBlock.LogBlocksPerSeg);
                F2FSCheckpoint second = BinaryHelper.ReadStruct<F2FSCheckpoint>(await _reader.ReadBlockAsync(secondCpBlkaddr), 0);

                Checkpoint = BinaryHelper.ReadStruct<F2FSCheckpoint>(blockData, 0);
                _cpBlkaddr = SuperBlock.CpBlkaddr;
                if (second.CheckpointVer > Checkpoint.CheckpointVer)
                {
                    Checkpoint = second;
                    _cpBlkaddr = secondCpBlkaddr;
                }
                _hotDataSummary = await _reader.ReadBlockAsync(_cpBlkaddr + Checkpoint.CpPackStartSum);

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Return the raw data block address for a NID by reading the NAT block.
        /// </summary>
        public async Task<uint> GetNodeBlockAddressAsync(uint nid)
        {
            // Check cache
            if (_natCache.TryGetValue(nid, out uint cachedBlockAddr))
            {
                return cachedBlockAddr;
            }

            // Compute block index covering corresponding NAT table
            uint natBlockIndex = nid / F2FSConstants.NAT_ENTRY_PER_BLOCK;
            uint natEntryIndex = nid % F2FSConstants.NAT_ENTRY_PER_BLOCK;

            // Entries changed since they were last written to the NAT are in the NAT journal of the pack's
            // hot data summary: n_nats, then 13-byte entries of a nid and its NAT entry. The journal is
            // first in compact summaries, else after the summary entries.
            int journal = (Checkpoint.CkptFlags & F2FSConstants.CP_COMPACT_SUM_FLAG) != 0 ? 0 : F2FSConstants.SUM_ENTRIES_SIZE;
            for (int k = 0; k < BitConverter.ToUInt16(_hotDataSummary, journal) && journal + 15 + 13 * k <= _hotDataSummary.Length; k++)
            {
                if (BitConverter.ToUInt32(_hotDataSummary, journal + 2 + 13 * k) == nid)
                {
                    return _natCache[nid] = BinaryHelper.ReadStruct<F2FSNatEntry>(_hotDataSummary, journal + 6 + 13 * k).BlockAddr;
                }
            }

            // Read block group (NAT block): NAT segments come in pairs, and the bit of the block in the
            // checkpoint's NAT version bitmap (MSB first) says whether the current copy is the second one
            uint blocksPerSeg = 1u << (int)SuperBlock.LogBlocksPerSeg;
            long natBlockAddr = SuperBlock.NatBlkaddr + ((long)natBlockIndex << 1) - (natBlockIndex & (blocksPerSeg - 1));

            // The NAT bitmap in sit_nat_version_bitmap (byte 192): after a 4-byte crc with a large NAT bitmap,
            // first when the SIT bitmap is in the payload blocks, else after the SIT bitmap
            long natBitmapOffset = 192 + ((Checkpoint.CkptFlags & F2FSConstants.CP_LARGE_NAT_BITMAP_FLAG) != 0 ? 4
                : SuperBlock.CpPayload > 0 ? 0 : Checkpoint.SitVerBitmapBytesize);
            byte[] natBitmapByte = new byte[1];
            await _reader.ReadAsync(_cpBlkaddr * F2FSConstants.F2FS_BLKSIZE + natBitmapOffset + natBlockIndex / F2FSConstants.BITS_PER_BYTE, natBitmapByte, 0, 1);
            if ((natBitmapByte[0] & (0x80 >> (int)(natBlockIndex & 7))) != 0)
            {
                natBlockAddr += blocksPerSeg;
            }

            byte[] natBlockData = await _reader.ReadBlockAsync(natBlockAddr);

            // Read NAT entry (ENTRY_SIZE = 9 bytes)
            int ENTRY_SIZE = 9;// sizeof(F2FSNatEntry);
            int entryOffset = (int)natEntryIndex * ENTRY_SIZE;

            F2FSNatEntry natEntry = BinaryHelper.ReadStruct<F2FSNatEntry>(natBlockData, entryOffset);

            // Update Cache
            _natCache[nid] = natEntry.BlockAddr;

            return natEntry.BlockAddr;
        }

        /// <summary>
        /// Reads a node block by its NID.
        /// </summary>
        public async Task<F2FSNode> ReadNodeAsync(uint nid)
        {
            // Check cache
            if (_nodeCache.TryGetValue(nid, out F2FSNode cachedNode))
            {
                return cachedNode;
            }

            // Look up the node's block address in the NAT
            uint blockAddr = await GetNodeBlockAddressAsync(nid);
            if (blockAddr == 0)
            {
                // Invalid block address
                return default;
            }

            // Read node block
            byte[] blockData = await _reader.ReadBlockAsync(blockAddr);

            // Parse node structure
            F2FSNode fileNode = BinaryHelper.ReadStruct<F2FSNode>(blockData, 0);

            // Validate node (verify footer matches)
            if (fileNode.Footer.Nid != nid)
            {
                return default;
            }

            // Update cache
            _nodeCache[nid] = fileNode;

            return fileNode;
        }

        /// <summary>
        /// Returns the inode of the root directory.
        /// </summary>
        public async Task<F2FSNode> GetRootInodeAsync()
        {
            return await ReadNodeAsync(SuperBlock.RootIno);
        }

        /// <summary>
        /// Reads a block by block address.
        /// </summary>
        public async Task<byte[]> ReadBlockAsync(long blockAddr)
        {
            return await _reader.ReadBlockAsync(blockAddr);
        }

        /// <summary>
        /// Unmounts the filesystem (clears caches).
        /// </summary>
        public void Unmount()
        {
            if (IsMounted)
            {
                _natCache?.Clear();
                _nodeCache?.Clear();
                IsMounted = false;
            }
        }

        public void Dispose()
        {
            if (!_disposed)
            {
                Unmount();
                _reader?.Dispose();
                _disposed = true;
            }
            GC.SuppressFinalize(this);
        }
    }
}
