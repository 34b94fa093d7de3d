using System;

namespace WinPanel
{
    /// <summary>
    /// Utility class to check endianness of the current system and reverse bytes in
    /// a byte array, if needed, when conversions to or from hardware (typically
    /// little-endian) are necessary
    /// </summary>
    public static class EndianConversions
    {
        //  NOTE: The implementation does not check for odd number of bytes in the data.
        //  It also does not recursively check for embedded arrays in the data.

        /// <summary>
        /// Reverses the bytes in the byte array, if the current system is big-endian,
        /// otherwise leaves them unchanged; hence the caller's data is always ensured
        /// to be in little-endian format.
        /// </summary>
        /// <param name="bytes">Byte array to reverse</param>
        public static byte[] HostToLittleEndian(this byte[] bytes)
        {
            // Reverses in place and returns the same array, so the caller's array changes too;
            // whole-array reversal fits only data holding a single value.
            if (!BitConverter.IsLittleEndian)
                Array.Reverse(bytes);
            return bytes;
        }

        /// <summary>
        /// Reverses the bytes in the byte array, if the current system is big-endian,
        /// otherwise leaves them unchanged; hence the caller's data is always ensured
        /// to returned in the current system's native endian format.
        /// </summary>
        /// <param name="bytes">Byte array to reverse.</param>
        public static byte[] LittleEndianToHost(this byte[] bytes)
        {
            // Same test as HostToLittleEndian, because a byte swap is its own inverse.
            if (!BitConverter.IsLittleEndian)
                Array.Reverse(bytes);
            return bytes;
        }

        /// <summary>
        /// Reverses the bytes in the byte array, if the current system is little-endian,
        /// otherwise leaves them unchanged; hence the caller's data is always ensured
        /// to be in big-endian format.
        /// </summary>
        /// <param name="bytes">Byte array to reverse</param>
        public static byte[] HostToBigEndian(this byte[] bytes)
        {
            // On a little-endian host the whole array is reversed, e.g. bytes 01 02 03 04 become
            // 04 03 02 01.
            if (BitConverter.IsLittleEndian)
                Array.Reverse(bytes);
            return bytes;
        }

        /// <summary>
        /// Reverses the bytes in the byte array, if the current system is little-endian,
        /// otherwise leaves them unchanged; ; hence the caller's data is always ensured
        /// to be returned in the current system's native endian format.
        /// </summary>
        /// <param name="bytes">Byte array to reverse</param>
        public static byte[] BigEndianToHost(this byte[] bytes)
        {
            // Mirror of HostToBigEndian; applying both leaves the data unchanged.
            if (BitConverter.IsLittleEndian)
                Array.Reverse(bytes);
            return bytes;
        }
    }
}
