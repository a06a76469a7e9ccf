using System.Runtime.InteropServices;
using System.Text;

namespace SuperExt4Reader.Core.F2FS.Structures
{
    /// <summary>
    /// Directory entry (struct f2fs_dir_entry), 11 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct F2FSDirEntry
    {
        public uint HashCode;   // Hash code of file name
        public uint Ino;        // Inode number
        public ushort NameLen;  // Length of file name
        public byte FileType;   // File type

        /// <summary>
        /// Checks that the entry points to an inode.
        /// </summary>
        public bool IsValid()
        {
            return Ino != 0;
        }

        /// <summary>
        /// Checks whether the entry is a directory.
        /// </summary>
        public bool IsDirectory()
        {
            return FileType == F2FSConstants.F2FS_FT_DIR;
        }

        /// <summary>
        /// Checks whether the entry is a regular file.
        /// </summary>
        public bool IsRegularFile()
        {
            return FileType == F2FSConstants.F2FS_FT_REG_FILE;
        }
    }

    /// <summary>
    /// Dentry block (struct f2fs_dentry_block): bitmap, 214 dentries and their 8-byte name slots.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public unsafe struct F2FSDentryBlock
    {
        private const int BitmapSize = (F2FSConstants.NR_DENTRY_IN_BLOCK + F2FSConstants.BITS_PER_BYTE - 1) / F2FSConstants.BITS_PER_BYTE;

        public fixed byte DentryBitmap[BitmapSize];
        public fixed byte Reserved[F2FSConstants.F2FS_BLKSIZE - (BitmapSize + (F2FSConstants.SIZE_OF_DIR_ENTRY + F2FSConstants.F2FS_SLOT_LEN) * F2FSConstants.NR_DENTRY_IN_BLOCK)];
        public fixed byte Dentry[F2FSConstants.SIZE_OF_DIR_ENTRY * F2FSConstants.NR_DENTRY_IN_BLOCK];
        public fixed byte Filename[F2FSConstants.F2FS_SLOT_LEN * F2FSConstants.NR_DENTRY_IN_BLOCK];

        /// <summary>
        /// Checks whether dentry slot index is in use (little-endian bit order).
        /// </summary>
        public bool IsBitSet(int index)
        {
            return (DentryBitmap[index >> 3] & (1 << (index & 7))) != 0;
        }

        /// <summary>
        /// Returns the dentry in slot index.
        /// </summary>
        public F2FSDirEntry GetDentry(int index)
        {
            fixed (byte* p = Dentry)
                return *(F2FSDirEntry*)(p + index * F2FSConstants.SIZE_OF_DIR_ENTRY);
        }

        /// <summary>
        /// Returns the name that starts at slot index, nameLen bytes long (UTF-8).
        /// </summary>
        public string GetFilename(int index, int nameLen)
        {
            int start = index * F2FSConstants.F2FS_SLOT_LEN;
            int len = System.Math.Min(nameLen, F2FSConstants.F2FS_SLOT_LEN * F2FSConstants.NR_DENTRY_IN_BLOCK - start);
            fixed (byte* p = Filename)
                return Encoding.UTF8.GetString(p + start, len);
        }
    }
}
