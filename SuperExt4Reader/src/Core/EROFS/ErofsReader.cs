using System;

namespace SuperExt4Reader.Core.EROFS
{
    /// <summary>
    /// Superblock values of an open EROFS image (struct erofs_super_block).
    /// </summary>
    public sealed class ErofsSuperBlockInfo
    {
        public int Blksize;
        public int BlkszBits;
        public uint FeatureCompat;
        public uint FeatureIncompat;
        public ulong RootNid;
        public uint Blocks;
        public uint MetaBlkAddr;
        public int ISlotBits = 5;
        public ulong PackedNid;
    }

    /// <summary>
    /// Opens an EROFS filesystem through a partition reader and reads its inodes.
    /// </summary>
    public sealed class ErofsReader : IDisposable
    {
        internal const int SuperBlockOffset = 1024;
        internal const uint SuperMagic = 0xE0F5E1E2;

        private ReaderCore.ErofsPartitionReader _partition;

        public ErofsSuperBlockInfo Sbi { get; private set; }

        /// <summary>
        /// Reads the superblock at byte 1024 of the partition.
        /// </summary>
        public void Open(ReaderCore.ErofsPartitionReader partition)
        {
            _partition = partition ?? throw new ArgumentNullException(nameof(partition));
            byte[] sb = partition.ReadAt(SuperBlockOffset, 128);
            uint magic = BitConverter.ToUInt32(sb, 0);
            if (magic != SuperMagic)
                throw new InvalidOperationException($"Not an EROFS filesystem (magic = 0x{magic:X8})");

            int blkszBits = sb[12];
            Sbi = new ErofsSuperBlockInfo
            {
                FeatureCompat = BitConverter.ToUInt32(sb, 8),
                BlkszBits = blkszBits,
                Blksize = 1 << blkszBits,
                RootNid = BitConverter.ToUInt16(sb, 14),
                Blocks = BitConverter.ToUInt32(sb, 36),
                MetaBlkAddr = BitConverter.ToUInt32(sb, 40),
                FeatureIncompat = BitConverter.ToUInt32(sb, 80),
                PackedNid = BitConverter.ToUInt64(sb, 96)
            };
        }

        /// <summary>
        /// Reads partition bytes at offset; returns how many were read, fewer at the partition's end.
        /// </summary>
        public int DevRead(byte[] buffer, long offset, int count)
        {
            if (offset < 0 || count <= 0 || offset >= _partition.Size) return 0;
            int n = (int)Math.Min(count, _partition.Size - offset);
            byte[] data = _partition.ReadAt(offset, n);
            Buffer.BlockCopy(data, 0, buffer, 0, n);
            return n;
        }

        /// <summary>
        /// Reads the inode with the given nid, or null when it can't be read.
        /// </summary>
        public ErofsInode ReadInode(ulong nid)
        {
            try
            {
                long off = ((long)Sbi.MetaBlkAddr << Sbi.BlkszBits) + ((long)nid << Sbi.ISlotBits);
                byte[] raw = new byte[64];
                if (DevRead(raw, off, 32) < 32) return null;
                if ((raw[0] & 1) != 0)
                {
                    if (DevRead(raw, off, 64) < 64) return null;
                }
                return ErofsInode.Parse(this, nid, off, raw);
            }
            catch
            {
                return null;
            }
        }

        public void Dispose()
        {
            _partition = null;
        }
    }
}
