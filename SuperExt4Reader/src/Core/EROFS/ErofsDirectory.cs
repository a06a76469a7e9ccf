/*
 * Resolves slash-separated paths to EROFS inodes by reading a directory's whole data and scanning
 * the dirent table at the head of each block. LookupPath starts from the root nid. For each
 * non-empty path part it requires a directory (mode type 0x4000), takes the first IterateDir entry
 * whose name matches ordinally, and reads that entry's inode. IterateDir yields lazily, and a
 * short block or malformed entry ends the whole walk, not just one block.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace SuperExt4Reader.Core.EROFS
{
    /// <summary>
    /// Directory walking on EROFS: 12-byte dirents at the head of each directory block, names
    /// between consecutive name offsets.
    /// </summary>
    public static class ErofsDirectory
    {
        /// <summary>
        /// A dirent holds an 8-byte nid at 0 and a 2-byte name offset at 8; its other bytes are not
        /// read here.
        /// </summary>
        private const int DirentSize = 12;

        /// <summary>
        /// Walks from the root inode; returns the inode at path, or null when a part is missing.
        /// </summary>
        public static ErofsInode LookupPath(ErofsReader reader, string path)
        {
            ErofsInode current = reader.ReadInode(reader.Sbi.RootNid);
            // A null or empty path, or "/", yields no parts, so the root inode itself is returned.
            foreach (string part in (path ?? string.Empty).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (current == null || (current.Mode & 0xF000) != 0x4000)
                    return null;

                ulong nid = 0;
                foreach (var entry in IterateDir(reader, current))
                {
                    if (string.Equals(entry.Item1, part, StringComparison.Ordinal))
                    {
                        nid = entry.Item2;
                        break;
                    }
                }
                // 0 marks that no entry matched, so the lookup fails here.
                if (nid == 0)
                    return null;
                current = reader.ReadInode(nid);
            }
            return current;
        }

        /// <summary>
        /// Yields (name, nid) for each entry of a directory, "." and ".." left out.
        /// </summary>
        public static IEnumerable<ValueTuple<string, ulong>> IterateDir(ErofsReader reader, ErofsInode dir)
        {
            byte[] data = ErofsData.ReadInodeData(reader, dir);
            int blksize = reader.Sbi.Blksize;
            for (int blockStart = 0; blockStart < data.Length; blockStart += blksize)
            {
                int blockLen = Math.Min(blksize, data.Length - blockStart);
                if (blockLen < DirentSize) yield break;

                // Names follow the dirent table, so the first entry's name offset equals the table
                // size: an offset of 36 gives 3 entries.
                int count = BitConverter.ToUInt16(data, blockStart + 8) / DirentSize;
                for (int i = 0; i < count; i++)
                {
                    int de = blockStart + i * DirentSize;
                    ulong nid = BitConverter.ToUInt64(data, de);
                    int nameOff = BitConverter.ToUInt16(data, de + 8);
                    // Each name ends where the next entry's name begins; the last one runs to the
                    // block end and is cut at its first NUL below.
                    int nameEnd = i + 1 < count ? BitConverter.ToUInt16(data, de + DirentSize + 8) : blockLen;
                    if (nameOff >= blockLen || nameEnd > blockLen || nameEnd <= nameOff) yield break;

                    int len = nameEnd - nameOff;
                    int nul = Array.IndexOf(data, (byte)0, blockStart + nameOff, len);
                    if (nul >= 0) len = nul - (blockStart + nameOff);
                    string name = Encoding.UTF8.GetString(data, blockStart + nameOff, len);
                    if (name == "." || name == "..") continue;
                    yield return (name, nid);
                }
            }
        }
    }
}
