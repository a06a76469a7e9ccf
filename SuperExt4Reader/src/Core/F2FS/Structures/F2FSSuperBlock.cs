using System.Runtime.InteropServices;

namespace SuperExt4Reader.Core.F2FS.Structures
{
    /// <summary>
    /// F2FS super block (struct f2fs_super_block), up to the checkpoint payload block count.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 1668)]
    public struct F2FSSuperBlock
    {
        [FieldOffset(0)] public uint Magic;          // Magic number
        [FieldOffset(20)] public uint LogBlocksPerSeg; // log2 of blocks per segment
        [FieldOffset(76)] public uint CpBlkaddr;     // Start block address of checkpoint
        [FieldOffset(84)] public uint NatBlkaddr;    // Start block address of NAT
        [FieldOffset(96)] public uint RootIno;       // Root inode number
        [FieldOffset(1664)] public uint CpPayload;   // Checkpoint payload blocks after the first checkpoint block

        /// <summary>
        /// Checks the F2FS magic number.
        /// </summary>
        public bool IsValid()
        {
            return Magic == F2FSConstants.F2FS_SUPER_MAGIC;
        }
    }

    /// <summary>
    /// F2FS checkpoint block header (struct f2fs_checkpoint): the fields this reader uses, at their on-disk offsets.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 160)]
    public struct F2FSCheckpoint
    {
        [FieldOffset(0)] public ulong CheckpointVer;       // Checkpoint block version number
        [FieldOffset(132)] public uint CkptFlags;          // Checkpoint flags
        [FieldOffset(140)] public uint CpPackStartSum;     // First summary block, from the pack's start
        [FieldOffset(156)] public uint SitVerBitmapBytesize; // SIT version bitmap size in bytes
    }

    /// <summary>
    /// Packed 9-byte NAT entry (struct f2fs_nat_entry).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct F2FSNatEntry
    {
        public byte Version;     // Latest version of cached NAT entry
        public uint Ino;         // Inode number
        public uint BlockAddr;   // Block address
    }
}
