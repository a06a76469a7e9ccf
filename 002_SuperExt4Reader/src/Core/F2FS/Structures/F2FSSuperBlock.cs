using System.Runtime.InteropServices;

namespace SuperExt4Reader.Core.F2FS.Structures
{
    /// <summary>
    /// F2FS super block (struct f2fs_super_block), up to the root inode number.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 100)]
    public struct F2FSSuperBlock
    {
        [FieldOffset(0)] public uint Magic;          // Magic number
        [FieldOffset(76)] public uint CpBlkaddr;     // Start block address of checkpoint
        [FieldOffset(84)] public uint NatBlkaddr;    // Start block address of NAT
        [FieldOffset(96)] public uint RootIno;       // Root inode number

        /// <summary>
        /// Checks the F2FS magic number.
        /// </summary>
        public bool IsValid()
        {
            return Magic == F2FSConstants.F2FS_SUPER_MAGIC;
        }
    }

    /// <summary>
    /// F2FS checkpoint block header (struct f2fs_checkpoint), up to its version.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct F2FSCheckpoint
    {
        public ulong CheckpointVer; // Checkpoint block version number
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
