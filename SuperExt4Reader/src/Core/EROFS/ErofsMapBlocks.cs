namespace SuperExt4Reader.Core.EROFS
{
    /// <summary>
    /// One logical-to-physical extent of a file (struct erofs_map_blocks): logical start and
    /// length, physical start and length, EROFS_MAP_* flags and the algorithm format.
    /// </summary>
    public sealed class ErofsMapBlocks
    {
        public long MLa;
        public long MPa;
        public long MLlen;
        public long MPlen;
        public int MFlags;
        public int MDeviceId;
        public byte MAlgorithmFormat;
        public int Index;
        public byte[] MPage;
    }
}
