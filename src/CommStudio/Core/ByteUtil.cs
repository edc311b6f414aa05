/*
 * Converts between raw bytes and their text forms for display and entry. It covers lenient hex
 * parsing, spaced or compact hex output, a printable-ASCII view, a 16-bytes-per-line dump, 16- and
 * 32-bit reads and writes in either byte order, and text encoding that honours escapes. All
 * formatters index the shared HexDigits table, so their hex output is uppercase. TryParseHex first
 * reduces its input to a bare string of digits and only then pairs the digits into bytes; ParseHex
 * wraps it and throws instead of returning false. The range-based methods check no bounds
 * themselves, so offset plus count must lie inside the array.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace CommStudio.Core
{
	public static class ByteUtil
	{
		/// <summary>
		/// Maps a nibble value 0–15 to its uppercase digit; used both for output and to normalise
		/// parsed digits.
		/// </summary>
		public static readonly string HexDigits = "0123456789ABCDEF";

		/// <summary>
		/// Digits are paired across the whole input, not per token: "12 3 4" reduces to "1234" and
		/// gives {0x12, 0x34}, while "1 23" reduces to "123" and fails as odd. An empty string
		/// succeeds with an empty array; on failure bytes stays null.
		/// </summary>
		public static bool TryParseHex(string text, out byte[] bytes)
		{
			bytes = null;
			if (text == null)
			{
				return false;
			}
			StringBuilder stringBuilder = new StringBuilder();
			for (int i = 0; i < text.Length; i++)
			{
				char c = text[i];
				// A '0' followed by 'x' or 'X' is dropped together with the x, wherever it occurs,
				// so "0x0A" contributes just "0A".
				if (c == '0' && i + 1 < text.Length && (text[i + 1] == 'x' || text[i + 1] == 'X'))
				{
					i++;
					continue;
				}
				switch (c)
				{
				case ' ':
				case ',':
				case ';':
				case '\t':
				case '\r':
				case '\n':
				case '-':
				case ':':
				case '[':
				case ']':
				case '{':
				case '}':
					continue;
				}
				// Any character that is neither a listed separator nor a hex digit fails the whole
				// parse.
				int num = HexVal(c);
				if (num < 0)
				{
					return false;
				}
				// Re-appending through HexDigits turns lowercase digits into uppercase, for
				// example "ab" into "AB".
				stringBuilder.Append(HexDigits[num]);
			}
			string digits = stringBuilder.ToString();
			if (digits.Length % 2 != 0)
			{
				return false;
			}
			byte[] result = new byte[digits.Length / 2];
			for (int j = 0; j < result.Length; j++)
			{
				// The first digit of each pair is the high nibble: "A2" gives (10 << 4) | 2 =
				// 0xA2.
				result[j] = (byte)((HexVal(digits[2 * j]) << 4) | HexVal(digits[2 * j + 1]));
			}
			bytes = result;
			return true;
		}

		public static byte[] ParseHex(string text)
		{
			byte[] bytes;
			if (!TryParseHex(text, out bytes))
			{
				// The exception message carries the rejected input text.
				throw new FormatException("不是合法的十六进制串: " + text);
			}
			return bytes;
		}

		/// <summary>
		/// Returns 0–15 for a hex digit in either case and -1 for anything else; callers treat the
		/// negative value as rejection.
		/// </summary>
		public static int HexVal(char c)
		{
			if (c >= '0' && c <= '9')
			{
				return c - '0';
			}
			if (c >= 'a' && c <= 'f')
			{
				return c - 'a' + 10;
			}
			if (c >= 'A' && c <= 'F')
			{
				return c - 'A' + 10;
			}
			return -1;
		}

		public static string ToHex(byte[] data)
		{
			// A null array gives count 0, so the overload below returns an empty string without
			// indexing.
			return ToHex(data, 0, (data == null) ? 0 : data.Length);
		}

		/// <summary>
		/// Writes pairs separated by single spaces with no trailing space: {0x0A, 0xFF} gives "0A
		/// FF".
		/// </summary>
		public static string ToHex(byte[] data, int offset, int count)
		{
			if (data == null)
			{
				return "";
			}
			StringBuilder stringBuilder = new StringBuilder(count * 3);
			for (int i = 0; i < count; i++)
			{
				if (i > 0)
				{
					stringBuilder.Append(' ');
				}
				stringBuilder.Append(HexDigits[(data[offset + i] >> 4) & 0xF]);
				stringBuilder.Append(HexDigits[data[offset + i] & 0xF]);
			}
			return stringBuilder.ToString();
		}

		/// <summary>
		/// Same digits without separators: {0x0A, 0xFF} gives "0AFF".
		/// </summary>
		public static string ToHexCompact(byte[] data, int offset, int count)
		{
			if (data == null)
			{
				return "";
			}
			StringBuilder stringBuilder = new StringBuilder(count * 2);
			for (int i = 0; i < count; i++)
			{
				stringBuilder.Append(HexDigits[(data[offset + i] >> 4) & 0xF]);
				stringBuilder.Append(HexDigits[data[offset + i] & 0xF]);
			}
			return stringBuilder.ToString();
		}

		public static string ToAscii(byte[] data, int offset, int count)
		{
			StringBuilder stringBuilder = new StringBuilder(count);
			for (int i = 0; i < count; i++)
			{
				byte b = data[offset + i];
				// Bytes 32–126 appear as themselves and every other byte appears as '.', which
				// keeps the text one character per byte.
				stringBuilder.Append((char)((b >= 32 && b < 127) ? b : 46));
			}
			return stringBuilder.ToString();
		}

		public static string ToAscii(byte[] data)
		{
			return ToAscii(data, 0, (data == null) ? 0 : data.Length);
		}

		/// <summary>
		/// Each line holds the 8-digit hex address baseAddr + i, sixteen "XX " slots with an extra
		/// space before the ninth, and then the ASCII view between bars. For count 20, lines start
		/// at 00000000 and 00000010, and the second line pads its 12 empty slots so its ASCII
		/// column lines up. Count 0 gives an empty string.
		/// </summary>
		public static string ToDump(byte[] data, int offset, int count, int baseAddr = 0)
		{
			StringBuilder stringBuilder = new StringBuilder();
			for (int i = 0; i < count; i += 16)
			{
				int num = Math.Min(16, count - i);
				stringBuilder.Append((baseAddr + i).ToString("X8", CultureInfo.InvariantCulture));
				stringBuilder.Append("  ");
				for (int j = 0; j < 16; j++)
				{
					if (j == 8)
					{
						stringBuilder.Append(' ');
					}
					if (j < num)
					{
						stringBuilder.Append(HexDigits[(data[offset + i + j] >> 4) & 0xF]);
						stringBuilder.Append(HexDigits[data[offset + i + j] & 0xF]);
					}
					else
					{
						stringBuilder.Append("  ");
					}
					stringBuilder.Append(' ');
				}
				stringBuilder.Append(" |").Append(ToAscii(data, offset + i, num)).Append('|');
				// Line breaks go only between lines, so the dump never ends with a newline.
				if (i + 16 < count)
				{
					stringBuilder.Append(Environment.NewLine);
				}
			}
			return stringBuilder.ToString();
		}

		/// <summary>
		/// For bytes {0x12, 0x34}, big-endian reads 0x1234 and little-endian reads 0x3412.
		/// </summary>
		public static ushort ReadUInt16(byte[] d, int off, bool bigEndian)
		{
			if (!bigEndian)
			{
				return (ushort)((d[off + 1] << 8) | d[off]);
			}
			return (ushort)((d[off] << 8) | d[off + 1]);
		}

		/// <summary>
		/// For bytes {0x12, 0x34, 0x56, 0x78}, big-endian reads 0x12345678 and little-endian reads
		/// 0x78563412.
		/// </summary>
		public static uint ReadUInt32(byte[] d, int off, bool bigEndian)
		{
			if (bigEndian)
			{
				return (uint)((d[off] << 24) | (d[off + 1] << 16) | (d[off + 2] << 8) | d[off + 3]);
			}
			return (uint)((d[off + 3] << 24) | (d[off + 2] << 16) | (d[off + 1] << 8) | d[off]);
		}

		/// <summary>
		/// Uses the same byte order as ReadUInt16, so a write followed by a read with the same flag
		/// returns the original value.
		/// </summary>
		public static void WriteUInt16(byte[] d, int off, ushort v, bool bigEndian)
		{
			if (bigEndian)
			{
				d[off] = (byte)(v >> 8);
				d[off + 1] = (byte)v;
			}
			else
			{
				d[off] = (byte)v;
				d[off + 1] = (byte)(v >> 8);
			}
		}

		public static void WriteUInt32(byte[] d, int off, uint v, bool bigEndian)
		{
			if (bigEndian)
			{
				d[off] = (byte)(v >> 24);
				d[off + 1] = (byte)(v >> 16);
				d[off + 2] = (byte)(v >> 8);
				d[off + 3] = (byte)v;
			}
			else
			{
				d[off] = (byte)v;
				d[off + 1] = (byte)(v >> 8);
				d[off + 2] = (byte)(v >> 16);
				d[off + 3] = (byte)(v >> 24);
			}
		}

		/// <summary>
		/// Text without any backslash is encoded in one call. Otherwise the text is walked
		/// character by character, with \r, \n, \t, \0, \\ and \xHH turned into single bytes:
		/// "A\x41\n" gives 41 41 0A.
		/// </summary>
		public static byte[] FromText(string text, Encoding enc)
		{
			if (string.IsNullOrEmpty(text))
			{
				return new byte[0];
			}
			if (text.IndexOf('\\') < 0)
			{
				return enc.GetBytes(text);
			}
			MemoryStream memoryStream = new MemoryStream();
			for (int i = 0; i < text.Length; i++)
			{
				// A lone backslash at the very end is not an escape and is encoded as an ordinary
				// character.
				if (text[i] != '\\' || i + 1 >= text.Length)
				{
					byte[] bytes = enc.GetBytes(text[i].ToString());
					memoryStream.Write(bytes, 0, bytes.Length);
					continue;
				}
				char c = text[i + 1];
				i++;
				switch (c)
				{
				case 'r':
					memoryStream.WriteByte(13);
					continue;
				case 'n':
					memoryStream.WriteByte(10);
					continue;
				case 't':
					memoryStream.WriteByte(9);
					continue;
				case '0':
					memoryStream.WriteByte(0);
					continue;
				case '\\':
					memoryStream.WriteByte(92);
					continue;
				}
				// \x needs two more characters that are both hex digits; otherwise it falls
				// through and writes 'x' as a byte, and the following characters are read
				// normally.
				if (c == 'x' && i + 2 < text.Length)
				{
					int hi = HexVal(text[i + 1]);
					int lo = HexVal(text[i + 2]);
					if (hi >= 0 && lo >= 0)
					{
						memoryStream.WriteByte((byte)((hi << 4) | lo));
						i += 2;
						continue;
					}
				}
				// An unknown escape drops the backslash and writes the character's low 8 bits, so
				// "\q" becomes 'q'.
				memoryStream.WriteByte((byte)c);
			}
			return memoryStream.ToArray();
		}
	}
}
