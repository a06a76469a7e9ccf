using static SuperExt4Reader.ReaderCore;

namespace SuperExt4Reader.Core.F2FS
{
    /// <summary>
    /// F2FS mode related helper functions
    /// </summary>
    public static class F2fsHelper
    {
        /// <summary>
        /// Opens the named partition and reads the first `build.prop` found.
        /// </summary>
        /// <param name="core">ReaderCore instance</param>
        /// <param name="super">Parsed super image</param>
        /// <param name="partitionName">Partition name</param>
        /// <returns>build.prop string, if found; otherwise null.</returns>
        public static string TryReadBuildProp(ReaderCore core, SuperParsed super, string partitionName)
        {
            try
            {
                var reader = core.OpenF2fsPartition(super, partitionName);
                return TryReadBuildPropFromReader(reader);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Read build.prop for f2fs from main partition
        /// </summary>
        /// <param name="core">ReaderCore instance</param>
        /// <returns>build.prop string or null</returns>
        public static string TryReadBuildProp(ReaderCore core)
        {
            try
            {
                var reader = core.OpenF2fsPartition();
                return TryReadBuildPropFromReader(reader);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Tries known build.prop-like file locations in order and
        /// returns the content of the first one that can be read.
        /// </summary>
        /// <param name="reader">ReaderCore.F2fsPartitionReader instance</param>
        /// <returns>build.prop string, if found; otherwise null.</returns>
        private static string TryReadBuildPropFromReader(ReaderCore.F2fsPartitionReader reader)
        {
            var candidates = new[] { "build.prop", "system/build.prop", "system/system/build.prop", "system_ext/build.prop",
                                     "build_default.prop", "system/build_default.prop", "system/system/build_default.prop", "system_ext/build_default.prop"};
            
            foreach (var path in candidates)
            {
                try
                {
                    var content = reader.ReadFileAsText(path);
                    if (content != null)
                    {
                        return content;
                    }
                }
                catch
                {
                    continue;
                }
            }

            return null;
        }
    }

}
