using System;
using System.Runtime.InteropServices;

namespace SuperExt4Reader.Core.F2FS.Utils
{
    /// <summary>
    /// Reads on-disk structures from byte buffers.
    /// </summary>
    public static class BinaryHelper
    {
        /// <summary>
        /// Reads a structure of type T laid out at offset in buffer.
        /// </summary>
        public static T ReadStruct<T>(byte[] buffer, int offset) where T : struct
        {
            return MemoryMarshal.Read<T>(buffer.AsSpan(offset));
        }
    }
}
