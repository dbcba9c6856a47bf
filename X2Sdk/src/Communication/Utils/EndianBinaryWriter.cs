namespace X2Sdk.Communication.Utils
{
	using System.IO;

	/// <summary>
	/// BinaryWriter writes little-endian, so when UsesLittleEndian is false, multi-byte values are
	/// swapped first so that they go out big-endian.
	/// </summary>
	internal class EndianBinaryWriter
	{
		private readonly BinaryWriter binaryWriter;

		private bool usesLittleEndian;

		public bool UsesLittleEndian
		{
			get
			{
				return usesLittleEndian;
			}
			set
			{
				this.usesLittleEndian = value;
			}
		}

		public EndianBinaryWriter(BinaryWriter binaryWriter, bool usesLittleEndian)
		{
			this.usesLittleEndian = usesLittleEndian;

			this.binaryWriter = binaryWriter;
		}

		/// <summary>
		/// Writes a byte.
		/// </summary>
		/// <param name="value">Byte value to be written.</param>
		public void Write(byte value)
		{
			binaryWriter.Write(value);
		}

		/// <summary>
		/// Writes a byte array.
		/// </summary>
		/// <param name="value">Byte values to be written.</param>
		public void Write(byte[] value)
		{
			binaryWriter.Write(value);
		}

		/// <summary>
		/// Writes a byte.
		/// </summary>
		/// <param name="value">Byte value to be written.</param>
		public void Write(sbyte value)
		{
			binaryWriter.Write(value);
		}

		/// <summary>
		/// Writes an UInt16 value.
		/// Conversion to little endian depends on UsesLittleEndian property.
		/// </summary>
		/// <param name="value">UInt16 value to be written.</param>
		public void Write(ushort value)
		{
			binaryWriter.Write(usesLittleEndian ? value : EndianConverter.Swap(value));
		}

		/// <summary>
		/// Writes an Int16 value.
		/// Conversion to little endian depends on UsesLittleEndian property.
		/// </summary>
		/// <param name="value">Int16 value to be written.</param>
		public void Write(short value)
		{
			binaryWriter.Write(usesLittleEndian ? value : EndianConverter.Swap(value));
		}

		/// <summary>
		/// Writes an UInt32 value.
		/// Conversion to little endian depends on UsesLittleEndian property.
		/// </summary>
		/// <param name="value">UInt32 value to be written.</param>
		public void Write(uint value)
		{
			binaryWriter.Write(usesLittleEndian ? value : EndianConverter.Swap(value));
		}

		/// <summary>
		/// Writes an Int32 value.
		/// Conversion to little endian depends on UsesLittleEndian property.
		/// </summary>
		/// <param name="value">Int32 value to be written.</param>
		public void Write(int value)
		{
			binaryWriter.Write(usesLittleEndian ? value : EndianConverter.Swap(value));
		}

		/// <summary>
		/// Writes an UInt64 value.
		/// Conversion to little endian depends on UsesLittleEndian property.
		/// </summary>
		/// <param name="value">UInt64 value to be written.</param>
		public void Write(ulong value)
		{
			binaryWriter.Write(usesLittleEndian ? value : EndianConverter.Swap(value));
		}

		/// <summary>
		/// Writes an Int64 value.
		/// Conversion to little endian depends on UsesLittleEndian property.
		/// </summary>
		/// <param name="value">Int64 value to be written.</param>
		public void Write(long value)
		{
			binaryWriter.Write(usesLittleEndian ? value : EndianConverter.Swap(value));
		}
	}
}
