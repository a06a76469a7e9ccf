using System;
using System.IO;

namespace SuperExt4Reader
{
    /// <summary>
    /// A seekable stream over an ordered set of sparse chunk files laid end to end.
    /// </summary>
    public sealed class MultiChunkSparseStream : Stream
    {
        public static MultiChunkSparseStream OpenRead(string[] paths) => throw new NotImplementedException("issue 5");
        public static MultiChunkSparseStream OpenReadWrite(string[] paths) => throw new NotImplementedException("issue 5");
        public ReaderCore.Sparse BuildUnifiedSparse() => throw new NotImplementedException("issue 5");

        public override bool CanRead => throw new NotImplementedException("issue 5");
        public override bool CanSeek => throw new NotImplementedException("issue 5");
        public override bool CanWrite => throw new NotImplementedException("issue 5");
        public override long Length => throw new NotImplementedException("issue 5");
        public override long Position { get => throw new NotImplementedException("issue 5"); set => throw new NotImplementedException("issue 5"); }
        public override void Flush() => throw new NotImplementedException("issue 5");
        public override int Read(byte[] buffer, int offset, int count) => throw new NotImplementedException("issue 5");
        public override long Seek(long offset, SeekOrigin origin) => throw new NotImplementedException("issue 5");
        public override void SetLength(long value) => throw new NotImplementedException("issue 5");
        public override void Write(byte[] buffer, int offset, int count) => throw new NotImplementedException("issue 5");
    }
}
