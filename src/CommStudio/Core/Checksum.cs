/*
 * Builds and evaluates the check bytes that a frame's check field appends. CheckFactory.All
 * assembles the choices a user can pick from: an optional None, five fixed sum, XOR and LRC
 * algorithms, then one entry per built-in CRC preset and one per CRC in
 * AppState.Config.CustomCrcs, with each CRC width mapped to a CheckKind by KindOf. A CheckSpec
 * pairs that kind with an optional CrcSpec and a byte-order flag. SizeInBytes tells how many bytes
 * the field occupies, and the frame codec uses it to size the check field when encoding and
 * decoding.
 */
using System.Collections.Generic;

namespace CommStudio.Core
{
    /// <summary>校验算法种类（模板里按数字保存，None 在首位）</summary>
    public enum CheckKind
    {
        /// <summary>
        /// Templates store these numeric values, so inserting a member before an existing one would
        /// change how saved templates load.
        /// </summary>
        None,
        Sum8,
        Sum16,
        Xor8,
        Xor16,
        Lrc8,
        Crc8,
        Crc16,
        Crc32
    }

    /// <summary>校验算法工厂：统一列出「无/累加和/异或/LRC/CRC」等可选项，
    /// CRC 项来自内置预设与用户自定义，结果字节序由 BigEndian 控制。</summary>
    public static class CheckFactory
    {
        /// <summary>
        /// Maps a CRC bit width to a kind: width 8 or less gives Crc8, 9 to 16 gives Crc16, and
        /// anything wider gives Crc32. For example, width 12 gives Crc16, which reserves 2 bytes.
        /// </summary>
        public static CheckKind KindOf(int width)
        {
            if (width <= 8)
                return CheckKind.Crc8;
            if (width <= 16)
                return CheckKind.Crc16;
            return CheckKind.Crc32;
        }

        public static List<CheckSpec> All(bool withNone)
        {
            var l = new List<CheckSpec>();
            if (withNone)
                l.Add(new CheckSpec { Kind = CheckKind.None });
            l.Add(new CheckSpec { Kind = CheckKind.Sum8 });
            l.Add(new CheckSpec { Kind = CheckKind.Sum16 });
            l.Add(new CheckSpec { Kind = CheckKind.Xor8 });
            l.Add(new CheckSpec { Kind = CheckKind.Xor16 });
            l.Add(new CheckSpec { Kind = CheckKind.Lrc8 });
            // Each CRC is cloned so that editing a returned spec does not alter the shared preset
            // table or the saved custom list. Every entry starts little-endian.
            foreach (var c in CrcPresets.All)
                l.Add(new CheckSpec { Kind = KindOf(c.Width), Crc = c.Clone(), BigEndian = false });
            foreach (var c in AppState.Config.CustomCrcs)
                l.Add(new CheckSpec { Kind = KindOf(c.Width), Crc = c.Clone(), BigEndian = false });
            return l;
        }
    }

    /// <summary>算法种类 + CRC 规格 + 字节序；<see cref="Compute"/> 直接给出完整字节结果。</summary>
    public sealed class CheckSpec
    {
        public CheckKind Kind;
        /// <summary>
        /// Used only by the CRC kinds; when it is null, Compute falls back to the MODBUS preset.
        /// </summary>
        public CrcSpec Crc;
        public bool BigEndian;

        /// <summary>
        /// Encoders and decoders use this value to size the check field, so it must agree with the
        /// length of Compute's result for the same kind.
        /// </summary>
        public int SizeInBytes
        {
            get
            {
                switch (Kind)
                {
                    case CheckKind.None:
                        return 0;
                    case CheckKind.Sum16:
                    case CheckKind.Xor16:
                    case CheckKind.Crc16:
                        return 2;
                    case CheckKind.Crc32:
                        return 4;
                    default:
                        return 1;
                }
            }
        }

        public string Name
        {
            get
            {
                switch (Kind)
                {
                    case CheckKind.None:
                        return "无";
                    case CheckKind.Sum8:
                        return "累加和(8)";
                    case CheckKind.Sum16:
                        return "累加和(16)";
                    case CheckKind.Xor8:
                        return "异或(8)";
                    case CheckKind.Xor16:
                        return "异或(16)";
                    case CheckKind.Lrc8:
                        return "LRC(8)";
                    case CheckKind.Crc8:
                    case CheckKind.Crc16:
                    case CheckKind.Crc32:
                        // CRC kinds show the CRC's own name when one is set, otherwise the enum
                        // name.
                        return Crc == null ? Kind.ToString() : Crc.Name;
                    default:
                        return Kind.ToString();
                }
            }
        }

        /// <summary>
        /// Returns a new array and only reads data[offset..offset+count). A count of 0 yields each
        /// algorithm's starting value, for example 00 for Sum8.
        /// </summary>
        public byte[] Compute(byte[] data, int offset, int count)
        {
            switch (Kind)
            {
                case CheckKind.None:
                    return new byte[0];
                case CheckKind.Sum8:
                {
                    int s = 0;
                    for (int i = 0; i < count; i++)
                        s = (s + data[offset + i]) & 0xFF;
                    return new[] { (byte)s };
                }
                case CheckKind.Sum16:
                {
                    int s = 0;
                    for (int i = 0; i < count; i++)
                        s = (s + data[offset + i]) & 0xFFFF;
                    byte[] b = new byte[2];
                    ByteUtil.WriteUInt16(b, 0, (ushort)s, BigEndian);
                    return b;
                }
                case CheckKind.Xor8:
                {
                    int x = 0;
                    for (int i = 0; i < count; i++)
                        x ^= data[offset + i];
                    return new[] { (byte)x };
                }
                case CheckKind.Xor16:
                {
                    // 按 16 位字异或：字内字节序同 BigEndian，奇数长度末字节补 0
                    int x = 0;
                    for (int i = 0; i < count; i++)
                        x ^= data[offset + i] << ((i % 2 == 0) == BigEndian ? 8 : 0);
                    byte[] b = new byte[2];
                    ByteUtil.WriteUInt16(b, 0, (ushort)x, BigEndian);
                    return b;
                }
                case CheckKind.Lrc8:
                {
                    int s = 0;
                    for (int i = 0; i < count; i++)
                        s = (s + data[offset + i]) & 0xFF;
                    // Two's complement of the 8-bit sum, so the sum plus the LRC is 0 mod 256. For
                    // example, a sum of 0x01 gives 0xFF, and a sum of 0x00 gives 0x00.
                    return new[] { (byte)((256 - s) & 0xFF) };
                }
                default:
                {
                    // Covers Crc8, Crc16 and Crc32. The CRC's own width, not Kind, decides how
                    // many bytes ComputeBytes returns.
                    var spec = Crc ?? CrcPresets.Modbus;
                    return spec.ComputeBytes(data, offset, count, BigEndian);
                }
            }
        }

        public CheckSpec Clone()
        {
            // Deep copy: the CrcSpec is cloned as well, so the copy can be edited independently.
            return new CheckSpec { Kind = Kind, Crc = Crc == null ? null : Crc.Clone(), BigEndian = BigEndian };
        }
        public override string ToString()
        {
            return Name;
        }
    }
}
