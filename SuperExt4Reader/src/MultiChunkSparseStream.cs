/*
 * Presents an ordered list of files as one seekable stream laid end to end, and merges the sparse
 * images they hold into one map. The constructor opens every file and records cumulative start
 * offsets. Transfer turns the shared position into a file index and an offset, copies one file's
 * span per step, and seeks that file each time. BuildUnifiedSparse parses each file as a sparse
 * image at its start in this stream, so chunk data offsets are joined-stream offsets. It then
 * keeps the RAW and FILL chunks, sorts them and fills the gaps with DONT_CARE.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace SuperExt4Reader
{
    /// <summary>
    /// A seekable stream over an ordered set of sparse chunk files laid end to end. Each chunk is a
    /// whole sparse image of the full size that holds its own part as RAW or FILL chunks and marks
    /// the rest DONT_CARE, as simg2simg splits one.
    /// </summary>
    public sealed class MultiChunkSparseStream : Stream
    {
        private readonly string[] _paths;
        private readonly FileStream[] _files;
        private readonly long[] _starts;
        private readonly bool _writable;
        private long _position;

        private MultiChunkSparseStream(string[] paths, bool writable)
        {
            if (paths == null || paths.Length == 0)
                throw new ArgumentException("At least one chunk path is required.");

            _paths = paths;
            _writable = writable;
            _files = new FileStream[paths.Length];
            // There is one slot more than there are files: _starts[i] is where file i begins and
            // the last slot is the total length, so files of 100 and 50 bytes give 0, 100, 150.
            _starts = new long[paths.Length + 1];
            try
            {
                for (int i = 0; i < paths.Length; i++)
                {
                    // Read-write opens let others only read; read-only opens let others keep
                    // writing.
                    _files[i] = writable
                        ? new FileStream(paths[i], FileMode.Open, FileAccess.ReadWrite, FileShare.Read)
                        : new FileStream(paths[i], FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    _starts[i + 1] = _starts[i] + _files[i].Length;
                }
            }
            catch
            {
                // Closes the files opened before the failure; unopened slots are still null.
                Dispose(true);
                throw;
            }
        }

        public static MultiChunkSparseStream OpenRead(string[] paths) => new MultiChunkSparseStream(paths, false);

        public static MultiChunkSparseStream OpenReadWrite(string[] paths) => new MultiChunkSparseStream(paths, true);

        /// <summary>
        /// Builds one sparse map for the whole set: every chunk file's data chunks at their logical
        /// place, with FileDataOffset counted in this joined stream, and DONT_CARE between them.
        /// </summary>
        public ReaderCore.Sparse BuildUnifiedSparse()
        {
            // Parsing through this stream rather than a single file keeps every reported offset in
            // joined coordinates.
            var reader = new ReaderCore(this);
            var data = new List<ReaderCore.Chunk>();
            ReaderCore.SparseHeader header = default;
            for (int i = 0; i < _files.Length; i++)
            {
                ReaderCore.Sparse part = reader.TryParseSparseAt(_starts[i]);
                if (part == null)
                    throw new InvalidDataException("Not a sparse image: " + _paths[i]);
                // Only the first file's header supplies the block size and total block count for
                // the merged map.
                if (i == 0)
                    header = part.Header;
                foreach (var chunk in part.Chunks)
                {
                    if (chunk.Type == ReaderCore.CHUNK_RAW || chunk.Type == ReaderCore.CHUNK_FILL)
                        data.Add(chunk);
                }
            }

            data.Sort((a, b) => a.LogicalStart.CompareTo(b.LogicalStart));
            var unified = new ReaderCore.Sparse { Header = header, BaseOffset = 0 };
            long blockSize = header.BlkSz;
            long logical = 0;
            foreach (var chunk in data)
            {
                if (chunk.LogicalStart > logical)
                    unified.Chunks.Add(DontCare(logical, chunk.LogicalStart, blockSize));
                unified.Chunks.Add(chunk);
                // Max keeps the cursor from moving back when chunks overlap. With 4096-byte
                // blocks, a 10-block chunk at 0 moves it to 40960, and a following chunk at 81920
                // gets a 10-block DONT_CARE before it.
                logical = Math.Max(logical, chunk.LogicalStart + chunk.Blocks * blockSize);
            }
            long total = header.TotalBlks * blockSize;
            if (total > logical)
                unified.Chunks.Add(DontCare(logical, total, blockSize));

            // The added DONT_CARE chunks change the count, so the header's copy is reset.
            unified.Header.TotalChunks = (uint)unified.Chunks.Count;
            return unified;
        }

        private static ReaderCore.Chunk DontCare(long start, long end, long blockSize)
        {
            // Blocks is the byte span divided by the block size, truncated.
            return new ReaderCore.Chunk
            {
                Type = ReaderCore.CHUNK_DONT_CARE,
                Blocks = (uint)((end - start) / blockSize),
                LogicalStart = start
            };
        }

        public override bool CanRead => true;
        public override bool CanSeek => true;
        public override bool CanWrite => _writable;
        public override long Length => _starts[_files.Length];

        public override long Position
        {
            get => _position;
            // Any value is kept; a position at or past Length makes Read return 0.
            set => _position = value;
        }

        public override void Flush()
        {
            foreach (var f in _files) f.Flush();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            return Transfer(buffer, offset, count, false);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (!_writable) throw new NotSupportedException("Stream is read-only.");
            // Writes may not grow the set, and this check runs before any byte is written.
            if (_position + count > Length)
                throw new IOException("Write beyond the end of the chunk set.");
            Transfer(buffer, offset, count, true);
        }

        /// <summary>
        /// Reads or writes from the current position, going on into the next file at each boundary.
        /// </summary>
        private int Transfer(byte[] buffer, int offset, int count, bool write)
        {
            int done = 0;
            while (done < count && _position < Length)
            {
                int i = Array.BinarySearch(_starts, _position);
                // A miss gives the complement of the next larger start, so one less is the file
                // holding the position; the loop after it steps past empty files that share that
                // start.
                if (i < 0) i = ~i - 1;
                while (_starts[i + 1] <= _position) i++;

                long within = _position - _starts[i];
                // Capping at the file's end keeps each step inside one file.
                int take = (int)Math.Min(count - done, _starts[i + 1] - _position);
                FileStream file = _files[i];
                file.Seek(within, SeekOrigin.Begin);
                if (write)
                {
                    file.Write(buffer, offset + done, take);
                }
                else
                {
                    take = file.Read(buffer, offset + done, take);
                    // A zero-byte read ends the transfer early and returns what was copied so far.
                    if (take == 0) break;
                }
                done += take;
                _position += take;
            }
            return done;
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            long target = origin == SeekOrigin.Begin ? offset
                : origin == SeekOrigin.Current ? _position + offset
                : Length + offset;
            if (target < 0) throw new IOException("Seek before the start of the chunk set.");
            _position = target;
            return target;
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException("The length of a chunk set is fixed.");
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                foreach (var f in _files) f?.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
