using System;
using System.IO;
using System.Threading.Tasks;

namespace SuperExt4Reader.Core.F2FS.IO
{
    /// <summary>
    /// IF2FSImageReader over a raw image file.
    /// </summary>
    public class RawImageReader : IF2FSImageReader
    {
        private readonly FileStream _stream;
        private bool _disposed;

        /// <summary>
        /// Opens the image file for reading, with the given block size in bytes.
        /// </summary>
        public RawImageReader(string imagePath, int blockSize)
        {
            _stream = new FileStream(imagePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            BlockSize = blockSize;
        }

        /// <summary>Total size of the image in bytes.</summary>
        public long TotalSize => _stream.Length;

        /// <summary>Block size in bytes.</summary>
        public int BlockSize { get; }

        /// <summary>Whether the reader has not been disposed.</summary>
        public bool IsValid => !_disposed;

        /// <summary>
        /// Reads count bytes at offset into buffer; returns the number of bytes read, less at the end of the image.
        /// </summary>
        public async Task<int> ReadAsync(long offset, byte[] buffer, int bufferOffset, int count)
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(RawImageReader));

            _stream.Seek(offset, SeekOrigin.Begin);
            int total = 0;
            while (total < count)
            {
                int read = await _stream.ReadAsync(buffer, bufferOffset + total, count - total);
                if (read == 0) break;
                total += read;
            }
            return total;
        }

        /// <summary>
        /// Reads one block at the given block address; past the end of the image it reads as zeros.
        /// </summary>
        public async Task<byte[]> ReadBlockAsync(long blockAddress)
        {
            byte[] block = new byte[BlockSize];
            await ReadAsync(blockAddress * BlockSize, block, 0, BlockSize);
            return block;
        }

        /// <summary>
        /// Closes the image file.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _stream.Dispose();
            _disposed = true;
        }
    }
}
