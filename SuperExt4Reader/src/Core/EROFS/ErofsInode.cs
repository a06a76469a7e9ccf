using System;

namespace SuperExt4Reader.Core.EROFS
{
    /// <summary>
    /// A compact (32-byte) or extended (64-byte) EROFS inode, with the compression map header
    /// (struct z_erofs_map_header) of compressed layouts.
    /// </summary>
    public sealed class ErofsInode
    {
        public ulong Nid;
        public ushort Mode;
        public long Size;
        public int DataLayout;
        public int InodeISize;
        public int XattrICount;
        public uint RawBlkAddr;
        public ErofsSuperBlockInfo Sbi;

        public ushort ZAdvise;
        public byte[] ZAlgorithmType = new byte[2];
        public int ZLogicalClusterBits;
        public ushort IdataSize;
        public bool IsPackedInode;
        public long PackedOffset;
        public ulong ZExtents;
        public long ZTailExtentHeadLcn = -1;
        public long ZTailDataOff;

        internal static ErofsInode Parse(ErofsReader reader, ulong nid, long inodeOffset, byte[] raw)
        {
            ushort format = BitConverter.ToUInt16(raw, 0);
            bool extended = (format & 1) != 0;
            var inode = new ErofsInode
            {
                Nid = nid,
                Sbi = reader.Sbi,
                DataLayout = (format >> 1) & 7,
                InodeISize = extended ? 64 : 32,
                XattrICount = BitConverter.ToUInt16(raw, 2),
                Mode = BitConverter.ToUInt16(raw, 4),
                Size = extended ? (long)BitConverter.ToUInt64(raw, 8) : BitConverter.ToUInt32(raw, 8),
                RawBlkAddr = BitConverter.ToUInt32(raw, 16)
            };

            if (inode.DataLayout == 1 || inode.DataLayout == 3)
            {
                long headerOff = (inodeOffset + inode.InodeISize + ErofsData.GetXattrSize(inode) + 7) & ~7L;
                byte[] h = new byte[8];
                if (reader.DevRead(h, headerOff, 8) < 8)
                    return null;
                inode.ParseMapHeader(h, reader.Sbi.BlkszBits);
            }
            return inode;
        }

        private void ParseMapHeader(byte[] h, int blkszBits)
        {
            // Bit 7 of h_clusterbits: the whole file lives in the packed inode at the fragment offset.
            if ((h[7] & 0x80) != 0)
            {
                IsPackedInode = true;
                PackedOffset = (long)(BitConverter.ToUInt64(h, 0) ^ (1UL << 63));
                ZAdvise = 0x20; // FRAGMENT_PCLUSTER
                ZTailExtentHeadLcn = 0;
                return;
            }

            ZAdvise = BitConverter.ToUInt16(h, 4);
            ZLogicalClusterBits = blkszBits + (h[7] & 15);
            if (DataLayout == 1 && (ZAdvise & 0x01) != 0)
            {
                // EXTENTS: the extent count replaces the algorithm and cluster fields.
                ZExtents = BitConverter.ToUInt32(h, 0) | ((ulong)BitConverter.ToUInt16(h, 6) << 32);
                return;
            }

            ZAlgorithmType[0] = (byte)(h[6] & 15);
            ZAlgorithmType[1] = (byte)(h[6] >> 4);
            if ((ZAdvise & 0x20) != 0) // FRAGMENT_PCLUSTER: the tail lives in the packed inode
                PackedOffset = BitConverter.ToUInt32(h, 0);
            else if ((ZAdvise & 0x08) != 0) // INLINE_PCLUSTER: the tail pcluster follows the indexes
                IdataSize = BitConverter.ToUInt16(h, 2);
        }
    }
}
