/*
 * Reads file contents out of an EROFS image and can rewrite compressed file data in place. Reads
 * pick a path from the inode's data layout. Flat layouts are copied straight from blocks or from
 * the inline tail. Compressed layouts are walked one extent at a time: a mapping step turns a
 * logical offset into an ErofsMapBlocks (logical start and length, physical address and length,
 * flags, algorithm), then a decode step runs for that extent. Mapping uses per-lcluster index
 * records (full or compact) or on-disk extent records, and index-based lookups rely on
 * tail-packing state cached on the inode, which EnsureZTailPackingInfo must fill first. The same
 * walk also lists raw physical ranges, and it groups extents by physical pcluster so new content
 * can be re-encoded into each existing slot and passed to a caller's write callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using K4os.Compression.LZ4;

namespace SuperExt4Reader.Core.EROFS
{
    public static class ErofsData
    {
        /// <summary>
        /// Size in bytes of the inline xattr area after the inode. It is zero when the count is
        /// zero or negative, otherwise a 12-byte header plus 4 bytes for each further unit; a count
        /// of 3 gives 12 + 2 * 4 = 20.
        /// </summary>
        internal static int GetXattrSize(ErofsInode inode)
        {
            return inode.XattrICount <= 0 ? 0 : 12 + (inode.XattrICount - 1) * 4;
        }

        /// <summary>
        /// Byte offset of the inode on the device: the metadata start block shifted by the
        /// block-size bits, plus the nid shifted by the slot bits. With MetaBlkAddr 2, BlkszBits
        /// 12, Nid 5 and ISlotBits 5 this is 8192 + 160 = 8352.
        /// </summary>
        internal static long GetInodeOff(ErofsReader reader, ErofsInode inode)
        {
            return ((long)reader.Sbi.MetaBlkAddr << reader.Sbi.BlkszBits) + ((long)inode.Nid << reader.Sbi.ISlotBits);
        }

        /// <summary>
        /// Rounds up to a multiple of alignment, which must be a power of two for the mask to work;
        /// RoundUp(13, 8) is 16 and RoundUp(16, 8) stays 16.
        /// </summary>
        private static long RoundUp(long value, int alignment)
        {
            long mask = alignment - 1;
            return (value + mask) & ~mask;
        }

        /// <summary>
        /// Clears the bits below a power-of-two alignment; RoundDown(13, 8) is 8.
        /// </summary>
        private static long RoundDown(long value, int alignment)
        {
            long mask = alignment - 1;
            return value & ~mask;
        }

        /// <summary>
        /// Little-endian readers used for every on-disk field, so results do not depend on host
        /// byte order; the caller must make sure offset plus width fits in the buffer.
        /// </summary>
        private static uint ReadLe32(byte[] buf, int offset)
        {
            return (uint)buf[offset]
                   | ((uint)buf[offset + 1] << 8)
                   | ((uint)buf[offset + 2] << 16)
                   | ((uint)buf[offset + 3] << 24);
        }

        private static ushort ReadLe16(byte[] buf, int offset)
        {
            return (ushort)(buf[offset] | (buf[offset + 1] << 8));
        }

        /// <summary>
        /// 64-bit value built from two little-endian 32-bit halves, low word first.
        /// </summary>
        private static ulong ReadLe64(byte[] buf, int offset)
        {
            uint lo = ReadLe32(buf, offset);
            uint hi = ReadLe32(buf, offset + 4);
            return lo | ((ulong)hi << 32);
        }

        /// <summary>
        /// Working state while decoding one lcluster index record: its type, its start offset
        /// within the lcluster, deltas to neighbouring records and the physical block. The load
        /// methods overwrite most fields on each record read, so ExtentLookback reuses one instance
        /// as it steps back. Being a struct, a copy such as m2 in MapBlocksFoInternal changes
        /// independently of the original.
        /// </summary>
        private struct ZMapRecorder
        {
            public ErofsInode Inode;
            public ErofsMapBlocks Map;
            public long Lcn;
            /// <summary>
            /// Two-bit record type; type 2 records point back toward another record through Delta0
            /// instead of holding a physical block.
            /// </summary>
            public byte Type;
            /// <summary>
            /// Type of the record where lookback stopped, later used to pick the compression
            /// algorithm.
            /// </summary>
            public byte HeadType;
            public ushort ClusterOfs;
            public ushort Delta0;
            public ushort Delta1;
            public long Pblk;
            /// <summary>
            /// Block count carried by a type 2 record whose delta has bit 11 set; zero means no
            /// count was found.
            /// </summary>
            public uint CompressedBlks;
            public bool PartialRef;
            /// <summary>
            /// Device offset just past the index data that was read, used to locate tail-packed
            /// inline data.
            /// </summary>
            public long NextPackOff;
        }

        /// <summary>
        /// Decodes the 8-byte full-format index record for lcn. Records start 16 bytes after the
        /// inode body plus xattrs rounded up to 8, so with that base at 8384 the record for lcn 3
        /// is at 8384 + 24 = 8408. Returns false on a short read, on a start offset not inside the
        /// lcluster, or on a block-count record when neither ZAdvise bit 1 nor bit 2 is set.
        /// </summary>
        private static bool LoadFullLcluster(ErofsReader reader, ref ZMapRecorder m, long lcn)
        {
            ErofsInode inode = m.Inode;
            int lclusterBits = inode.ZLogicalClusterBits;
            long lclusterSize = 1L << lclusterBits;
            long inodeOff = GetInodeOff(reader, inode);
            int xattrSize = GetXattrSize(inode);
            long totalIndexOff = RoundUp(inodeOff + inode.InodeISize + xattrSize, 8) + 16;
            long pos = totalIndexOff + lcn * 8L;
            byte[] raw = new byte[8];
            if (reader.DevRead(raw, pos, 8) < 8) return false;

            ushort di = ReadLe16(raw, 0);
            m.Lcn = lcn;
            m.NextPackOff = pos + 8;
            // The low two bits of the first 16-bit word select the record type.
            m.Type = (byte)(di & 3);
            m.HeadType = 0;
            m.PartialRef = false;
            m.CompressedBlks = 0;
            m.Delta0 = 0;
            m.Delta1 = 0;

            // A type 2 record has no start offset of its own. ClusterOfs is set to the full
            // lcluster size so every in-lcluster offset compares below it, and the words at bytes
            // 4 and 6 become Delta0 and Delta1.
            if (m.Type == 2)
            {
                m.ClusterOfs = (ushort)lclusterSize;
                ushort delta0 = ReadLe16(raw, 4);
                ushort delta1 = ReadLe16(raw, 6);
                // Bit 11 in the back delta marks a block count. The low bits become CompressedBlks
                // and the delta is forced to 1, so lookback steps to the immediately preceding
                // record.
                if ((delta0 & (1 << 11)) != 0)
                {
                    if ((inode.ZAdvise & (1 << 1)) == 0 && (inode.ZAdvise & (1 << 2)) == 0)
                        return false;
                    m.CompressedBlks = delta0 & ~(1u << 11);
                    delta0 = 1;
                }
                m.Delta0 = delta0;
                m.Delta1 = delta1;
            }
            else
            {
                // Other types carry the extent's start offset inside this lcluster at byte 2 and a
                // 32-bit physical block at byte 4; the top bit of the first word sets PartialRef.
                m.PartialRef = (di & 0x8000) != 0;
                ushort ofs = ReadLe16(raw, 2);
                if (ofs >= lclusterSize) return false;
                m.ClusterOfs = ofs;
                m.Pblk = ReadLe32(raw, 4);
            }
            return true;
        }

        /// <summary>
        /// Extracts one packed entry starting at bitPos. It reads 32 bits from the containing byte,
        /// shifts off the bit remainder, and keeps the low lobits as the value and the next two
        /// bits as the type. For bitPos 70 it reads bytes 8 to 11 and shifts right by 6. Returns
        /// value 0 and type 0 when four bytes are not available.
        /// </summary>
        private static uint DecodeCompactedBits(int lobits, byte[] pack, int bitPos, out byte type)
        {
            int pos = bitPos / 8;
            int bit = bitPos & 7;
            if (pos + 4 > pack.Length)
            {
                type = 0;
                return 0;
            }
            uint v = ReadLe32(pack, pos) >> bit;
            // Guards the lobits of 32 case, because in C# an int shift count of 32 wraps to 0.
            uint lomask = lobits >= 32 ? uint.MaxValue : (uint)((1 << lobits) - 1);
            uint lo = v & lomask;
            type = (byte)((v >> lobits) & 3);
            return lo;
        }

        /// <summary>
        /// Counts consecutive type 2 entries from index i and stops at the first other type. If the
        /// pack ends while still on type 2, the last entry's value minus one is added unless its
        /// bit 11 is set, so the distance can reach past this pack. Used as Delta1 when lookahead
        /// is requested.
        /// </summary>
        private static int GetCompactedLaDistance(int lobits, int encodebits, int vcnt, byte[] pack, int i)
        {
            int d = 0;
            uint lo = 0;
            for (; i < vcnt; ++i)
            {
                byte type;
                lo = DecodeCompactedBits(lobits, pack, encodebits * i, out type);
                if (type != 2) return d;
                ++d;
            }
            if ((lo & (1 << 11)) == 0)
                d += (int)lo - 1;
            return d;
        }

        /// <summary>
        /// Decodes the compact-format index entry for lcn. Entries are grouped into packs, each
        /// ending in a 32-bit base block. The layout is a first run of 4-byte slots up to 32-byte
        /// alignment, then an optional run of 2-byte slots in multiples of 16 when ZAdvise bit 0 is
        /// set, then 4-byte slots again. The method finds the pack holding lcn, reads it, and
        /// derives the entry's type, offset, deltas and physical block from that pack alone.
        /// </summary>
        private static bool LoadCompactLcluster(ErofsReader reader, ref ZMapRecorder m, long lcn, bool lookahead)
        {
            ErofsInode inode = m.Inode;
            int lclusterBits = inode.ZLogicalClusterBits;
            int indexSize;
            int blksize = inode.Sbi.Blksize;
            // The bound on lcn counts file blocks using the block size, not the lcluster size.
            long totalClusters = (inode.Size + blksize - 1) / blksize;
            if (lcn >= totalClusters || lclusterBits > 14)
                return false;

            long inodeOff = GetInodeOff(reader, inode);
            int xattrSize = GetXattrSize(inode);
            // Compact indexes begin 8 bytes after the inode body plus xattrs rounded to 8.
            long ibase = RoundUp(inodeOff + inode.InodeISize + xattrSize, 8) + 8;

            // Number of 4-byte slots before ibase reaches a 32-byte boundary. A remainder of 8
            // gives (32 - 8) / 4 = 6, while an aligned ibase gives 8 & 7 = 0.
            long compacted4bInitial = ((32 - (ibase % 32)) / 4) & 7;
            long seg2End = 0;
            // The 2-byte run covers the remaining clusters rounded down to a multiple of 16; with
            // 30 clusters and 6 initial slots that is 24 rounded down to 16.
            if ((inode.ZAdvise & (1 << 0)) != 0 && compacted4bInitial < totalClusters)
                seg2End = (totalClusters - compacted4bInitial) & ~(long)15;

            long indexPos = ibase;
            int amortizedbits = 2;
            // Worked path: with 6 initial slots and seg2End 16, lcn 10 leaves i = 4 inside the
            // 2-byte run, so indexPos = ibase + 24 + 4 * 2.
            long i = lcn;
            if (i >= compacted4bInitial)
            {
                indexPos += compacted4bInitial << 2;
                i -= compacted4bInitial;
                if (i < seg2End)
                {
                    amortizedbits = 1;
                }
                else
                {
                    indexPos += seg2End << 1;
                    i -= seg2End;
                }
            }
            indexPos += i * (1 << amortizedbits);
            indexSize = 1 << amortizedbits;

            int vcnt;
            // Slot size fixes the pack shape. 4-byte slots form 2-entry, 8-byte packs; 2-byte
            // slots form 16-entry, 32-byte packs. Lclusters larger than each limit are rejected.
            if (indexSize == 4 && lclusterBits <= 14)
            {
                vcnt = 2;
            }
            else if (indexSize == 2 && lclusterBits <= 12)
            {
                vcnt = 16;
            }
            else
            {
                return false;
            }
            int packSize = vcnt << amortizedbits;

            // A pack is aligned to its own size, so the low bits of indexPos give the byte
            // position inside it, and shifting by amortizedbits gives the entry index fi.
            // Continuing the example, an ibase with remainder 8 puts indexPos 8 past a 32-byte
            // boundary, so fi = 4.
            long eofs = indexPos & (packSize - 1);
            long packBase = indexPos - eofs;
            int fi = (int)(eofs >> amortizedbits);

            byte[] pack = new byte[packSize];
            if (reader.DevRead(pack, packBase, packSize) < packSize) return false;
            m.NextPackOff = packBase + packSize;

            // Entry values are at least 12 bits wide, so bit 11 always lies inside the value. Each
            // entry gets an equal share of the pack minus its trailing 4-byte base: 16 bits for
            // 4-byte slots and (32 - 4) * 8 / 16 = 14 for 2-byte slots.
            int decodebits = Math.Max(lclusterBits, 12);
            int encodebits = (packSize - 4) * 8 / vcnt;

            byte type;
            uint v = DecodeCompactedBits(decodebits, pack, encodebits * fi, out type);
            m.Lcn = lcn;
            m.Type = type;
            m.PartialRef = false;
            m.CompressedBlks = 0;
            m.Delta0 = 0;
            m.Delta1 = 0;
            m.HeadType = 0;
            bool bigPcluster1 = (inode.ZAdvise & (1 << 1)) != 0;

            // For a type 2 entry, bit 11 marks a block count with Delta0 forced to 1, as in the
            // full format; otherwise the value is the back delta, unless this is the pack's last
            // entry.
            if (type == 2)
            {
                m.ClusterOfs = (ushort)(1 << lclusterBits);
                if (lookahead)
                    m.Delta1 = (ushort)GetCompactedLaDistance(decodebits, encodebits, vcnt, pack, fi);

                if ((v & (1 << 11)) != 0)
                {
                    if (!bigPcluster1) return false;
                    m.CompressedBlks = v & ~(1u << 11);
                    m.Delta0 = 1;
                    return true;
                }
                if (fi + 1 != vcnt)
                {
                    m.Delta0 = (ushort)v;
                    return true;
                }
                // The last entry of a pack does not hold its own back delta here; Delta0 is
                // derived from the entry before it. That gives 0 + 1 when the previous entry is
                // not type 2, 1 + 1 when it holds a block count, and its value + 1 otherwise. An
                // entry at index 0 uses 1.
                if (fi <= 0)
                {
                    m.Delta0 = 1;
                    return true;
                }
                v = DecodeCompactedBits(decodebits, pack, encodebits * (fi - 1), out type);
                if (type != 2) v = 0;
                else if ((v & (1 << 11)) != 0) v = 1;
                m.Delta0 = (ushort)(v + 1);
                return true;
            }
            else
            {
                // For a head or plain entry the value is the start offset inside the lcluster, and
                // the physical block is the pack's trailing base plus blocks taken by earlier
                // extents in the same pack.
                m.ClusterOfs = (ushort)v;
                uint nblk;
                // Without bigPcluster1, every extent before fi in the pack takes one block, and a
                // type 2 entry skips back over its delta so an extent's lclusters count once. With
                // fi 3 and earlier entries head, type 2 with value 1, head, the loop adds 2 to the
                // starting 1, giving base + 3.
                if (!bigPcluster1)
                {
                    nblk = 1;
                    for (int j = fi; j > 0;)
                    {
                        --j;
                        uint lov = DecodeCompactedBits(decodebits, pack, encodebits * j, out type);
                        if (type == 2) j -= (int)lov;
                        if (j >= 0) ++nblk;
                    }
                }
                else
                {
                    // With bigPcluster1, a type 2 entry with bit 11 adds its block count and skips
                    // the entry before it. Other type 2 entries must exceed 1 and skip back by
                    // value minus 2. Every non-type-2 entry adds one block.
                    nblk = 0;
                    for (int j = fi; j > 0;)
                    {
                        --j;
                        uint lov = DecodeCompactedBits(decodebits, pack, encodebits * j, out type);
                        if (type == 2)
                        {
                            if ((lov & (1 << 11)) != 0)
                            {
                                --j;
                                nblk += lov & ~(1u << 11);
                            }
                            else
                            {
                                if (lov <= 1) return false;
                                j -= (int)lov - 2;
                            }
                        }
                        else
                        {
                            ++nblk;
                        }
                    }
                }
                // The last 4 bytes of every pack hold its base block.
                uint pblk = ReadLe32(pack, packSize - 4);
                m.Pblk = (long)pblk + nblk;
                return true;
            }
        }

        /// <summary>
        /// Chooses the index decoder for the inode's compressed layout; any other layout fails.
        /// </summary>
        private static bool LoadLclusterFromDisk(ErofsReader reader, ref ZMapRecorder m, long lcn, bool lookahead)
        {
            int layout = m.Inode.DataLayout;
            if (layout == 1) // COMPRESSED_FULL
                return LoadFullLcluster(reader, ref m, lcn);
            if (layout == 3) // COMPRESSED_COMPACT
                return LoadCompactLcluster(reader, ref m, lcn, lookahead);
            return false;
        }

        /// <summary>
        /// Steps back from the current record by lookbackDistance, following each type 2 record's
        /// Delta0, until it reaches a record of another type. That record's lcn and start offset
        /// give the extent's logical start; with 4096-byte lclusters, a head at lcn 5 with offset
        /// 0x200 gives MLa 0x5200. Fails if a step would go below lcn 0, a delta is 0, or a load
        /// fails.
        /// </summary>
        private static bool ExtentLookback(ErofsReader reader, ref ZMapRecorder m, int lookbackDistance)
        {
            int lclusterBits = m.Inode.ZLogicalClusterBits;
            while (m.Lcn >= lookbackDistance)
            {
                long nextLcn = m.Lcn - lookbackDistance;
                if (!LoadLclusterFromDisk(reader, ref m, nextLcn, false))
                    return false;

                if (m.Type == 2)
                {
                    lookbackDistance = m.Delta0;
                    if (lookbackDistance == 0) break;
                    continue;
                }
                else if (m.Type < 4)
                {
                    // HeadType comes from the record reached, so the algorithm is chosen from the
                    // extent's head rather than from the lcluster first looked up.
                    m.HeadType = m.Type;
                    m.Map.MLa = m.Lcn << lclusterBits | m.ClusterOfs;
                    return true;
                }
                return false;
            }
            return false;
        }

        /// <summary>
        /// Works out the extent's physical length in blocks. It is one block when the head type
        /// lacks its big-pcluster bit (type 1 needs bigPcluster1, types 0 and 3 need bigPcluster2)
        /// or when the next lcluster starts at or past the file end. Otherwise the next record is
        /// loaded: a type 2 record must have Delta0 1 and carry a count, and a head means one
        /// block. MPlen is the count shifted by the block-size bits, so 3 blocks of 4096 bytes give
        /// 12288.
        /// </summary>
        private static bool GetExtentCompressedLen(ErofsReader reader, ref ZMapRecorder m, long initialLcn)
        {
            ErofsInode inode = m.Inode;
            int lclusterBits = inode.ZLogicalClusterBits;
            bool bigPcluster1 = (inode.ZAdvise & (1 << 1)) != 0;
            bool bigPcluster2 = (inode.ZAdvise & (1 << 2)) != 0;

            long nextLcn = m.Lcn + 1;
            if ((m.HeadType == 1 && !bigPcluster1) ||
                ((m.HeadType == 0 || m.HeadType == 3) && !bigPcluster2) ||
                (nextLcn << lclusterBits) >= inode.Size)
            {
                m.CompressedBlks = 1;
            }

            if (m.CompressedBlks != 0)
            {
                m.Map.MPlen = (long)m.CompressedBlks << reader.Sbi.BlkszBits;
                return true;
            }

            if (!LoadLclusterFromDisk(reader, ref m, nextLcn, false))
                return false;

            if (m.Type == 2)
            {
                if (m.Delta0 != 1) return false;
                if (m.CompressedBlks != 0)
                {
                    m.Map.MPlen = (long)m.CompressedBlks << reader.Sbi.BlkszBits;
                    return true;
                }
            }
            else if (m.Type < 4)
            {
                m.CompressedBlks = 1;
                m.Map.MPlen = (long)m.CompressedBlks << reader.Sbi.BlkszBits;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Fills the inode's cached tail-packing fields by mapping the file's last byte with
        /// findTail set, which stores the tail head's lcn and the offset of the inline tail data.
        /// Nothing is done for an empty inode, an inode with no inline tail, or when a non-negative
        /// head lcn is already cached.
        /// </summary>
        private static bool EnsureZTailPackingInfo(ErofsReader reader, ErofsInode inode)
        {
            if (inode.IdataSize == 0 || inode.Size <= 0) return true;
            if (inode.ZTailExtentHeadLcn >= 0) return true;

            inode.ZTailExtentHeadLcn = -1;
            inode.ZTailDataOff = 0;

            var map = new ErofsMapBlocks { MLa = inode.Size - 1 };
            return MapBlocksFoInternal(reader, inode, map, true);
        }

        /// <summary>
        /// Index-based mapping entry point; it resolves the tail fields first because
        /// MapBlocksFoInternal compares each head lcn against them.
        /// </summary>
        private static bool MapBlocksFo(ErofsReader reader, ErofsInode inode, ErofsMapBlocks map)
        {
            if (!EnsureZTailPackingInfo(reader, inode))
                return false;
            return MapBlocksFoInternal(reader, inode, map, false);
        }

        /// <summary>
        /// Extent record size taken from ZAdvise bits 1 and 2: field values 0, 1, 2 and 3 give 4,
        /// 8, 16 and 32 bytes.
        /// </summary>
        private static int GetExtentRecSize(ushort advise)
        {
            return 4 << ((advise >> 1) & 3);
        }

        /// <summary>
        /// Maps a logical offset using on-disk extent records instead of per-lcluster indexes.
        /// Records start after the inode, the xattrs and an 8-byte gap, aligned to the record size.
        /// 4- and 8-byte records are one per lcluster; larger records hold a 64-bit physical start
        /// and a logical start and are binary-searched. In the length word, the top 4 bits hold the
        /// algorithm, bit 27 sets flag 32 and the low 21 bits hold the physical length.
        /// </summary>
        private static bool MapBlocksExt(ErofsReader reader, ErofsInode inode, ErofsMapBlocks map)
        {
            bool interlaced = (inode.ZAdvise & 0x10) != 0;
            int recsz = GetExtentRecSize(inode.ZAdvise);

            long inodeOff = GetInodeOff(reader, inode);
            int xattrSize = GetXattrSize(inode);
            long debase = RoundUp(RoundUp(inodeOff + inode.InodeISize + xattrSize, 8) + 8, recsz);
            long lend = inode.Size;
            map.MFlags = 0;
            uint v = 0;
            long a = 0;

            if (recsz <= 8)
            {
                int lclusterBits = inode.ZLogicalClusterBits;
                long lclusterSize = 1L << lclusterBits;
                long lcn = map.MLa >> lclusterBits;
                long pl = lcn << lclusterBits;
                long pr = Math.Min(pl + lclusterSize, lend);

                // 4-byte records store only lengths. An lcluster's physical start is an 8-byte
                // base read first, plus the low 21 bits of every earlier record's length, so lcn 2
                // after lengths 4096 and 2048 starts 6144 past the base.
                if (recsz <= 4)
                {
                    var hdr = new byte[8];
                    if (reader.DevRead(hdr, debase, 8) < 8) return false;
                    ulong endofs = ReadLe64(hdr, 0);
                    long dbase = debase + 8;
                    var edata = new byte[4];
                    bool found = false;
                    for (long i = 0; i <= lcn; i++)
                    {
                        if (reader.DevRead(edata, dbase + i * recsz, 4) < 4) return false;
                        uint plen = ReadLe32(edata, 0);
                        if (i < lcn)
                        {
                            endofs += plen & 0x001fffff;
                            continue;
                        }
                        v = plen;
                        a = (long)endofs;
                        found = true;
                        break;
                    }
                    if (!found) return false;
                }
                else
                {
                    // 8-byte records give this lcluster's length word and a 32-bit physical start
                    // directly.
                    var eData = new byte[8];
                    if (reader.DevRead(eData, debase + lcn * recsz, recsz) < recsz) return false;
                    v = ReadLe32(eData, 0);
                    a = ReadLe32(eData, 4);
                }

                // The result covers the whole lcluster containing MLa, clipped at the file end. A
                // zero length word leaves MFlags at 0, so readers zero-fill that range and range
                // listing skips it.
                map.MLa = pl;
                map.MLlen = pr - pl;
                map.MPlen = v;
                map.MPa = a;
                if (v != 0)
                {
                    // 13 sets flag bits 0, 2 and 3.
                    map.MFlags |= 13;
                    uint fmt = v >> 28;
                    // A zero algorithm field selects format 5 (interlaced) only for interlaced
                    // inodes whose physical start is block-aligned; otherwise it selects 4
                    // (uncompressed).
                    if (fmt != 0)
                        map.MAlgorithmFormat = (byte)(fmt - 1);
                    else
                        map.MAlgorithmFormat = (interlaced && ((map.MPa & (reader.Sbi.Blksize - 1)) == 0)) ? (byte)5 : (byte)4;
                    if ((v & 0x08000000) != 0) map.MFlags |= 32;
                    map.MPlen = v & 0x001fffff;
                }
                return true;
            }

            // Binary search for the last record whose logical start is at or below MLa. Each
            // record found past MLa lowers lend, so lend ends as the next extent's start or the
            // file size. a starts at lend so that finding no record fails the a >= lend check.
            a = lend;
            long physAddr = 0;
            v = 0;
            long lo = 0;
            long hi = (long)Math.Min(inode.ZExtents, (ulong)long.MaxValue);
            if (hi <= 0) return false;

            var edataBuf = new byte[recsz];
            while (lo < hi)
            {
                long mi = lo + (hi - lo) / 2;
                long at = debase + mi * recsz;
                if (reader.DevRead(edataBuf, at, recsz) < recsz) return false;
                uint plen = ReadLe32(edataBuf, 0);
                ulong pstart = ReadLe32(edataBuf, 4) | ((ulong)ReadLe32(edataBuf, 8) << 32);
                ulong lstart = ReadLe32(edataBuf, 12);
                if (recsz > 16)
                    lstart |= (ulong)ReadLe32(edataBuf, 16) << 32;
                long exOff = (long)lstart;

                if (exOff > map.MLa)
                {
                    hi = mi;
                    if (exOff > lend) return false;
                    lend = exOff;
                    continue;
                }
                lo = mi + 1;
                // On an exact match, hi shrinks to at most lo + 1, so only one more record is
                // probed, and that probe can still lower lend.
                if (map.MLa == exOff)
                    hi = Math.Min(lo + 1, hi);
                a = exOff;
                physAddr = (long)pstart;
                v = plen;
            }

            if (a >= lend) return false;
            map.MLa = a;
            map.MLlen = lend - map.MLa;
            map.MPlen = v;
            map.MPa = physAddr;
            if (v != 0)
            {
                map.MFlags |= 13;
                uint fmt = v >> 28;
                if (fmt != 0)
                    map.MAlgorithmFormat = (byte)(fmt - 1);
                else
                    map.MAlgorithmFormat = (interlaced && ((map.MPa & (reader.Sbi.Blksize - 1)) == 0)) ? (byte)5 : (byte)4;
                if ((v & 0x08000000) != 0) map.MFlags |= 32;
                map.MPlen = v & 0x001fffff;
            }
            return true;
        }

        /// <summary>
        /// Core index-based mapping. It loads the record for the lcluster holding mla. If that is a
        /// head or plain record whose start offset is at or below the in-lcluster offset, the
        /// extent starts there; otherwise the extent began earlier and ExtentLookback finds its
        /// head. It then fills the physical side, either from the inline tail or from
        /// GetExtentCompressedLen, and picks the algorithm. With findTail set, it maps the last
        /// byte and records the tail state on the inode.
        /// </summary>
        private static bool MapBlocksFoInternal(ErofsReader reader, ErofsInode inode, ErofsMapBlocks map, bool findTail)
        {
            int lclusterBits = inode.ZLogicalClusterBits;
            long lclusterSize = 1L << lclusterBits;

            long mla = findTail ? (inode.Size - 1) : map.MLa;
            long lcn = mla >> lclusterBits;
            long eofs = mla & (lclusterSize - 1);

            var m = new ZMapRecorder { Inode = inode, Map = map };
            if (!LoadLclusterFromDisk(reader, ref m, lcn, false))
                return false;

            // NextPackOff is just past the index data for the last lcluster, where the inline tail
            // data lies.
            if (findTail && inode.IdataSize != 0)
                inode.ZTailDataOff = m.NextPackOff;

            // 5 sets flag bits 0 and 2.
            map.MFlags = 5;
            long pend = (m.Lcn + 1) << lclusterBits;

            int t = m.Type;
            if (t == 0 || t == 1 || t == 3)
            {
                // Example: with lclusterBits 12, MLa 0x5100 gives lcn 5 and eofs 0x100. If lcn 5
                // holds a head at 0x200, 0x100 is below it, so the extent ends at pend 0x5200,
                // flag 8 is set, and lookback starts from lcn 4.
                if (eofs >= m.ClusterOfs)
                {
                    m.HeadType = m.Type;
                    map.MLa = m.Lcn << lclusterBits | m.ClusterOfs;
                    if (inode.IdataSize != 0 && pend > inode.Size)
                        pend = inode.Size;
                }
                else
                {
                    // An offset before the head in lcluster 0 has no earlier extent to belong to,
                    // so it fails.
                    if (m.Lcn == 0) return false;
                    pend = m.Lcn << lclusterBits | m.ClusterOfs;
                    map.MFlags |= 8;
                    m.Delta0 = 1;
                    if (!ExtentLookback(reader, ref m, m.Delta0)) return false;
                }
            }
            else if (t == 2)
            {
                if (!ExtentLookback(reader, ref m, m.Delta0)) return false;
            }
            else
            {
                return false;
            }

            // After lookback, m.Lcn is the head's lcn; it is cached for later comparisons.
            if (findTail)
                inode.ZTailExtentHeadLcn = m.Lcn;

            if (m.PartialRef)
                map.MFlags |= 32;

            map.MLlen = pend - map.MLa;

            // An ordinary lookup whose head matches the cached tail head is served from the inline
            // data beside the inode. That data must not cross a block boundary: offset 4000 in a
            // 4096-byte block with 200 bytes fails.
            if (!findTail && inode.IdataSize != 0 && 
                inode.ZTailExtentHeadLcn >= 0 && 
                m.Lcn == inode.ZTailExtentHeadLcn)
            {
                map.MFlags |= 2; // EROFS_MAP_META
                map.MPa = inode.ZTailDataOff;
                map.MPlen = inode.IdataSize;
                
                int blksize = reader.Sbi.Blksize;
                if ((map.MPa & (blksize - 1)) + map.MPlen > blksize)
                    return false;
            }
            else
            {
                // m2 is a struct copy, so GetExtentCompressedLen can load the next record into it
                // while m keeps the HeadType read below.
                map.MPa = m.Pblk << reader.Sbi.BlkszBits;
                var m2 = m;
                m2.Map = map;
                if (!GetExtentCompressedLen(reader, ref m2, lcn))
                    return false;
                map.MPlen = m2.Map.MPlen;
            }

            // Head type 0 maps to format 5 or 4, which ReadOneMappedData copies without
            // decompressing, so the logical length may not exceed the physical length; ZAdvise bit
            // 4 picks 5 over 4. Head type 3 takes the inode's second algorithm entry and other
            // types take the first.
            if (m.HeadType == 0)
            {
                if (map.MLlen > map.MPlen) return false;
                map.MAlgorithmFormat = (byte)((inode.ZAdvise & (1 << 4)) != 0 ? 5 : 4);
            }
            else
            {
                map.MAlgorithmFormat = m.HeadType == 3 ? inode.ZAlgorithmType[1] : inode.ZAlgorithmType[0];
            }
            return true;
        }

        /// <summary>
        /// Decodes one mapped extent into output, which receives the bytes from logical MLa +
        /// decodedSkip up to MLa + decodedLength. Returns the byte count written, or 0 on a short
        /// read, size mismatch or unknown format; ReadCompressed treats 0 as a stop.
        /// </summary>
        private static int ReadOneMappedData(ErofsReader reader, ErofsInode inode, ErofsMapBlocks map, byte[] output, int decodedSkip, int decodedLength)
        {
            if (decodedLength < decodedSkip) return 0;
            int copyLength = decodedLength - decodedSkip;
            if (copyLength <= 0) return 0;

            // With flag bit 0 clear there is no physical data, so the output is zero-filled.
            if ((map.MFlags & 1) == 0)
            {
                Array.Clear(output, 0, Math.Min(output.Length, copyLength));
                return copyLength;
            }

            // The whole physical range is read at once, so its length must fit an int-sized array.
            if (map.MPlen <= 0 || map.MPlen > int.MaxValue) return 0;
            byte[] s = new byte[map.MPlen];
            if (reader.DevRead(s, map.MPa, (int)map.MPlen) < map.MPlen)
                return 0;

            byte fmt = map.MAlgorithmFormat;
            if (fmt == 4) // UNCOMPRESSED
            {
                // Uncompressed data sits at the start of the physical range, so the range must
                // hold every decoded byte.
                if (decodedLength > s.Length) return 0;
                Buffer.BlockCopy(s, decodedSkip, output, 0, copyLength);
                return copyLength;
            }
            else if (fmt == 5) // INTERLACED
            {
                // Interlaced data starts at the extent's in-block offset and wraps to the start of
                // the block. With 4096-byte blocks, MLa low bits 0x300 and skip 0, the first 3328
                // bytes come from offset 768 and any rest from offset 0.
                if (decodedLength > s.Length) return 0;
                int blksize = reader.Sbi.Blksize;
                int iPos = (int)((map.MLa & (blksize - 1)) + decodedSkip) & (blksize - 1);
                int headLen = Math.Min(blksize - iPos, copyLength);
                if (iPos + headLen > s.Length) return 0;
                Buffer.BlockCopy(s, iPos, output, 0, headLen);
                if (copyLength > headLen)
                    Buffer.BlockCopy(s, 0, output, headLen, copyLength - headLen);
                return copyLength;
            }
            else if (fmt == 0) // LZ4
            {
                int scanStart = 0;
                // With this feature the compressed stream is right-aligned behind zero bytes, so
                // leading zeros are skipped; an all-zero range fails.
                if ((reader.Sbi.FeatureIncompat & 1) != 0) // LZ4_0PADDING
                {
                    while (scanStart < s.Length && s[scanStart] == 0) ++scanStart;
                    if (scanStart >= s.Length) return 0;
                }

                // Decoding always produces the prefix up to decodedLength. With no skip it goes
                // straight into output, which ReadCompressed sizes to exactly that length;
                // otherwise it goes into a scratch buffer.
                byte[] dstFull = decodedSkip == 0 ? output : new byte[decodedLength];
                int decoded;
                unsafe
                {
                    fixed (byte* srcBase = s)
                    fixed (byte* dstPtr = dstFull)
                        decoded = LZ4Codec.PartialDecode(srcBase + scanStart, s.Length - scanStart,
                            dstPtr, decodedLength);
                }

                // Exactly decodedLength bytes are requested; any other result is treated as
                // failure.
                if (decoded != decodedLength)
                    return 0;

                if (decodedSkip != 0)
                    Buffer.BlockCopy(dstFull, decodedSkip, output, 0, copyLength);
                return copyLength;
            }
            return 0;
        }

        /// <summary>
        /// One physical byte range backing part of a file: its partition offset, the logical offset
        /// of the first byte it serves, its byte length, whether the map marked it encoded (flag
        /// bit 2), and whether it is inline metadata (flag bit 1).
        /// </summary>
        public struct RawMappedRange
        {
            public long PartitionOffset;
            public long FileOffset;
            public int Length;
            public bool Encoded;
            public bool Metadata;
        }

        /// <summary>
        /// Lists the partition ranges that hold a file's bytes without decoding them. Flat files
        /// give their block run and their inline tail. Compressed files walk every extent and list
        /// each distinct physical range once, even when several logical extents share it. Any
        /// failure, including an exception, returns false with a message.
        /// </summary>
        public static bool TryGetRawMappedRanges(ErofsReader reader, ErofsInode inode, out List<RawMappedRange> ranges, out string error)
        {
            ranges = new List<RawMappedRange>();
            error = null;
            try
            {
                if (reader == null) { error = "EROFS reader is null"; return false; }
                if (inode == null) { error = "EROFS inode is null"; return false; }
                // An empty file succeeds with no ranges.
                if (inode.Size == 0) return true;
                // Range lengths are int, so larger files are refused.
                if (inode.Size > int.MaxValue) { error = "EROFS inode is too large for this MVP: " + inode.Size; return false; }

                if (inode.IsPackedInode)
                {
                    error = "EROFS packed/fragment inode raw zero mapping is not supported in this MVP";
                    return false;
                }

                switch (inode.DataLayout)
                {
                    case 0: // FLAT_PLAIN
                        // Block addresses of 0 or all ones are rejected here as invalid.
                        if (inode.RawBlkAddr == 0 || inode.RawBlkAddr == 0xFFFFFFFF)
                        {
                            error = "EROFS flat inode has invalid raw block address";
                            return false;
                        }
                        ranges.Add(new RawMappedRange
                        {
                            PartitionOffset = (long)inode.RawBlkAddr << reader.Sbi.BlkszBits,
                            FileOffset = 0,
                            Length = checked((int)inode.Size),
                            Encoded = false,
                            Metadata = false
                        });
                        return true;

                    case 2: // FLAT_INLINE
                        {
                            int xattrSize = GetXattrSize(inode);
                            // Inline data follows the inode body and xattrs directly, without the
                            // rounding used for compressed indexes.
                            long inlineOff = GetInodeOff(reader, inode) + inode.InodeISize + xattrSize;
                            int inlineSize = inode.IdataSize;
                            // When the inode records no inline size, the tail is taken as the size
                            // modulo the block size: 10000 bytes with 4096-byte blocks gives 1808
                            // inline bytes and an 8192-byte head. A size that is a whole number of
                            // blocks, at least one, gets no inline part.
                            if (inlineSize == 0 && inode.Size > 0)
                            {
                                inlineSize = (int)(inode.Size % reader.Sbi.Blksize);
                                if (inlineSize == 0 && inode.Size < reader.Sbi.Blksize) inlineSize = (int)inode.Size;
                            }

                            long headLen = inode.Size - inlineSize;
                            if (headLen > 0)
                            {
                                if (inode.RawBlkAddr == 0 || inode.RawBlkAddr == 0xFFFFFFFF)
                                {
                                    error = "EROFS inline inode has invalid raw block address for non-inline data";
                                    return false;
                                }
                                ranges.Add(new RawMappedRange
                                {
                                    PartitionOffset = (long)inode.RawBlkAddr << reader.Sbi.BlkszBits,
                                    FileOffset = 0,
                                    Length = checked((int)headLen),
                                    Encoded = false,
                                    Metadata = false
                                });
                            }

                            if (inlineSize > 0)
                            {
                                ranges.Add(new RawMappedRange
                                {
                                    PartitionOffset = inlineOff,
                                    FileOffset = headLen,
                                    Length = inlineSize,
                                    Encoded = false,
                                    Metadata = true
                                });
                            }
                            return true;
                        }

                    case 1: // COMPRESSED_FULL
                    case 3: // COMPRESSED_COMPACT
                        {
                            if (!EnsureZTailPackingInfo(reader, inode))
                            {
                                error = "Could not resolve EROFS compressed tail-packing metadata";
                                return false;
                            }

                            // Keys combine MPa and MPlen; a physical range already listed is
                            // skipped.
                            var rawMapped = new HashSet<string>(StringComparer.Ordinal);
                            long logical = 0;
                            while (logical < inode.Size)
                            {
                                var map = new ErofsMapBlocks { MLa = logical };
                                bool ok;
                                // Extent records are used only for the full layout with ZAdvise
                                // bit 0 set; the compact layout always uses index records.
                                if (inode.DataLayout == 1 && (inode.ZAdvise & 1) != 0)
                                    ok = MapBlocksExt(reader, inode, map);
                                else
                                    ok = MapBlocksFo(reader, inode, map);

                                if (!ok)
                                {
                                    error = "Could not map compressed EROFS data at logical offset " + logical;
                                    return false;
                                }
                                if (map.MLlen <= 0)
                                {
                                    error = "Invalid EROFS map length at logical offset " + logical;
                                    return false;
                                }

                                long segStart = map.MLa;
                                long segEnd = Math.Min(inode.Size, map.MLa + map.MLlen);
                                // If the map ends at or before the current offset, the segment end
                                // falls back to the current offset plus the map length so the walk
                                // still advances.
                                if (segEnd <= logical) segEnd = Math.Min(inode.Size, logical + map.MLlen);

                                // Ranges without flag bit 0 have no physical bytes and add
                                // nothing.
                                if ((map.MFlags & 1) != 0 && map.MPlen > 0)
                                {
                                    if (map.MPlen > int.MaxValue)
                                    {
                                        error = "EROFS compressed physical range is too large";
                                        return false;
                                    }

                                    string key = map.MPa.ToString() + ":" + map.MPlen.ToString();
                                    if (rawMapped.Add(key))
                                    {
                                        ranges.Add(new RawMappedRange
                                        {
                                            PartitionOffset = map.MPa,
                                            FileOffset = segStart,
                                            Length = checked((int)map.MPlen),
                                            Encoded = (map.MFlags & 4) != 0,
                                            Metadata = (map.MFlags & 2) != 0
                                        });
                                    }
                                }
                                // Progress of at least one byte is kept even when segEnd did not
                                // move past logical.
                                logical = segEnd > logical ? segEnd : logical + 1;
                            }
                            return true;
                        }

                    default:
                        error = "Unsupported EROFS data layout: " + inode.DataLayout;
                        return false;
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Read an entire file's content given its inode.
        /// </summary>
        public static byte[] ReadInodeData(ErofsReader reader, ErofsInode inode)
        {
            if (inode.Size == 0)
                return Array.Empty<byte>();

            // Arrays are int-indexed, so files above int.MaxValue bytes are refused.
            if (inode.Size > int.MaxValue)
                throw new NotSupportedException($"File too large: {inode.Size} bytes");

            byte[] result = new byte[inode.Size];
            int bytesRead = ReadInodeData(reader, inode, result, 0, (int)inode.Size);
            // A short read throws rather than returning a partly filled buffer.
            if (bytesRead != inode.Size)
                throw new InvalidOperationException($"Read {bytesRead} bytes, expected {inode.Size}");

            return result;
        }

        /// <summary>
        /// Read data from a file with specified offset and count.
        /// </summary>
        public static int ReadInodeData(ErofsReader reader, ErofsInode inode, byte[] buffer, long offset, int count)
        {
            // Offsets outside the file read nothing, and count is clipped to the bytes left: 100
            // bytes at offset 90 of a 120-byte file reads 30.
            if (offset < 0 || offset >= inode.Size) return 0;
            count = (int)Math.Min(count, inode.Size - offset);
            if (count <= 0) return 0;

            // Packed inodes are resolved before the layout dispatch, because their bytes live
            // inside the separate packed inode.
            if (inode.IsPackedInode)
                return ReadPackedInode(reader, inode, buffer, offset, count);

            int layout = inode.DataLayout;
            switch (layout)
            {
                case 0: // FLAT_PLAIN
                    return ReadFlatPlain(reader, inode, buffer, offset, count);
                case 2: // FLAT_INLINE
                    return ReadFlatInline(reader, inode, buffer, offset, count);
                case 1: // COMPRESSED_FULL
                case 3: // COMPRESSED_COMPACT
                    return ReadCompressed(reader, inode, buffer, offset, count);
                default:
                    throw new NotSupportedException($"Unsupported data layout: {layout}");
            }
        }

        /// <summary>
        /// Reads a file stored at PackedOffset inside the superblock's packed inode by calling
        /// ReadInodeData again with the shifted offset; PackedOffset 8192 and offset 100 read from
        /// 8292. A packed nid of 0, a missing packed inode, or one that is itself packed returns 0,
        /// which also stops the recursion.
        /// </summary>
        private static int ReadPackedInode(ErofsReader reader, ErofsInode inode, byte[] buffer, long offset, int count)
        {
            if (reader.Sbi.PackedNid == 0) return 0;
            ErofsInode packedInode = reader.ReadInode(reader.Sbi.PackedNid);
            if (packedInode == null || packedInode.IsPackedInode) return 0;
            long packedOffset = inode.PackedOffset + offset;
            return ReadInodeData(reader, packedInode, buffer, packedOffset, count);
        }

        private static int ReadFlatPlain(ErofsReader reader, ErofsInode inode, byte[] buffer, long offset, int count)
        {
            // Flat plain data is one contiguous run from the raw block address, so the file offset
            // maps linearly.
            long packOff = ((long)inode.RawBlkAddr << reader.Sbi.BlkszBits) + offset;
            return reader.DevRead(buffer, packOff, count);
        }

        /// <summary>
        /// Reads a file whose leading full blocks start at RawBlkAddr and whose tail sits inline
        /// after the inode and xattrs. A request can span both: the blocked part is read first and
        /// the rest comes from the inline tail, with the offset shifted back by blockedSize.
        /// </summary>
        private static int ReadFlatInline(ErofsReader reader, ErofsInode inode, byte[] buffer, long offset, int count)
        {
            int xattrSize = inode.XattrICount > 0 ? 12 + (inode.XattrICount - 1) * 4 : 0;
            long inlineOff = ((long)reader.Sbi.MetaBlkAddr << reader.Sbi.BlkszBits) +
                             ((long)inode.Nid << reader.Sbi.ISlotBits) +
                             inode.InodeISize + xattrSize;

            ushort inlineSize = inode.IdataSize;
            if (inlineSize == 0 && inode.Size > 0)
            {
                inlineSize = (ushort)(inode.Size % reader.Sbi.Blksize);
                if (inlineSize == 0 && inode.Size < reader.Sbi.Blksize)
                    inlineSize = (ushort)inode.Size;
            }

            long blockedSize = inode.Size - inlineSize;
            int totalRead = 0;

            if (offset < blockedSize)
            {
                // With a block address of 0 or all ones the blocked part is not read, so offset
                // stays below blockedSize, the inline branch is skipped too, and the read returns
                // 0.
                if (inode.RawBlkAddr != 0 && inode.RawBlkAddr != 0xFFFFFFFF)
                {
                    int blockedCanRead = (int)Math.Min(count, blockedSize - offset);
                    long packOff = ((long)inode.RawBlkAddr << reader.Sbi.BlkszBits) + offset;
                    int br = reader.DevRead(buffer, packOff, blockedCanRead);
                    totalRead += br;
                    offset += br;
                    count -= br;
                }
            }

            // With blockedSize 8192 and 1808 inline bytes, a read at offset 8200 starts 8 bytes
            // into the inline tail.
            if (count > 0 && offset >= blockedSize)
            {
                long inlineOffBytes = offset - blockedSize;
                int inlineCanRead = (int)Math.Min(count, inlineSize - inlineOffBytes);
                byte[] tmp = new byte[inlineCanRead];
                int br = reader.DevRead(tmp, inlineOff + inlineOffBytes, inlineCanRead);
                // Only the bytes actually read are copied, placed after any blocked bytes already
                // in the buffer.
                Array.Copy(tmp, 0, buffer, totalRead, br);
                totalRead += br;
            }
            return totalRead;
        }

        /// <summary>
        /// Try to rebuild/patch a compressed EROFS file in-place. The supplied content MUST
        /// have the same logical length as the original inode.
        /// </summary>
        /// <param name="reader">Open reader, positioned anywhere.</param>
        /// <param name="inode">Inode of the file being patched.</param>
        /// <param name="newLogicalContent">Replacement content (length must equal inode.Size).</param>
        /// <param name="writeCallback">
        /// Called once per unique physical pcluster: (physOffsetInDevice, newPhysicalBytes).
        /// newPhysicalBytes.Length equals the original physical allocation in-place slot.
        /// </param>
        /// <param name="error">Set on failure.</param>
        /// <returns>True if every pcluster was re-encoded successfully.</returns>
        public static bool TryPatchCompressedFile(
            ErofsReader reader,
            ErofsInode inode,
            byte[] newLogicalContent,
            Action<long, byte[]> writeCallback,
            out string error)
        {
            error = null;
            try
            {
                // Lengths must match because each pcluster is rewritten in its existing slot while
                // the logical ranges stay where they are.
                if (newLogicalContent == null || newLogicalContent.Length != inode.Size)
                {
                    error = "New content length must equal the inode size (" + inode.Size + " bytes).";
                    return false;
                }

                int layout = inode.DataLayout;
                if (layout != 3 && layout != 1)
                {
                    error = "Inode is not a compressed EROFS file (layout " + layout + ").";
                    return false;
                }

                // Make sure the inode-side tail-packing info is resolved.
                if (!EnsureZTailPackingInfo(reader, inode))
                {
                    error = "Could not resolve EROFS compressed tail-packing metadata.";
                    return false;
                }

                if (!ValidateCompressedPatchSafety(reader, inode, out error))
                    return false;

                // Zero padding decides whether encoded LZ4 streams are right-aligned in their
                // slot.
                bool hasZeroPadding = (reader.Sbi.FeatureIncompat & (1 << 0)) != 0;
                bool hasExtents = (layout == 1) && (inode.ZAdvise & (1 << 0)) != 0;

                // Plans are keyed by physical address and length, so every logical segment sharing
                // a pcluster widens one plan.
                var plans = new Dictionary<string, PclusterPatchPlan>(StringComparer.Ordinal);

                // Group logical offsets by physical pcluster. A single pcluster often serves many
                // logical positions (each LCN maps to a record that says where the current logical
                // chunk lives within the pcluster). We collect the logical extent that lands in
                // each unique pcluster, then encode once.
                {
                    long logical = 0;
                    while (logical < inode.Size)
                    {
                        var map = new ErofsMapBlocks { MLa = logical };
                        bool mapped = hasExtents ? MapBlocksExt(reader, inode, map) : MapBlocksFo(reader, inode, map);
                        if (!mapped)
                        {
                            error = "MapBlocks failed at logical offset " + logical;
                            return false;
                        }
                        if (map.MLlen <= 0)
                        {
                            error = "Zero-length EROFS map at logical offset " + logical;
                            return false;
                        }

                        // Same segment-end fallback as the raw-range walk, so the loop keeps
                        // moving.
                        long segEnd = Math.Min(inode.Size, map.MLa + map.MLlen);
                        if (segEnd <= logical)
                            segEnd = Math.Min(inode.Size, logical + map.MLlen);

                        if ((map.MFlags & 1) != 0 && map.MPlen > 0)
                        {
                            if (map.MPlen > int.MaxValue)
                            {
                                error = "EROFS compressed physical range is too large at 0x" + map.MPa.ToString("X");
                                return false;
                            }

                            string key = map.MPa.ToString() + ":" + map.MPlen.ToString();
                            PclusterPatchPlan plan;
                            if (!plans.TryGetValue(key, out plan))
                            {
                                plan = new PclusterPatchPlan
                                {
                                    Map = CloneMapForPatch(map),
                                    LogStart = map.MLa,
                                    LogEnd = Math.Min(inode.Size, map.MLa + map.MLlen),
                                    PhysLen = checked((int)map.MPlen)
                                };
                                plans.Add(key, plan);
                            }
                            else
                            {
                                // A pcluster is encoded once, so every reference to it must agree
                                // on the algorithm.
                                if (plan.Map.MAlgorithmFormat != map.MAlgorithmFormat)
                                {
                                    error = "EROFS pcluster at physical 0x" + map.MPa.ToString("X")
                                        + " is referenced with inconsistent compression algorithms.";
                                    return false;
                                }
                                long segLogEnd = Math.Min(inode.Size, map.MLa + map.MLlen);
                                // The plan's range grows to the union of its segments: 0..4096 and
                                // 4096..8192 give 0..8192.
                                if (map.MLa < plan.LogStart) plan.LogStart = map.MLa;
                                if (segLogEnd > plan.LogEnd) plan.LogEnd = segLogEnd;
                            }
                        }

                        logical = (segEnd > logical) ? segEnd : logical + 1;
                    }
                }

                // Encode each unique pcluster and hand it to the caller for in-place write.
                foreach (var plan in plans.Values)
                {
                    long logStart = plan.LogStart;
                    // The checked cast throws on overflow, and the catch below turns that into an
                    // error.
                    int logLen = checked((int)(plan.LogEnd - logStart));
                    if (logLen <= 0 || logStart < 0 || logStart + logLen > newLogicalContent.Length)
                    {
                        error = "Logical range out of bounds at pcluster offset 0x" + logStart.ToString("X");
                        return false;
                    }

                    // The span is encoded with a cloned map whose start and length match it,
                    // because EncodeOnePcluster reads MLa for interlaced placement.
                    var planMap = CloneMapForPatch(plan.Map);
                    planMap.MLa = logStart;
                    planMap.MLlen = logLen;

                    string encodeError;
                    byte[] encoded = EncodeOnePcluster(planMap, logStart, logLen, newLogicalContent,
                                                       plan.PhysLen, hasZeroPadding, reader.Sbi.Blksize,
                                                       out encodeError);
                    if (encoded == null)
                    {
                        error = encodeError;
                        return false;
                    }

                    // Callbacks run as each plan is encoded, so an error on a later plan returns
                    // false after earlier plans have already reached the caller.
                    writeCallback(plan.Map.MPa, encoded);
                }

                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Field-by-field copy so a plan owns its map; MPage, when present, is duplicated into a
        /// new array.
        /// </summary>
        private static ErofsMapBlocks CloneMapForPatch(ErofsMapBlocks map)
        {
            return new ErofsMapBlocks
            {
                MLa = map.MLa,
                MPa = map.MPa,
                MLlen = map.MLlen,
                MPlen = map.MPlen,
                MFlags = map.MFlags,
                MDeviceId = map.MDeviceId,
                MAlgorithmFormat = map.MAlgorithmFormat,
                Index = map.Index,
                MPage = map.MPage == null ? null : (byte[])map.MPage.Clone()
            };
        }

        // Intentionally conservative: packed inodes and pclusters flagged as fragments or
        // partial references are rejected, since rewriting them in place could corrupt
        // other files.
        public static bool ValidateCompressedPatchSafety(ErofsReader reader, ErofsInode inode, out string error)
        {
            error = null;
            try
            {
                if (reader == null) { error = "EROFS reader is null."; return false; }
                if (inode == null) { error = "EROFS inode is null."; return false; }
                if (inode.IsPackedInode)
                {
                    error = "Compressed EROFS packed/fragment inode is not safe for in-place patching.";
                    return false;
                }

                // Non-compressed layouts pass without a walk.
                if (inode.DataLayout != 3 && inode.DataLayout != 1) return true;

                bool hasExtents = (inode.DataLayout == 1) && ((inode.ZAdvise & (1 << 0)) != 0);

                long logical = 0;
                while (logical < inode.Size)
                {
                    var map = new ErofsMapBlocks { MLa = logical };
                    bool mapped = hasExtents ? MapBlocksExt(reader, inode, map) : MapBlocksFo(reader, inode, map);
                    if (!mapped)
                    {
                        error = "Could not map compressed EROFS data at logical offset " + logical + ".";
                        return false;
                    }
                    if (map.MLlen <= 0)
                    {
                        error = "Invalid compressed EROFS map length at logical offset " + logical + ".";
                        return false;
                    }

                    // Flag bits 4 and 5 both reject the inode at the first extent that has either.
                    if ((map.MFlags & (1 << 4)) != 0 || (map.MFlags & (1 << 5)) != 0)
                    {
                        error = "Compressed EROFS pcluster at logical 0x" + map.MLa.ToString("X") +
                            " is a fragment/partial reference. In-place recompression can corrupt another file; rebuild the partition instead.";
                        return false;
                    }

                    long segEnd = Math.Min(inode.Size, map.MLa + map.MLlen);
                    // Here the fallback advances by one byte, not by the map length as in the
                    // other walks.
                    if (segEnd <= logical)
                        segEnd = Math.Min(inode.Size, logical + 1);
                    logical = segEnd;
                }

                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Produces exactly physLen bytes for one pcluster in the layout ReadOneMappedData expects
        /// for its format, or null with an error. Uncompressed data is copied to the slot start,
        /// interlaced data is rotated around the in-block offset, and LZ4 is tried at several
        /// levels.
        /// </summary>
        private static byte[] EncodeOnePcluster(ErofsMapBlocks map, long logStart, int logLen,
                                                byte[] logicalContent, int physLen, bool hasZeroPadding,
                                                int blksize, out string error)
        {
            error = null;
            byte fmt = map.MAlgorithmFormat;

            if (fmt == 4) // UNCOMPRESSED
            {
                if (logLen > physLen)
                {
                    error = "SHIFTED pcluster: logical size (" + logLen + ") > physical size (" + physLen + ").";
                    return null;
                }
                // Bytes after logLen stay zero.
                var phys = new byte[physLen];
                Buffer.BlockCopy(logicalContent, (int)logStart, phys, 0, logLen);
                return phys;
            }
            else if (fmt == 5) // INTERLACED
            {
                if (logLen > physLen)
                {
                    error = "INTERLACED pcluster: logical size (" + logLen + ") > physical size (" + physLen + ").";
                    return null;
                }
                // Mirrors the interlaced read: bytes land from MLa's in-block offset, and whatever
                // does not fit before the block end wraps to offset 0. With 4096-byte blocks and
                // offset 768, the first 3328 bytes fill 768..4095.
                int iPos = (int)((map.MLa & (blksize - 1)));
                int headroom = Math.Min(blksize - iPos, logLen);
                var phys = new byte[physLen];
                Buffer.BlockCopy(logicalContent, (int)logStart, phys, iPos, headroom);
                if (logLen > headroom)
                    Buffer.BlockCopy(logicalContent, (int)logStart + headroom, phys, 0, logLen - headroom);
                return phys;
            }
            else if (fmt == 0) // LZ4
            {
                var buf = new byte[physLen];
                byte[] best = null;
                int bestCompressed = -1;
                int tooShort = 0;

                // Each level encodes into the same buffer, capped at physLen. Non-positive results
                // are skipped, and the smallest usable output is kept as a copy because the next
                // level overwrites buf.
                foreach (var level in Lz4PatchLevels)
                {
                    int compressed = LZ4Codec.Encode(logicalContent, (int)logStart, logLen,
                                                     buf, 0, physLen, level);
                    if (compressed <= 0) continue;
                    // With zero padding, readers look for the stream's start in the pcluster's
                    // first block only, so a block or more of padding makes the pcluster unreadable.
                    if (hasZeroPadding && physLen - compressed >= blksize)
                    {
                        // Only the last such size is kept, for the error message. With physLen
                        // 8192 and blksize 4096, a 100-byte result leaves 8092 bytes of padding
                        // and is refused.
                        tooShort = compressed;
                        continue;
                    }
                    if (bestCompressed <= 0 || compressed < bestCompressed)
                    {
                        bestCompressed = compressed;
                        best = (byte[])buf.Clone();
                    }
                }

                // Every usable output was too short for the slot.
                if (bestCompressed <= 0 && tooShort > 0)
                {
                    error = "LZ4 recompression of pcluster at logical 0x" + logStart.ToString("X") +
                        " produced " + tooShort + " bytes, leaving a block or more of zero padding in the " + physLen +
                        "-byte physical slot; readers look for the data in its first block — cannot fit in-place.";
                    return null;
                }

                if (bestCompressed <= 0 || bestCompressed > physLen)
                {
                    error = "LZ4 recompression of pcluster at logical 0x" + logStart.ToString("X") +
                        " produced " + bestCompressed + " bytes; original physical slot is " + physLen +
                        " bytes. Content may compress larger than the original — cannot fit in-place.";
                    return null;
                }

                var bytes = new byte[physLen];
                // With zero padding the stream is right-aligned behind leading zeros, matching the
                // reader's zero skip: physLen 4096 and 3000 bytes give 1096 leading zeros. Without
                // it the stream starts at 0 and the trailing bytes stay zero.
                if (hasZeroPadding)
                {
                    int leading = physLen - bestCompressed;
                    Buffer.BlockCopy(best, 0, bytes, leading, bestCompressed);
                }
                else
                {
                    Buffer.BlockCopy(best, 0, bytes, 0, bestCompressed);
                }
                return bytes;
            }
            else
            {
                error = "Unsupported EROFS compression algorithm for recompression: " + map.MAlgorithmFormat + ". Only LZ4, SHIFTED, INTERLACED are supported.";
                return null;
            }
        }

        /// <summary>
        /// Levels tried in order, from fast to maximum. Sizes can differ between levels, so the
        /// smallest one that fits is used.
        /// </summary>
        private static readonly LZ4Level[] Lz4PatchLevels = new[]
        {
            LZ4Level.L00_FAST,
            LZ4Level.L03_HC,
            LZ4Level.L06_HC,
            LZ4Level.L09_HC,
            LZ4Level.L12_MAX
        };

        /// <summary>
        /// Accumulated state for one physical pcluster: a clone of the first map seen for it, the
        /// union of logical ranges that reference it, and the original physical length, which is
        /// also the size of the bytes written back.
        /// </summary>
        private sealed class PclusterPatchPlan
        {
            public ErofsMapBlocks Map;
            public long LogStart;
            public long LogEnd;
            public int PhysLen;
        }

        /// <summary>
        /// Reads a logical range extent by extent. For each, it maps cur, decodes from the extent
        /// start up to the end of the extent or request, and keeps the part from cur on. With an
        /// extent starting at 0x5000, cur 0x5100 and a request ending at 0x5800, skip is 0x100,
        /// decodedLength 0x800 and len 0x700. A mapping or decode failure stops the loop and
        /// returns the bytes copied so far.
        /// </summary>
        private static int ReadCompressed(ErofsReader reader, ErofsInode inode, byte[] buffer, long offset, int count)
        {
            int total = 0;
            long cur = offset;
            long endOff = offset + count;

            while (cur < endOff && cur < inode.Size)
            {
                var map = new ErofsMapBlocks { MLa = cur };
                bool mapped;
                if (inode.DataLayout == 1 && (inode.ZAdvise & (1 << 0)) != 0)
                {
                    mapped = MapBlocksExt(reader, inode, map);
                }
                else
                {
                    mapped = MapBlocksFo(reader, inode, map);
                }

                if (!mapped) break;

                long segEnd = map.MLa + map.MLlen;
                long readEnd = Math.Min(endOff, segEnd);
                // Stops when the map ends at or before cur, so the loop cannot spin in place.
                if (readEnd <= cur) break;

                int skip = (int)(cur - map.MLa);
                int decodedLength = (int)(readEnd - map.MLa);
                int len = decodedLength - skip;

                var tmp = new byte[len];
                int r = ReadOneMappedData(reader, inode, map, tmp, skip, decodedLength);
                if (r != len) break;

                Buffer.BlockCopy(tmp, 0, buffer, total, r);
                total += r;
                cur += r;
            }
            return total;
        }
    }
}
