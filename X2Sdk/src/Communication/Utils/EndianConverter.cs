/*
 * Reverses byte order of 16-, 32- and 64-bit integers. The readers and writers use it to convert
 * between the machine's little-endian BinaryReader/BinaryWriter and big-endian data.
 */
namespace X2Sdk.Communication.Utils
{
	internal class EndianConverter
	{
		public static ushort Swap(ushort value)
		{
			// Example: 0x1234 >> 8 gives 0x12; 0x1234 << 8 gives 0x123400, which the ushort cast
			// cuts to 0x3400; OR-ing gives 0x3412.
			return (ushort)((value >> 8) | (value << 8));
		}

		public static short Swap(short value)
		{
			// Signed overloads reinterpret the same bits as unsigned, swap, and cast back, so
			// 0x1234 becomes 0x3412 whatever the sign.
			return (short)Swap((ushort)value);
		}

		public static uint Swap(uint value)
		{
			return ((value >> 24) & 0xff) |
					((value & 0x00ff0000) >> 8) |
					((value & 0x0000ff00) << 8) |
					((value & 0x000000ff) << 24);
		}

		public static int Swap(int value)
		{
			return (int)Swap((uint)value);
		}

		public static ulong Swap(ulong value)
		{
			// The outermost bytes need no mask, since shifting by 56 already drops all other
			// bytes.
			return (value >> 56) |
					((value & 0x00ff000000000000) >> 40) |
					((value & 0x0000ff0000000000) >> 24) |
					((value & 0x000000ff00000000) >> 8) |
					((value & 0x00000000ff000000) << 8) |
					((value & 0x0000000000ff0000) << 24) |
					((value & 0x000000000000ff00) << 40) |
					(value << 56);
		}

		public static long Swap(long value)
		{
			return (long)Swap((ulong)value);
		}
	}
}
