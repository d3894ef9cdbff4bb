/*
 * Computes the reflected CRC-32 of everything left in a stream, using a 256-entry lookup table
 * built once when the class is first used.
 */
using System.IO;

namespace OpenPatch
{
	/// <summary>
	/// CRC-32 計算クラス
	/// </summary>
	class CRCManagerClass
	{
		/// <summary>
		/// CRC-32 テーブル（多項式 EDB88320）
		/// </summary>
		private static readonly uint[] table = MakeTable();

		private static uint[] MakeTable()
		{
			uint[] ret = new uint[256];
			for(uint n=0; n<256; n++)
			{
				uint c = n;
				for(int k=0; k<8; k++)
				{
					c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
				}
				ret[n] = c;
			}
			return ret;
		}

		/// <summary>
		/// ストリームの最後までの CRC-32 を求める
		/// </summary>
		/// <param name="stream">対象のストリーム</param>
		/// <returns>CRC-32（大文字の16進8桁）</returns>
		public string GetCRC32(Stream stream)
		{
			// The register starts at all ones and is inverted on return, so an empty or already
			// exhausted stream yields 00000000.
			uint crc = 0xFFFFFFFF;
			byte[] buffer = new byte[65536];
			int len;
			while((len = stream.Read(buffer, 0, buffer.Length)) > 0)
			{
				for(int i=0; i<len; i++)
				{
					crc = table[(crc ^ buffer[i]) & 0xFF] ^ (crc >> 8);
				}
			}
			return (crc ^ 0xFFFFFFFF).ToString("X8");
		}
	}
}
