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

        public RawImageReader(string imagePath, int blockSize)
        {
            _stream = new FileStream(imagePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            BlockSize = blockSize;
        }

        public long TotalSize => _stream.Length;
        public int BlockSize { get; }
        public bool IsValid => !_disposed;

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

        public async Task<byte[]> ReadBlockAsync(long blockAddress)
        {
            byte[] block = new byte[BlockSize];
            await ReadAsync(blockAddress * BlockSize, block, 0, BlockSize);
            return block;
        }

        public void Dispose()
        {
            if (_disposed) return;
            _stream.Dispose();
            _disposed = true;
        }
    }
}
