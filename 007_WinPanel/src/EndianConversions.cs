/*
 * Extension methods that convert a byte array between host order and a fixed little- or big-endian
 * order by reversing it in place when the host's order differs. Each returns the array it was
 * given, so the caller's array is changed.
 */
using System;

namespace WinPanel
{
	public static class EndianConversions
  {
    public static byte[] HostToLittleEndian(this byte[] bytes)
    {
      if (!BitConverter.IsLittleEndian) { Array.Reverse(bytes); }
      return bytes;
    }

    public static byte[] LittleEndianToHost(this byte[] bytes)
    {
      if (!BitConverter.IsLittleEndian) { Array.Reverse(bytes); }
      return bytes;
    }

    /// <summary>
    /// On a little-endian host {1,2,3} becomes {3,2,1}, while HostToLittleEndian returns it
    /// unchanged.
    /// </summary>
    public static byte[] HostToBigEndian(this byte[] bytes)
    {
      if (BitConverter.IsLittleEndian) { Array.Reverse(bytes); }
      return bytes;
    }

    public static byte[] BigEndianToHost(this byte[] bytes)
    {
      if (BitConverter.IsLittleEndian) { Array.Reverse(bytes); }
      return bytes;
    }
  }
}
