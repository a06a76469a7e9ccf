/*
 * Changes the ext4 superblock and deletes files in an image at a given byte offset, reporting
 * progress on the console. ConvertToReadWrite edits only the superblock: it clears ro_compat bit
 * 0x1000 and the error bit, sets the valid bit, and refreshes the checksum when metadata_csum is
 * on. DeleteFile hands lookup and freeing to Ext4FileSystem, disposes it, then reopens the image
 * read-only to check the magic and error state. ConvertToReadWrite and DeleteFile catch every
 * exception and return false.
 */
using System;
using System.IO;
using System.Text;

namespace SuperExt4Reader.Core.EXT4
{
    /// <summary>
    /// EXT4 write operations: make filesystem read-write and delete files
    /// </summary>
    internal static class Ext4Writer
    {
        /// <summary>
        /// Check if filesystem is read-only
        /// </summary>
        public static bool IsReadOnly(ReaderCore.Ext4Super super)
        {
            // Check read-only features and state
            return (super.FeatureRoCompat & 0x1000) != 0 || // RO_COMPAT 0x1000 feature
                   (super.State & 0x0002) != 0;             // Errors detected
        }

        /// <summary>
        /// Make filesystem read-write by clearing read-only flags
        /// </summary>
        public static bool ConvertToReadWrite(string imagePath, long baseOffset = 0)
        {
            try
            {
                Console.Write("Convert to read-write... ");

                // The open is exclusive, so it fails while any other stream, such as an
                // Ext4FileSystem, holds the file.
                using (var fs = new FileStream(imagePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                    // Read superblock
                    byte[] sb = new byte[1024];
                    fs.Seek(baseOffset + 1024, SeekOrigin.Begin);
                    if (fs.Read(sb, 0, 1024) != 1024)
                    {
                        Console.WriteLine("ERROR: Failed to read superblock");
                        return false;
                    }

                    // Check magic
                    ushort magic = BitConverter.ToUInt16(sb, 56);
                    if (magic != ReaderCore.EXT4_MAGIC)
                    {
                        Console.WriteLine($"ERROR: Not EXT4 (magic = 0x{magic:X4})");
                        return false;
                    }

                    // Read features and state
                    uint featureRoCompat = BitConverter.ToUInt32(sb, 100); // ro_compat features
                    // In the state field, bit 0x0001 marks a cleanly valid filesystem and bit
                    // 0x0002 marks detected errors.
                    ushort state = BitConverter.ToUInt16(sb, 58);

                    // Tracks only flag changes; the mount time written below does not count.
                    bool modified = false;

                    // Clear READ_ONLY flags
                    if ((featureRoCompat & 0x1000) != 0)  // RO_COMPAT 0x1000
                    {
                        // The bit is cleared both in the local copy and in the superblock buffer.
                        featureRoCompat &= ~(uint)0x1000;
                        Array.Copy(BitConverter.GetBytes(featureRoCompat), 0, sb, 100, 4);
                        modified = true;
                    }

                    // Clear error state
                    if ((state & 0x0002) != 0)  // ERROR_FS
                    {
                        // unchecked is needed because ~0x0002 is a negative int.
                        state &= unchecked((ushort)~0x0002);
                        Array.Copy(BitConverter.GetBytes(state), 0, sb, 58, 2);
                        modified = true;
                    }

                    // Mark as valid
                    if ((state & 0x0001) == 0)  // VALID_FS
                    {
                        // The error bit is cleared before the valid bit is set. For example, state
                        // 0x0002 becomes 0x0000 and then 0x0001.
                        state |= 0x0001;
                        Array.Copy(BitConverter.GetBytes(state), 0, sb, 58, 2);
                        modified = true;
                    }

                    // Update mount time to now
                    uint now = (uint)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                    // Offset 44 gets the current Unix time, but it reaches disk only when modified
                    // is true, because the early return below skips the write.
                    Array.Copy(BitConverter.GetBytes(now), 0, sb, 44, 4);

                    if (!modified)
                    {
                        Console.WriteLine("Already read-write");
                        return true;
                    }

                    // With metadata_csum (RO_COMPAT 0x400), s_checksum covers the bytes before it
                    if ((featureRoCompat & 0x400) != 0)
                        Array.Copy(BitConverter.GetBytes(SuperImageZeroPatcher.Crc32C(~0u, sb, 0, 0x3FC)), 0, sb, 0x3FC, 4);

                    // Write back superblock
                    fs.Seek(baseOffset + 1024, SeekOrigin.Begin);
                    // The whole 1024-byte superblock is written back in one call, checksum
                    // included.
                    fs.Write(sb, 0, 1024);
                    fs.Flush();
                }

                Console.WriteLine("OK");
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"ERROR: Failed to convert filesystem: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Delete a file from EXT4 filesystem at specified path
        /// </summary>
        public static bool DeleteFile(string imagePath, string filePath, long baseOffset = 0)
        {
            try
            {
                Console.Write($"Delete {filePath}... ");

                bool success;

                // Use Ext4FileSystem to find the file
                using (var fs = new Ext4FileSystem(imagePath, baseOffset))
                {
                    // Inode 0 means some path component was not found.
                    var (inode, parentInode, fileName) = fs.FindInodeWithParent(filePath);

                    if (inode == 0)
                    {
                        Console.WriteLine("NOT FOUND");
                        return false;
                    }

                    // Delete the inode
                    success = fs.DeleteInode(inode, parentInode, fileName);
                }

                // Verification runs after the using block has disposed Ext4FileSystem; its
                // exclusive open would otherwise make the read below fail.
                if (success)
                {
                    Console.WriteLine("OK");

                    // Verify
                    Console.Write("Verify... ");
                    // The verification result is only printed; the returned value still reflects
                    // the delete alone.
                    if (VerifyFilesystemIntegrity(imagePath, baseOffset))
                    {
                        Console.WriteLine("OK");
                    }
                    else
                    {
                        Console.WriteLine("FAILED");
                    }
                }
                else
                {
                    Console.WriteLine("FAILED");
                }

                return success;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"ERROR: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Verify filesystem integrity after modification
        /// </summary>
        private static bool VerifyFilesystemIntegrity(string imagePath, long baseOffset = 0)
        {
            try
            {
                // FileShare.ReadWrite lets this read-only open coexist with other readers and
                // writers.
                using var fs = new FileStream(imagePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

                byte[] sb = new byte[1024];
                fs.Seek(baseOffset + 1024, SeekOrigin.Begin);
                if (fs.Read(sb, 0, 1024) != 1024)
                    return false;

                // Check magic
                ushort magic = BitConverter.ToUInt16(sb, 56);
                if (magic != ReaderCore.EXT4_MAGIC)
                    return false;

                // Check state
                ushort state = BitConverter.ToUInt16(sb, 58);
                // Only the magic and the error bit are checked; bitmaps, counts and checksums are
                // not examined.
                if ((state & 0x0002) != 0)  // Error state
                    return false;

                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
