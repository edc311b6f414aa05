/*
 * Implements a parameterised bit-by-bit CRC (width, polynomial, initial value, input and output
 * reflection, final XOR) together with a lazily built table of named presets. CrcSpec.Compute
 * shifts a register MSB-first over each byte, reflecting the input bytes and the final register
 * when asked. ComputeBytes splits that value into ByteCount bytes in either order. CrcPresets.All
 * fills its list on first access through the Add8, Add16 and Add32 helpers. Find, Modbus and Crc32
 * hand out clones of entries, so callers can change what they get without touching the table.
 */
using System.Collections.Generic;
using System.Globalization;

namespace CommStudio.Core
{
    /// <summary>
    /// 任意 CRC 计算器。参数化描述多项式/初值/反射/异或输出，行业常用 CRC 全覆盖。
    /// </summary>
    public sealed class CrcSpec
    {
        public string Name = "Custom";
        /// <summary>位宽 8/16/32（按字节）。</summary>
        public int Width = 16;
        /// <summary>
        /// These defaults match the CRC-16/MODBUS preset's parameters, apart from Name and
        /// Expected.
        /// </summary>
        public ulong Poly = 0x8005;
        public ulong Init = 0xFFFF;
        public bool RefIn = true;
        public bool RefOut = true;
        public ulong XorOut;
        /// <summary>
        /// Set for each preset and copied by Clone; Compute never reads it.
        /// </summary>
        public ulong Expected;                   // 预设的期望校验值

        public ulong Mask
        {
            // C# reduces a 64-bit shift count modulo 64, so 1UL << 64 would be 1; the Width >= 64
            // branch avoids that. Width 16 gives 0xFFFF.
            get { return Width >= 64 ? ulong.MaxValue : ((1UL << Width) - 1UL); }
        }

        public int ByteCount
        {
            // Rounds up to whole bytes: width 12 gives 2, and width 8 gives 1.
            get { return (Width + 7) / 8; }
        }

        /// <summary>
        /// Register-based CRC over data[offset..offset+count), with no lookup table. Example: CRC-8
        /// (poly 0x07, init 0, no reflection) of the single byte 01. The byte is XORed in at shift
        /// 0, seven shifts move it to 0x80, and the eighth shift sees the top bit and yields 0x00 ^
        /// 0x07 = 0x07.
        /// </summary>
        public ulong Compute(byte[] data, int offset, int count)
        {
            ulong mask = Mask;
            // Top bit of the register. It is tested before each shift to decide whether the
            // polynomial is XORed in.
            ulong topBit = 1UL << (Width - 1);
            ulong crc = Init & mask;
            // Aligns each input byte with the register's top eight bits, for example a shift of 8
            // for a 16-bit CRC.
            int shift = Width - 8;
            for (int i = 0; i < count; i++)
            {
                ulong b = data[offset + i];
                // Reflected-input CRCs mirror each byte and then run the same MSB-first loop.
                // RefOut then mirrors the whole register at the end.
                if (RefIn)
                    b = Reflect(b, 8);
                if (shift >= 0)
                    crc = (crc ^ (b << shift)) & mask;
                else
                    crc = (crc ^ b) & mask;            // 低字节，Width<8 时特殊
                for (int k = 0; k < 8; k++)
                {
                    if ((crc & topBit) != 0)
                        crc = ((crc << 1) & mask) ^ Poly;
                    else
                        crc = (crc << 1) & mask;
                }
            }
            if (RefOut)
                crc = Reflect(crc, Width) & mask;
            // XorOut is applied last, after output reflection, and the result is masked to Width
            // bits.
            return (crc ^ XorOut) & mask;
        }

        public ulong Compute(byte[] data)
        {
            // Null data counts as empty input and returns Init (reflected if RefOut is set) XORed
            // with XorOut.
            return Compute(data, 0, data == null ? 0 : data.Length);
        }

        /// <summary>按字节输出（默认小端，bigEndian=true 则大端）。</summary>
        public byte[] ComputeBytes(byte[] data, int offset, int count, bool bigEndian)
        {
            // Example: the value 0x1234 with ByteCount 2 gives 34 12 little-endian or 12 34
            // big-endian.
            ulong v = Compute(data, offset, count);
            int bc = ByteCount;
            byte[] b = new byte[bc];
            for (int i = 0; i < bc; i++)
            {
                int shift = bigEndian ? 8 * (bc - 1 - i) : 8 * i;
                b[i] = (byte)((v >> shift) & 0xFF);
            }
            return b;
        }

        /// <summary>按宽度反射 value 的低 width 位。</summary>
        public static ulong Reflect(ulong value, int width)
        {
            // Mirrors bit i to bit width-1-i and drops bits at or above width. For example,
            // Reflect(0x01, 8) = 0x80 and Reflect(0x0B, 4) = 0x0D.
            ulong r = 0;
            for (int i = 0; i < width; i++)
            {
                if ((value & (1UL << i)) != 0)
                    r |= 1UL << (width - 1 - i);
            }
            return r;
        }

        public CrcSpec Clone()
        {
            return new CrcSpec
            {
                Name = Name,
                Width = Width,
                Poly = Poly,
                Init = Init,
                XorOut = XorOut,
                RefIn = RefIn,
                RefOut = RefOut,
                Expected = Expected,
            };
        }

        public string Describe()
        {
            // Uses the invariant culture and hex without leading zeros, so an XorOut of 0 prints
            // as 0x0.
            return string.Format(CultureInfo.InvariantCulture,
                "W{0} POLY=0x{1:X} INIT=0x{2:X} XOROUT=0x{3:X} REFIN={4} REFOUT={5}",
                Width, Poly, Init, XorOut, RefIn ? 1 : 0, RefOut ? 1 : 0);
        }

        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>内置 CRC 预设表（按位宽分组）。</summary>
    public static class CrcPresets
    {
        /// <summary>
        /// Null until All is first read; after that the same list instance is returned on every
        /// read.
        /// </summary>
        private static List<CrcSpec> _all;

        /// <summary>
        /// Returns the shared list itself, so changing the list or an entry through it changes what
        /// Find and later callers see. Find, by contrast, returns copies.
        /// </summary>
        public static List<CrcSpec> All
        {
            get
            {
                if (_all == null)
                {
                    _all = new List<CrcSpec>();
                    // -------- 8 位
                    Add8("CRC-8", 0x07, 0x00, false, false, 0x00, 0xF4);
                    Add8("CRC-8/MAXIM(DS18B20)", 0x31, 0x00, true, true, 0x00, 0xA1);
                    Add8("CRC-8/ITU", 0x07, 0x00, false, false, 0x55, 0xA1);
                    Add8("CRC-8/EBU", 0x1D, 0xFF, true, true, 0x00, 0x97);
                    // -------- 16 位
                    Add16("CRC-16/MODBUS", 0x8005, 0xFFFF, true, true, 0x0000, 0x4B37);
                    Add16("CRC-16/IBM(ARC)", 0x8005, 0x0000, true, true, 0x0000, 0xBB3D);
                    Add16("CRC-16/USB", 0x8005, 0xFFFF, true, true, 0xFFFF, 0xB4C8);
                    Add16("CRC-16/MAXIM", 0x8005, 0x0000, true, true, 0xFFFF, 0x44C2);
                    Add16("CRC-16/CCITT-FALSE", 0x1021, 0xFFFF, false, false, 0x0000, 0x29B1);
                    Add16("CRC-16/X25", 0x1021, 0xFFFF, true, true, 0xFFFF, 0x906E);
                    Add16("CRC-16/XMODEM", 0x1021, 0x0000, false, false, 0x0000, 0x31C3);
                    Add16("CRC-16/KERMIT", 0x1021, 0x0000, true, true, 0x0000, 0x2189);
                    Add16("CRC-16/DNP", 0x3D65, 0x0000, true, true, 0xFFFF, 0xEA82);
                    Add16("CRC-16/EN-13757", 0x3D65, 0x0000, false, false, 0xFFFF, 0xC2B7);
                    Add16("CRC-16/T10-DIF", 0x8BB7, 0x0000, false, false, 0x0000, 0xD0DB);
                    // -------- 32 位
                    Add32("CRC-32(ISO/IEC)", 0x04C11DB7, 0xFFFFFFFF, true, true, 0xFFFFFFFF, 0xCBF43926);
                    Add32("CRC-32/JAMCRC", 0x04C11DB7, 0xFFFFFFFF, true, true, 0x00000000, 0x340BC6D9);
                    Add32("CRC-32/MPEG-2", 0x04C11DB7, 0xFFFFFFFF, false, false, 0x00000000, 0x0376E6E7);
                    Add32("CRC-32/BZIP2", 0x04C11DB7, 0xFFFFFFFF, false, false, 0xFFFFFFFF, 0xFC891918);
                    Add32("CRC-32/POSIX(CKSUM)", 0x04C11DB7, 0x00000000, false, false, 0xFFFFFFFF, 0x765E7680);
                    Add32("CRC-32C(ISCSI)", 0x1EDC6F41, 0xFFFFFFFF, true, true, 0xFFFFFFFF, 0xE3069283);
                    Add32("CRC-32D(BASE91)", 0xA833982B, 0xFFFFFFFF, true, true, 0xFFFFFFFF, 0x87315576);
                    Add32("CRC-32/AUTOSAR", 0xF4ACFB13, 0xFFFFFFFF, true, true, 0xFFFFFFFF, 0x1697D06A);
                    Add32("CRC-32/Q(AIXM)", 0x814141AB, 0x00000000, false, false, 0x00000000, 0x3010BF7F);
                }
                return _all;
            }
        }

        public static ulong ExpectedOf(CrcSpec s)
        {
            // A null spec yields 0.
            return s == null ? 0 : s.Expected;
        }

        /// <summary>
        /// Exact, case-sensitive match on Name. The first match is cloned; null is returned when
        /// nothing matches.
        /// </summary>
        public static CrcSpec Find(string name)
        {
            foreach (CrcSpec s in All)
            {
                if (s.Name == name)
                    return s.Clone();
            }
            return null;
        }

        public static CrcSpec Modbus
        {
            // Each read does a fresh lookup and returns a new clone, so changes to one result
            // never reach another.
            get { return Find("CRC-16/MODBUS"); }
        }

        public static CrcSpec Crc32
        {
            get { return Find("CRC-32(ISO/IEC)"); }
        }

        /// <summary>
        /// Appends to _all, so it may only run from the All getter after the list exists. The check
        /// value chk goes into Expected.
        /// </summary>
        private static void Add8(string name, ulong poly, ulong init, bool ri, bool ro, ulong xo, ulong chk)
        {
            CrcSpec s = new CrcSpec { Name = name, Width = 8, Poly = poly, Init = init, RefIn = ri, RefOut = ro, XorOut = xo };
            s.Expected = chk;
            _all.Add(s);
        }
        private static void Add16(string name, ulong poly, ulong init, bool ri, bool ro, ulong xo, ulong chk)
        {
            CrcSpec s = new CrcSpec { Name = name, Width = 16, Poly = poly, Init = init, RefIn = ri, RefOut = ro, XorOut = xo };
            s.Expected = chk;
            _all.Add(s);
        }
        private static void Add32(string name, ulong poly, ulong init, bool ri, bool ro, ulong xo, ulong chk)
        {
            CrcSpec s = new CrcSpec { Name = name, Width = 32, Poly = poly, Init = init, RefIn = ri, RefOut = ro, XorOut = xo };
            s.Expected = chk;
            _all.Add(s);
        }
    }
}
