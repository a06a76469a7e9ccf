using System;

namespace SuperExt4Reader
{
    /// <summary>
    /// Zeroes and patches files in place inside an image or a set of sparse chunks.
    /// </summary>
    public static class SuperImageZeroPatcher
    {
        public sealed class PatchResult
        {
            public bool Success { get; set; }
            public string Error { get; set; }
        }

        public static PatchResult ZeroFileContent(string imagePath, string partitionName, string path) => throw new NotImplementedException("issue 6");
        public static PatchResult PatchExistingFile(string imagePath, string partitionName, string path, byte[] data, bool zeroRemainder) => throw new NotImplementedException("issue 6");
        public static PatchResult PatchExistingFile(string[] chunkPaths, string partitionName, string path, byte[] data, bool zeroRemainder) => throw new NotImplementedException("issue 6");
        public static PatchResult ZeroPathRecursive(string imagePath, string partitionName, string path) => throw new NotImplementedException("issue 6");
        public static PatchResult ZeroPathRecursive(string[] chunkPaths, string partitionName, string path) => throw new NotImplementedException("issue 6");
        public static PatchResult PatchErofsFileByAppendingToPadding(string imagePath, string partitionName, string path, byte[] data) => throw new NotImplementedException("issue 6");
        public static PatchResult PatchErofsFileByAppendingToPadding(string[] chunkPaths, string partitionName, string path, byte[] data) => throw new NotImplementedException("issue 6");
    }
}
