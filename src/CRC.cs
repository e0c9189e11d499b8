using System;

namespace ELRARIO.FileTransfer
{
	/// <summary>
	/// The two checksums of ZMODEM: CRC-16 (polynomial 0x1021, start 0) for hex headers and for
	/// 16-bit frames, and CRC-32 (reflected polynomial 0xEDB88320) for 32-bit frames. Both are
	/// updated one byte at a time, as the frames are built or read.
	/// </summary>
	public static class CRC
	{
		private static readonly ushort[] crc16tab = new ushort[256];
		private static readonly uint[] crc32tab = new uint[256];

		static CRC()
		{
			for (int i = 0; i < 256; i++)
			{
				uint c16 = (uint)i << 8;
				uint c32 = (uint)i;
				for (int bit = 0; bit < 8; bit++)
				{
					c16 = (c16 & 0x8000) != 0 ? (c16 << 1) ^ 0x1021 : c16 << 1;
					c32 = (c32 & 1) != 0 ? (c32 >> 1) ^ 0xEDB88320 : c32 >> 1;
				}
				crc16tab[i] = (ushort)c16;
				crc32tab[i] = c32;
			}
		}

		/// <summary>
		/// Adds one byte to a CRC-16. Running the two CRC bytes (high byte first) through it
		/// after the data gives 0 when the data is intact.
		/// </summary>
		public static ushort UPDC16(byte b, ushort crc)
		{
			return (ushort)((crc << 8) ^ crc16tab[((crc >> 8) ^ b) & 0xff]);
		}

		/// <summary>
		/// Adds one byte to a CRC-32 that started at 0xFFFFFFFF; the CRC sent is its complement.
		/// </summary>
		public static uint UPDC32(byte b, uint crc)
		{
			return crc32tab[(crc ^ b) & 0xff] ^ (crc >> 8);
		}
	}
}
