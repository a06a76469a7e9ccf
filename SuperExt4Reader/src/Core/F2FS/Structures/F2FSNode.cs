using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace SuperExt4Reader.Core.F2FS.Structures
{
    /// <summary>
    /// The 923 data block addresses of an inode (i_addr).
    /// </summary>
    [InlineArray(F2FSConstants.DEF_ADDRS_PER_INODE)]
    public struct F2FSInodeAddrs
    {
        public uint FixedElementField;
    }

    /// <summary>
    /// The 1018 addresses or node ids of a direct or indirect node block.
    /// </summary>
    [InlineArray(F2FSConstants.DEF_ADDRS_PER_BLOCK)]
    public struct F2FSNodeAddrs
    {
        public uint FixedElementField;
    }

    /// <summary>
    /// One node id slot of an inode's i_nid array.
    /// </summary>
    [InlineArray(1)]
    public struct F2FSNid
    {
        public uint FixedElementField;
    }

    /// <summary>
    /// F2FS inode (struct f2fs_inode): the fields this reader uses, at their on-disk offsets.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 4072)]
    public struct F2FSInode
    {
        [FieldOffset(0)] public ushort IMode;              // File mode
        [FieldOffset(3)] public byte IInline;              // File inline flags
        [FieldOffset(16)] public ulong ISize;              // File size in bytes
        [FieldOffset(360)] public F2FSInodeAddrs IAddrOrExtra; // Data block addresses
        [FieldOffset(360)] public ushort IExtraIsize;      // Extra attribute size, with F2FS_EXTRA_ATTR
        [FieldOffset(4052)] public F2FSNid INid0;          // First direct node id
        [FieldOffset(4056)] public F2FSNid INid1;          // Second direct node id
        [FieldOffset(4060)] public F2FSNid INid2;          // First indirect node id

        /// <summary>
        /// Checks whether the mode is a directory.
        /// </summary>
        public bool IsDirectory()
        {
            return (IMode & F2FSConstants.LINUX_S_IFMT) == F2FSConstants.LINUX_S_IFDIR;
        }

        /// <summary>
        /// Checks whether the mode is a regular file.
        /// </summary>
        public bool IsRegularFile()
        {
            return (IMode & F2FSConstants.LINUX_S_IFMT) == F2FSConstants.LINUX_S_IFREG;
        }

        /// <summary>
        /// Checks whether the mode is a symbolic link.
        /// </summary>
        public bool IsSymlink()
        {
            return (IMode & F2FSConstants.LINUX_S_IFMT) == F2FSConstants.LINUX_S_IFLNK;
        }

        /// <summary>
        /// Gets the i_addr slots that the extra attributes take at the start, i_extra_isize / 4.
        /// </summary>
        public int ExtraAddrs()
        {
            return (IInline & F2FSConstants.F2FS_EXTRA_ATTR) != 0 ? IExtraIsize / 4 : 0;
        }

        /// <summary>
        /// Gets the data block addresses in i_addr: less the extra attributes' slots and, with
        /// inline xattrs, the last DEFAULT_INLINE_XATTR_ADDRS slots.
        /// </summary>
        public int AddrsPerInode()
        {
            return F2FSConstants.DEF_ADDRS_PER_INODE - ExtraAddrs()
                - ((IInline & F2FSConstants.F2FS_INLINE_XATTR) != 0 ? F2FSConstants.DEFAULT_INLINE_XATTR_ADDRS : 0);
        }

        /// <summary>
        /// Checks whether the file data is kept inline in the inode.
        /// </summary>
        public bool HasInlineData()
        {
            return (IInline & F2FSConstants.F2FS_INLINE_DATA) != 0;
        }

        /// <summary>
        /// Checks whether the directory entries are kept inline in the inode.
        /// </summary>
        public bool HasInlineDentry()
        {
            return (IInline & F2FSConstants.F2FS_INLINE_DENTRY) != 0;
        }
    }

    /// <summary>
    /// Node footer (struct node_footer) at the end of every node block.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 24)]
    public struct F2FSNodeFooter
    {
        [FieldOffset(0)] public uint Nid;   // Node id
    }

    /// <summary>
    /// One 4096-byte node block (struct f2fs_node): an inode, or a direct or indirect node.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = F2FSConstants.F2FS_BLKSIZE)]
    public struct F2FSNode
    {
        [FieldOffset(0)] public F2FSInode I;                 // Inode view
        [FieldOffset(0)] public F2FSNodeAddrs IAddrOrExtra;  // Direct node addresses or indirect node ids
        [FieldOffset(4072)] public F2FSNodeFooter Footer;    // Node footer
    }
}
