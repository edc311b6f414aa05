/*
 * Parses separator-delimited text into arrays of bytes, ushorts or ints. Each method splits its
 * input with Tokens, so spaces, commas, semicolons, tabs and line breaks all separate items, and
 * runs of separators produce no empty entries.
 */
using System;

namespace CommStudio.Core
{
	public static class ConstArrays
	{
		private static readonly char[] Separators = " ,;\t\r\n".ToCharArray();

		public static string[] Tokens(string s)
		{
			if (string.IsNullOrEmpty(s))
			{
				return new string[0];
			}
			return s.Split(Separators, StringSplitOptions.RemoveEmptyEntries);
		}

		/// <summary>
		/// Each token is read as hex with an optional 0x prefix, so "0x1F, 20" gives {0x1F, 0x20};
		/// a bad token makes Convert throw, and "100" overflows a byte.
		/// </summary>
		public static byte[] Bytes(string hex)
		{
			string[] tokens = Tokens(hex);
			byte[] result = new byte[tokens.Length];
			for (int i = 0; i < tokens.Length; i++)
			{
				result[i] = Convert.ToByte(Strip0x(tokens[i]), 16);
			}
			return result;
		}

		public static ushort[] UShorts(string hex)
		{
			string[] tokens = Tokens(hex);
			ushort[] result = new ushort[tokens.Length];
			for (int i = 0; i < tokens.Length; i++)
			{
				result[i] = Convert.ToUInt16(Strip0x(tokens[i]), 16);
			}
			return result;
		}

		public static int[] Ints(string s)
		{
			string[] tokens = Tokens(s);
			int[] result = new int[tokens.Length];
			for (int i = 0; i < tokens.Length; i++)
			{
				// Tokens are read as decimal with no prefix handling, so "0x10" throws.
				result[i] = Convert.ToInt32(tokens[i]);
			}
			return result;
		}

		private static string Strip0x(string s)
		{
			// Requires more than two characters, so a bare "0x" is left as it is and then fails to
			// convert.
			if (s.Length > 2 && s[0] == '0' && (s[1] == 'x' || s[1] == 'X'))
			{
				return s.Substring(2);
			}
			return s;
		}
	}
}
