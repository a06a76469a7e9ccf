using System;

namespace SuperExt4Reader.Core.F2FS
{
    /// <summary>
    /// Defines F2FS file system constants.
    /// Reference: https://android.googlesource.com/kernel/msm/+/refs/heads/android-7.1.0_r0.9/fs/f2fs/f2fs.h
    /// or refer to f2fs-tools-reference/fsck/f2fs_format.h specifics.
    /// </summary>
    public static class F2FSConstants
    {
        public const int F2FS_BLKSIZE = 4096; // Standard block size
        public const int F2FS_BLKSIZE_BITS = 12; // Block size bits (2^12 = 4096)
        public const int PAGE_CACHE_SIZE = 4096; // Standard page size
        public const int BITS_PER_BYTE = 8;    // Bits per byte

        // Magic Number
        public const uint F2FS_SUPER_MAGIC = 0xF2F52010; // Magic number
        public const uint F2FS_SUPER_OFFSET = 1024;      // Offset of superblock

        // Size & Log
        public const int F2FS_MIN_LOG_SECTOR_SIZE = 9;  // 9 bits for 512 bytes
        public const int F2FS_MAX_LOG_SECTOR_SIZE = 12; // 12 bits for 4096 bytes
        public const int F2FS_LOG_SECTORS_PER_BLOCK = 3; // 4096 / 512 = 8 sectors = 1 block
        public const int F2FS_MAX_EXTENSION = 64;       // Max extension count
        public const int F2FS_EXTENSION_LEN = 8;        // File extension length
        public const int VERSION_LEN = 256;             // Version string length
        public const int MAX_VOLUME_NAME = 512;         // Volume name length (UTF-16 unit count)
        public const int MAX_DEVICES = 8;               // Max device count
        public const int F2FS_CP_PACKS = 2;             // Number of checkpoint packs

        // Logs
        public const int MAX_ACTIVE_LOGS = 16;      // Max active logs
        public const int MAX_ACTIVE_NODE_LOGS = 8;  // Max active node logs
        public const int MAX_ACTIVE_DATA_LOGS = 8;  // Max active data logs

        // Checkpoint flags
        public const uint CP_LARGE_NAT_BITMAP_FLAG = 0x400;  // Large NAT bitmap flag
        public const uint CP_NOCRC_RECOVERY_FLAG = 0x200;    // NoCRC recovery flag
        public const uint CP_TRIMMED_FLAG = 0x100;           // Trimmed flag
        public const uint CP_NAT_BITS_FLAG = 0x80;           // NAT bits flag
        public const uint CP_CRC_RECOVERY_FLAG = 0x40;       // CRC recovery flag
        public const uint CP_FASTBOOT_FLAG = 0x20;           // Fastboot flag
        public const uint CP_FSCK_FLAG = 0x10;               // fsck flag
        public const uint CP_ERROR_FLAG = 0x08;              // Error flag
        public const uint CP_COMPACT_SUM_FLAG = 0x04;        // Compact summary flag
        public const uint CP_ORPHAN_PRESENT_FLAG = 0x02;     // Orphan inode present flag
        public const uint CP_UMOUNT_FLAG = 0x01;             // Unmount flag

        // Name Len
        public const int F2FS_NAME_LEN = 255;
        public const int F2FS_PRINT_NAMELEN = F2FS_NAME_LEN + 1 + 85;

        // Inodes
        public const int DEFAULT_INLINE_XATTR_ADDRS = 50; // Default inline xattr address count
        public const int DEF_ADDRS_PER_INODE = 923;       // Number of data pointers in inode
        public const int DEF_ADDRS_PER_BLOCK = 1018;      // Data pointers per block (indirect node)
        public const int NIDS_PER_BLOCK = 1018;           // NIDs per block

        // NAT
        public const int NAT_ENTRY_PER_BLOCK = 455;       // NAT entries per block
        public const int DEFAULT_NAT_ENTRY_RATIO = 20;    // Default NAT entry ratio

        // SIT Entries
        public const int SIT_VBLOCK_MAP_SIZE = 64;        // Valid block bitmap size
        public const int SIT_ENTRY_PER_BLOCK = 55;        // SIT entries per block
        public const int SIT_VBLOCKS_SHIFT = 10;          // SIT block bit shift
        public const int SIT_VBLOCKS_MASK = (1 << SIT_VBLOCKS_SHIFT) - 1;
        public const int ENTRIES_IN_SUM = 512;            // Entries in summary
        public const int SUMMARY_SIZE = 7;                // Summary size
        public const int SUM_FOOTER_SIZE = 5;             // Summary footer size
        public const int SUM_ENTRIES_SIZE = SUMMARY_SIZE * ENTRIES_IN_SUM; // Total summary size

        // Hash
        public const uint F2FS_DOT_HASH = 0;
        public const uint F2FS_DDOT_HASH = F2FS_DOT_HASH;
        public const ulong F2FS_MAX_HASH = ~((0x3ul) << 62); // 0x3FFFFFFFFFFFFFFF
        public const ulong F2FS_HASH_COL_BIT = (0x1ul) << 63; // 0x8000000000000000

        // File Types
        public const int F2FS_SLOT_LEN = 8;
        public const int F2FS_SLOT_LEN_BITS = 3;
        public const int NR_DENTRY_IN_BLOCK = 214; // Dentries per block
        public const int MAX_DIR_HASH_DEPTH = 63;  // Max hash depth
        public const int SIZE_OF_DIR_ENTRY = 11;   // Size of one directory entry
        public const byte F2FS_FT_UNKNOWN = 0;
        public const byte F2FS_FT_REG_FILE = 1;
        public const byte F2FS_FT_DIR = 2;
        public const byte F2FS_FT_CHRDEV = 3;
        public const byte F2FS_FT_BLKDEV = 4;
        public const byte F2FS_FT_FIFO = 5;
        public const byte F2FS_FT_SOCK = 6;
        public const byte F2FS_FT_SYMLINK = 7;
        public const byte F2FS_FT_MAX = 8;

        // Inline Flags
        public const byte F2FS_INLINE_XATTR = 1; // File inline xattr flag
        public const byte F2FS_INLINE_DATA = 2;  // File inline data flag
        public const byte F2FS_INLINE_DENTRY = 4; // File inline dentry flag
        public const byte F2FS_DATA_EXIST = 8;    // File data existence flag (inline dentry)
        public const byte F2FS_INLINE_DOTS = 16;  // File inline dot dentry (inline dentry)
        public const byte F2FS_EXTRA_ATTR = 32;   // File has extra attributes
        public const byte F2FS_PIN_FILE = 64;     // File is pinned (don't move blocks)
        public const byte F2FS_COMPRESS_RELEASED = 128; // Compressed file released

        // Orphans
        public const int F2FS_ORPHANS_PER_BLOCK = 1020; // Orphans per block

        // Linux/kernel compatible mode flags (i_mode)
        public const ushort LINUX_S_IFMT = 0xF000;   // mask type
        public const ushort LINUX_S_IFREG = 0x8000;  // regular file
        public const ushort LINUX_S_IFDIR = 0x4000;  // directory
        public const ushort LINUX_S_IFLNK = 0xA000;  // symlink

        // Features
        public const uint F2FS_FEATURE_ENCRYPT = 0x00000001;        // Encryption
        public const uint F2FS_FEATURE_BLKZONED = 0x00000002;       // Block zoned device
        public const uint F2FS_FEATURE_ATOMIC_WRITE = 0x00000004;   // Atomic write
        public const uint F2FS_FEATURE_EXTRA_ATTR = 0x00000008;     // Extra attributes
        public const uint F2FS_FEATURE_PRJQUOTA = 0x00000010;       // Project quota
        public const uint F2FS_FEATURE_INODE_CHKSUM = 0x00000020;   // Inode checksum
        public const uint F2FS_FEATURE_FLEXIBLE_INLINE_XATTR = 0x00000040; // Flexible inline xattr
        public const uint F2FS_FEATURE_QUOTA_INO = 0x00000080;      // Quota inode
        public const uint F2FS_FEATURE_INODE_CRTIME = 0x00000100;   // Inode creation time
        public const uint F2FS_FEATURE_LOST_FOUND = 0x00000200;     // Lost+found
        public const uint F2FS_FEATURE_VERITY = 0x00000400;         // fs-verity
        public const uint F2FS_FEATURE_SB_CHKSUM = 0x00000800;      // Superblock checksum
        public const uint F2FS_FEATURE_CASEFOLD = 0x00001000;       // Case-insensitive filename
        public const uint F2FS_FEATURE_COMPRESSION = 0x00002000;    // Compression
        public const uint F2FS_FEATURE_RO = 0x00004000;             // Read-only

        // Max quota count
        public const int F2FS_MAX_QUOTAS = 3;

        /// <summary>
        /// Calculates the number of dentry slots needed for a given filename length.
        /// </summary>
        /// <param name="nameLen">The length of the filename.</param>
        /// <returns>The number of slots required.</returns>
        public static int GetDentrySlots(int nameLen)
        {
            return (nameLen + F2FS_SLOT_LEN - 1) >> F2FS_SLOT_LEN_BITS;
        }

        /// <summary>
        /// Checks if a block address is valid.
        /// </summary>
        /// <param name="blockAddr">The block address to check.</param>
        /// <param name="totalBlocks">The total number of blocks in the filesystem.</param>
        /// <returns>True if valid, false otherwise.</returns>
        public static bool IsValidBlockAddr(uint blockAddr, ulong totalBlocks)
        {
            return blockAddr > 0 && blockAddr < totalBlocks;
        }
    }
}
