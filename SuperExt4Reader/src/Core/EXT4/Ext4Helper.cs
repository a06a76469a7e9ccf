using static SuperExt4Reader.ReaderCore;

namespace SuperExt4Reader.Core.EXT4
{
    /// <summary>
    /// Helper methods for reading build.prop from EXT4 partitions
    /// </summary>
    public static class Ext4Helper
    {
        /// <summary>
        /// Try to read build.prop from a partition (e.g. system, vendor)
        /// </summary>
        public static string? TryReadBuildProp(ReaderCore core, SuperParsed super, string partitionName)
        {
            try
            {
                return TryReadBuildPropFromReader(core.OpenPartition(super, partitionName));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Try to read build.prop from the first EXT4 partition
        /// </summary>
        public static string? TryReadBuildProp(ReaderCore core)
        {
            try
            {
                return TryReadBuildPropFromReader(core.OpenExt4Partition());
            }
            catch
            {
                return null;
            }
        }

        private static string? TryReadBuildPropFromReader(Ext4PartitionReader reader)
        {
            // Common locations where build.prop might be found
            string[] possiblePaths = new[]
            {
                "/build.prop",
                "/system/build.prop",
                "/system/system/build.prop",      // system as sub-dir
                "/system_ext/build.prop",
                "/build_default.prop",
                "/system/build_default.prop",
                "/system/system/build_default.prop",
                "/system_ext/build_default.prop"
            };

            foreach (var path in possiblePaths)
            {
                try
                {
                    var content = reader.ReadFileAsText(path);
                    if (content != null) return content;
                }
                catch { }
            }

            return null;
        }
    }
}
