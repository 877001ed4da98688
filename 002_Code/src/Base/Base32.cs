/*
 * Converts bytes to Base32 text over the alphabet 0-9 then A-V, and back again, with no padding on
 * output. Character j holds the 5 bits starting at bit offset j*5, least significant first, so
 * both directions use the same p (byte) and q (bit) arithmetic.
 */
using System;

namespace Ixrodor
{
	/// <summary>
	/// Base64の32byte版
	/// </summary>
	public sealed class Base32
	{
		/// <summary>
		/// Base32でEncodeされた文字列をデコードする
		/// </summary>
		/// <param name="str"></param>
		/// <returns></returns>
		public static byte[] FromBase32HexString(string str)
		{
			int i = str.Length - 1;

			for (; i >= 0 && str[i] == '='; --i)
			{
			}

			// i is now the number of characters left after trailing '=' are stripped; only whole
			// bytes are kept, so 8 characters give (8*5)>>3 = 5 bytes.
			++i;

			var data = new byte[((i * 5) >> 3)];
			for (int j = 0; j < i; ++j)
			{
				int k = FromBase32HexChar(str[j]);
				int p = (j * 5) >> 3;
				int q = (j * 5) & 7;

				data[p] |= (byte)(k << q);
				if (p + 1 < data.Length)
				{
					// For j=1, p=0 and q=5: the low 3 bits go into byte 0 and the top 2 into byte
					// 1. Bits past the last byte are dropped.
					data[p + 1] |= (byte)(k >> (8 - q));
				}
			}

			return data;
		}

		/// <summary>
		/// バイト列をBase32でEncodeする(パディングなし)
		/// </summary>
		/// <param name="data"></param>
		/// <returns></returns>
		public static string ToBase32HexString(byte[] data)
		{
			// Rounds up, so 1 byte (8 bits) needs (8+4)/5 = 2 characters.
			var chars = new char[(data.Length * 8 + 4) / 5];
			for (int j = 0; j < chars.Length; ++j)
			{
				int p = (j * 5) >> 3;
				int q = (j * 5) & 7;

				int k = data[p] >> q;
				if (p + 1 < data.Length)
				{
					k |= data[p + 1] << (8 - q);
				}
				chars[j] = "0123456789ABCDEFGHIJKLMNOPQRSTUV"[k & 31];
			}

			return new string(chars);
		}

		static int FromBase32HexChar(char ch)
		{
			if (ch <= '9')
			{
				return ch - '0';
			}

			if ('A' <= ch && ch <= 'V')
			{
				return ch - 'A' + 10;
			}

			// Lowercase is accepted on input, though encoding only emits uppercase.
			if ('a' <= ch && ch <= 'v')
			{
				return ch - 'a' + 10;
			}

			throw new FormatException();
		}
	}
}
