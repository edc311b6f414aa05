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

		public static byte[] Bytes(string hex)
		{
			string[] array = Tokens(hex);
			byte[] array2 = new byte[array.Length];
			for (int i = 0; i < array.Length; i++)
			{
				array2[i] = Convert.ToByte(Strip0x(array[i]), 16);
			}
			return array2;
		}

		public static ushort[] UShorts(string hex)
		{
			string[] array = Tokens(hex);
			ushort[] array2 = new ushort[array.Length];
			for (int i = 0; i < array.Length; i++)
			{
				array2[i] = Convert.ToUInt16(Strip0x(array[i]), 16);
			}
			return array2;
		}

		public static int[] Ints(string s)
		{
			string[] array = Tokens(s);
			int[] array2 = new int[array.Length];
			for (int i = 0; i < array.Length; i++)
			{
				array2[i] = Convert.ToInt32(array[i]);
			}
			return array2;
		}

		private static string Strip0x(string s)
		{
			if (s.Length > 2 && s[0] == '0' && (s[1] == 'x' || s[1] == 'X'))
			{
				return s.Substring(2);
			}
			return s;
		}
	}
}
