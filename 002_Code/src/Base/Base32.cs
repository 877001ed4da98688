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
					data[p + 1] |= (byte)(k >> (8 - q));
				}
			}

			return data;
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

			if ('a' <= ch && ch <= 'v')
			{
				return ch - 'a' + 10;
			}

			throw new FormatException();
		}
	}
}
