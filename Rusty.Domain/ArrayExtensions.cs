/*
 * Byte-array helpers used when parsing response packets: reading a leading int, trimming bytes
 * from either end, and checking for the two trailing zero bytes that end every packet.
 */
using System.Linq;

namespace Rusty.Domain
{
    internal static class ArrayExtensions
    {
        internal static int ToInt(this byte[] bytes)
        {
            return System.BitConverter.ToInt32(bytes, 0);
        }

        internal static byte[] RemoveFromStart(this byte[] bytes, int count)
        {
            // If count is larger than the array, the array comes back unchanged rather than
            // emptied; a count equal to the length gives an empty array.
            if (count > bytes.Length)
                return bytes;

            return bytes.Skip(count).ToArray();
        }

        internal static byte[] RemoveFromEnd(this byte[] bytes, int count)
        {
            // Trims the tail by reversing, trimming the front and reversing back, so the same
            // over-length rule applies.
            bytes = bytes.Reverse().ToArray();
            bytes = RemoveFromStart(bytes, count);
            return bytes.Reverse().ToArray();
        }

        internal static bool IsDoubleNullTerminated(this byte[] bytes)
        {
            if (bytes.Length < 2)
                return false;

            var doubleNullIndex = bytes.Length - 1;
            var nullIndex = doubleNullIndex - 1;

            return bytes[doubleNullIndex] == 0 && bytes[nullIndex] == 0;
        }
    }
}
