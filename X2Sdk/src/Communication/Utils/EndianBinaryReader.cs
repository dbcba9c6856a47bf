namespace X2Sdk.Communication.Utils
{
	using System;
	using System.IO;
	using System.Text;

	/// <summary>
	/// BinaryReader reads little-endian, so when UsesLittleEndian is false, the multi-byte values
	/// it reads are byte-swapped to give big-endian order.
	/// </summary>
	internal class EndianBinaryReader
	{
		private readonly BinaryReader binaryReader;

		private bool usesLittleEndian;

		public bool UsesLittleEndian
		{
			get
			{
				return this.usesLittleEndian;
			}
			set
			{
				this.usesLittleEndian = value;
			}
		}

		public EndianBinaryReader(BinaryReader binaryReader, bool usesLittleEndian)
		{
			this.usesLittleEndian = usesLittleEndian;

			this.binaryReader = binaryReader;
		}

		/// <summary>
		/// These are the length and position of the underlying stream, which can be wider than the
		/// part being parsed.
		/// </summary>
		public long Length
		{
			get
			{
				return binaryReader.BaseStream.Length;
			}
		}

		public long Position
		{
			get
			{
				return binaryReader.BaseStream.Position;
			}
		}

		/// <summary>
		/// Reads the next byte.
		/// Conversion to little endian not necessary when reading bytes.
		/// </summary>
		/// <returns>The next byte.</returns>
		public byte ReadByte()
		{
			return this.binaryReader.ReadByte();
		}

		/// <summary>
		/// Reads a given numbers of bytes.
		/// Conversion to little endian not necessary when reading bytes.
		/// </summary>
		/// <param name="count">Number of bytes that will be read.</param>
		/// <returns>The bytes.</returns>
		public byte[] ReadBytes(int count)
		{
			return this.binaryReader.ReadBytes(count);
		}

		/// <summary>
		/// Reads the next byte.
		/// Conversion to little endian not necessary when reading bytes.
		/// </summary>
		/// <returns>The next byte.</returns>
		public sbyte ReadSByte()
		{
			return this.binaryReader.ReadSByte();
		}

		/// <summary>
		/// Reads an UInt16 value.
		/// Conversion to little endian depends on UsesLittleEndian property.
		/// </summary>
		/// <returns>The read UInt16 value.</returns>
		public ushort ReadUInt16()
		{
			ushort value = this.binaryReader.ReadUInt16();
			return !this.usesLittleEndian ? EndianConverter.Swap(value) : value;
		}

		/// <summary>
		/// Reads an Int16 value.
		/// Conversion to little endian depends on UsesLittleEndian property.
		/// </summary>
		/// <returns>The read Int16 value.</returns>
		public short ReadInt16()
		{
			short value = this.binaryReader.ReadInt16();
			return !this.usesLittleEndian ? EndianConverter.Swap(value) : value;
		}

		/// <summary>
		/// Reads an UInt32 value.
		/// Conversion to little endian depends on UsesLittleEndian property.
		/// </summary>
		/// <returns>The read UInt32 value.</returns>
		public uint ReadUInt32()
		{
			uint value = this.binaryReader.ReadUInt32();
			return !this.usesLittleEndian ? EndianConverter.Swap(value) : value;
		}

		/// <summary>
		/// Reads an Int32 value.
		/// Conversion to little endian depends on UsesLittleEndian property.
		/// </summary>
		/// <returns>The read Int32 value.</returns>
		public int ReadInt32()
		{
			int value = this.binaryReader.ReadInt32();
			return !this.usesLittleEndian ? EndianConverter.Swap(value) : value;
		}

		/// <summary>
		/// Reads an UInt64 value.
		/// Conversion to little endian depends on UsesLittleEndian property.
		/// </summary>
		/// <returns>The read UInt64 value.</returns>
		public ulong ReadUInt64()
		{
			ulong value = this.binaryReader.ReadUInt64();
			return !this.usesLittleEndian ? EndianConverter.Swap(value) : value;
		}

		/// <summary>
		/// Reads an Int64 value.
		/// Conversion to little endian depends on UsesLittleEndian property.
		/// </summary>
		/// <returns>The read Int64 value.</returns>
		public long ReadInt64()
		{
			long value = this.binaryReader.ReadInt64();
			return !this.usesLittleEndian ? EndianConverter.Swap(value) : value;
		}

		/// <summary>
		/// Reads a string with a given length.
		/// Conversion to little endian depends on UsesLittleEndian property.
		/// </summary>
		/// <param name="length">Length of the string.</param>
		/// <param name="encoding">Encoding to be used to decode the string.</param>
		/// <returns>The read string.</returns>
		public string ReadString(int length, Encoding encoding)
		{
			// Fewer bytes than the length can come back at the end of the stream; the GetString
			// call then throws if no zero byte is found.
			byte[] bytes = ReadBytes(length);

			// Look for the first 0x00, were the string ends.
			int nullIndex = Array.IndexOf(bytes, (byte)0);

			// Cut trailing 0x00's
			return encoding.GetString(bytes, 0, nullIndex < 0 ? length : nullIndex);
		}
	}
}
