using System;
using System.Threading.Tasks;

namespace SuperExt4Reader.Core.F2FS.IO
{
    /// <summary>
    /// Byte and block access to an F2FS image.
    /// </summary>
    public interface IF2FSImageReader : IDisposable
    {
        /// <summary>Total size of the image in bytes.</summary>
        long TotalSize { get; }

        /// <summary>Block size in bytes.</summary>
        int BlockSize { get; }

        /// <summary>Whether the reader can still be used.</summary>
        bool IsValid { get; }

        /// <summary>Reads count bytes at offset into buffer; returns the number of bytes read.</summary>
        Task<int> ReadAsync(long offset, byte[] buffer, int bufferOffset, int count);

        /// <summary>Reads one block at the given block address.</summary>
        Task<byte[]> ReadBlockAsync(long blockAddress);
    }
}
