namespace X2Sdk.Communication.Utils
{
	/// <summary>
	/// Standard CRC-32 (reflected polynomial 0xEDB88320, start and final XOR 0xFFFFFFFF), as used to
	/// check files sent to and received from the base unit.
	/// </summary>
	internal static class CrcCalculator
	{
		private static readonly uint[] table = CreateTable();

		private static uint[] CreateTable()
		{
			var result = new uint[256];
			for (uint n = 0; n < 256; n++)
			{
				uint c = n;
				for (int k = 0; k < 8; k++)
				{
					c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
				}
				result[n] = c;
			}
			return result;
		}

		public static uint CalculateCrc32(byte[] data)
		{
			var calculator = new Crc32Calculator();
			calculator.UpdateCrc(data);
			return calculator.GetCrc();
		}

		/// <summary>
		/// Computes the CRC-32 of data that arrives in parts.
		/// </summary>
		public class Crc32Calculator
		{
			private uint crc = 0xFFFFFFFF;

			public void UpdateCrc(byte[] data)
			{
				foreach (byte b in data)
				{
					crc = table[(crc ^ b) & 0xFF] ^ (crc >> 8);
				}
			}

			public uint GetCrc()
			{
				return crc ^ 0xFFFFFFFF;
			}
		}
	}
}
