/*
 * Builds, explains and frames Modbus messages. ModbusPdu.BuildRequest turns a function code, start
 * address, count and optional payload into a PDU whose 16-bit words are big-endian. ModbusRtu.Wrap
 * then adds a slave byte and CRC, or ModbusTcp.Wrap adds a 7-byte MBAP header. On receive,
 * TryUnwrap strips and checks that framing, and ModbusPdu.Explain renders the remaining PDU as
 * text, using ModbusFunc.Name for the label. No state is kept between calls.
 */
using System;
using System.Globalization;
using System.Text;

namespace CommStudio.Core
{
    /// <summary>Modbus 功能码。</summary>
    public static class ModbusFunc
    {
        public const byte ReadCoils = 1;
        public const byte ReadDiscrete = 2;
        public const byte ReadHolding = 3;
        public const byte ReadInput = 4;
        public const byte WriteSingleCoil = 5;
        public const byte WriteSingleReg = 6;
        public const byte WriteMultipleCoils = 15;
        public const byte WriteMultipleRegs = 16;
        public const byte ReadWriteMultiple = 23;

        /// <summary>下拉框里的显示文字，如「03 读保持寄存器」。</summary>
        public static string Name(byte f)
        {
            string n;
            switch (f)
            {
                case ReadCoils: n = "读线圈"; break;
                case ReadDiscrete: n = "读离散输入"; break;
                case ReadHolding: n = "读保持寄存器"; break;
                case ReadInput: n = "读输入寄存器"; break;
                case WriteSingleCoil: n = "写单个线圈"; break;
                case WriteSingleReg: n = "写单个寄存器"; break;
                case WriteMultipleCoils: n = "写多个线圈"; break;
                case WriteMultipleRegs: n = "写多个寄存器"; break;
                case ReadWriteMultiple: n = "读写多个寄存器"; break;
                default: n = "未知功能"; break;
            }
            // The code is printed as at least two decimal digits: 3 gives "03 读保持寄存器", 23 gives
            // "23 读写多个寄存器", and 200 stays "200 未知功能" because D2 only pads and never truncates.
            return f.ToString("D2", CultureInfo.InvariantCulture) + " " + n;
        }

        /// <summary>带写入值的功能码（23 也携带写入的寄存器）。</summary>
        public static bool IsWrite(byte f)
        {
            // Code 23 counts as a write because its request also carries register values to write.
            return f == WriteSingleCoil || f == WriteSingleReg || f == WriteMultipleCoils || f == WriteMultipleRegs || f == ReadWriteMultiple;
        }
    }

    /// <summary>Modbus PDU（功能码 + 数据）的构造与解释，字（16 位）一律大端。</summary>
    public static class ModbusPdu
    {
        /// <summary>
        /// 构造请求 PDU。01~04：count 为数量；05/06：count 即写入值；15：count 为线圈数，extra 为打包后的线圈字节；
        /// 16：extra 为寄存器值（大端）；23：count 为读数量，读写同一起始地址，extra 为写入的寄存器值。
        /// </summary>
        public static byte[] BuildRequest(byte func, ushort addr, ushort count, byte[] extra)
        {
            // A null payload becomes empty, so the length checks below can read extra.Length
            // safely.
            if (extra == null) extra = new byte[0];
            switch (func)
            {
                case ModbusFunc.ReadCoils:
                case ModbusFunc.ReadDiscrete:
                    // Result is the function plus two words, 5 bytes; for example, address 0 and
                    // count 10 give 01 00 00 00 0A.
                    CheckRange(count, 2000, "读取数量");
                    return Words(func, addr, count);
                case ModbusFunc.ReadHolding:
                case ModbusFunc.ReadInput:
                    CheckRange(count, 125, "读取数量");
                    return Words(func, addr, count);
                case ModbusFunc.WriteSingleCoil:
                case ModbusFunc.WriteSingleReg:
                    // There is no range check here, because count is the raw 16-bit value to
                    // write, so 0 and 65535 both pass.
                    return Words(func, addr, count);
                case ModbusFunc.WriteMultipleCoils:
                    CheckRange(count, 1968, "线圈数量");
                    // The coil bytes must equal ceil(count/8): 10 coils need (10+7)/8 = 2 bytes,
                    // and any other payload length throws.
                    if (extra.Length != (count + 7) / 8)
                        throw new ArgumentException("线圈数量 " + count + " 需要 " + (count + 7) / 8 + " 字节数据，实际 " + extra.Length + " 字节");
                    return Concat(Words(func, addr, count), extra);
                case ModbusFunc.WriteMultipleRegs:
                    // The register count comes from the payload length: 4 bytes give 2 registers,
                    // while an empty payload gives 0 and fails the range check.
                    CheckRange(extra.Length / 2, 123, "写入寄存器数量");
                    return Concat(Words(func, addr, (ushort)(extra.Length / 2)), extra);
                case ModbusFunc.ReadWriteMultiple:
                    CheckRange(count, 125, "读取数量");
                    CheckRange(extra.Length / 2, 121, "写入寄存器数量");
                    // The read and write start addresses are both addr. For addr 0x10, count 2 and
                    // a 4-byte payload the head is 17 00 10 00 02 00 10 00 02, then byte count 04
                    // and the data.
                    return Concat(Words(func, addr, count, addr, (ushort)(extra.Length / 2)), extra);
                default:
                    throw new ArgumentException("不支持构造功能码 " + func.ToString("D2", CultureInfo.InvariantCulture));
            }
        }

        private static void CheckRange(int n, int max, string what)
        {
            // The range is inclusive 1..max, and the message names the quantity and shows the
            // rejected value.
            if (n < 1 || n > max)
                throw new ArgumentException(what + "应为 1~" + max + "，实际 " + n);
        }

        /// <summary>功能码后接若干个大端字。</summary>
        private static byte[] Words(byte func, params ushort[] words)
        {
            // The array holds one function byte plus two bytes per word, so three words give 7
            // bytes.
            byte[] b = new byte[1 + 2 * words.Length];
            b[0] = func;
            for (int i = 0; i < words.Length; i++) ByteUtil.WriteUInt16(b, 1 + 2 * i, words[i], true);
            return b;
        }

        /// <summary>head + 字节数 + data。</summary>
        private static byte[] Concat(byte[] head, byte[] data)
        {
            byte[] b = new byte[head.Length + 1 + data.Length];
            Array.Copy(head, b, head.Length);
            // The byte count fits one byte because the callers' limits cap payloads at 246 bytes
            // (1968 coils or 123 registers) or 242 bytes (121 registers).
            b[head.Length] = (byte)data.Length;
            Array.Copy(data, 0, b, head.Length + 1, data.Length);
            return b;
        }

        /// <summary>
        /// Codes 1 to 4 get names; any other code, including the 0 used for a truncated exception
        /// reply, is reported as unknown.
        /// </summary>
        internal static string ExceptionName(byte code)
        {
            switch (code)
            {
                case 1: return "非法功能";
                case 2: return "非法数据地址";
                case 3: return "非法数据值";
                case 4: return "从站设备故障";
                default: return "未知异常";
            }
        }

        /// <summary>把 PDU 解释成易读文字（isRequest=false 为应答）。</summary>
        public static string Explain(byte[] pdu, bool isRequest)
        {
            if (pdu == null || pdu.Length == 0) return "(空 PDU)";
            byte f = pdu[0];
            // Only replies are tested for the exception bit, so a request whose function byte has
            // the high bit set falls through to the normal path.
            if (!isRequest && (f & 0x80) != 0)
            {
                // A 1-byte exception PDU has no code byte, so 0 is shown in its place.
                byte code = pdu.Length > 1 ? pdu[1] : (byte)0;
                return "异常响应 功能 " + (f & 0x7F).ToString("D2", CultureInfo.InvariantCulture)
                    + "，异常码 " + code.ToString("D2", CultureInfo.InvariantCulture) + " " + ExceptionName(code);
            }
            StringBuilder sb = new StringBuilder(ModbusFunc.Name(f));
            // Requests and the echo replies of codes 5, 6, 15 and 16 share one layout, an address
            // word followed by a quantity or value word. For a code 23 request, only these first
            // two words are shown.
            if (isRequest || f == ModbusFunc.WriteSingleCoil || f == ModbusFunc.WriteSingleReg
                || f == ModbusFunc.WriteMultipleCoils || f == ModbusFunc.WriteMultipleRegs)
            {
                // 请求头与写类应答：地址 + 数量/值
                if (pdu.Length < 5) return sb.Append(" 数据不完整: ").Append(ByteUtil.ToHex(pdu)).ToString();
                ushort a = ByteUtil.ReadUInt16(pdu, 1, true), v = ByteUtil.ReadUInt16(pdu, 3, true);
                bool isValue = f == ModbusFunc.WriteSingleCoil || f == ModbusFunc.WriteSingleReg;
                sb.Append("  地址 ").Append(a.ToString(CultureInfo.InvariantCulture))
                  .Append(isValue ? "  值 " : "  数量 ").Append(v.ToString(CultureInfo.InvariantCulture));
                // Single writes also show the value in hex, for example 4660 (0x1234).
                if (isValue) sb.Append(" (0x").Append(v.ToString("X4", CultureInfo.InvariantCulture)).Append(')');
                return sb.ToString();
            }
            // In a read reply the byte count sits at index 1, and -1 marks a PDU that holds only
            // the function byte.
            int n = pdu.Length > 1 ? pdu[1] : -1;
            // Trailing bytes beyond the declared count are accepted and ignored, and only a
            // shortfall counts as incomplete.
            if (n < 0 || pdu.Length < 2 + n) return sb.Append(" 数据不完整: ").Append(ByteUtil.ToHex(pdu)).ToString();
            sb.Append("  字节数 ").Append(n.ToString(CultureInfo.InvariantCulture));
            if (f == ModbusFunc.ReadCoils || f == ModbusFunc.ReadDiscrete)
            {
                // Every bit of every data byte is printed, lowest bit first: byte 0x05 prints 1 0
                // 1 0 0 0 0 0.
                for (int i = 0; i < n * 8; i++)
                    sb.Append(i == 0 ? "  状态: " : " ").Append((pdu[2 + i / 8] >> (i % 8)) & 1);
                return sb.ToString();
            }
            if (f == ModbusFunc.ReadHolding || f == ModbusFunc.ReadInput || f == ModbusFunc.ReadWriteMultiple)
            {
                // Bytes are read in pairs with indexes [0], [1] and so on, and an odd final byte
                // is not shown.
                for (int i = 0; i + 1 < n; i += 2)
                {
                    ushort r = ByteUtil.ReadUInt16(pdu, 2 + i, true);
                    sb.Append("  [").Append((i / 2).ToString(CultureInfo.InvariantCulture)).Append("] ")
                      .Append(r.ToString(CultureInfo.InvariantCulture)).Append(" (0x").Append(r.ToString("X4", CultureInfo.InvariantCulture)).Append(')');
                }
                return sb.ToString();
            }
            // Other codes fall back to raw hex of everything after the function byte.
            return sb.Append("  ").Append(ByteUtil.ToHex(pdu, 1, pdu.Length - 1)).ToString();
        }
    }

    /// <summary>Modbus RTU：从站地址 + PDU + CRC-16/MODBUS（低字节在前）。</summary>
    public static class ModbusRtu
    {
        /// <summary>
        /// The frame is the slave byte, the PDU and two CRC bytes, so a 5-byte PDU gives an 8-byte
        /// frame.
        /// </summary>
        public static byte[] Wrap(byte slave, byte[] pdu)
        {
            byte[] f = new byte[pdu.Length + 3];
            f[0] = slave;
            Array.Copy(pdu, 0, f, 1, pdu.Length);
            // The CRC covers the slave byte and the PDU; passing false puts the low byte first, so
            // a CRC of 0x4B37 is written as 37 4B.
            byte[] crc = CrcPresets.Modbus.ComputeBytes(f, 0, pdu.Length + 1, false);
            f[f.Length - 2] = crc[0];
            f[f.Length - 1] = crc[1];
            return f;
        }

        /// <summary>拆出从站地址与 PDU；长度不足 4 字节或 CRC 不符时返回 false。</summary>
        public static bool TryUnwrap(byte[] frame, out byte slave, out byte[] pdu)
        {
            slave = 0;
            pdu = null;
            // A frame needs at least the slave, function and two CRC bytes, and the CRC is checked
            // before anything is extracted.
            if (frame == null || frame.Length < 4 || !Verify(frame)) return false;
            slave = frame[0];
            // The PDU length is the frame length minus the slave byte and the two CRC bytes.
            pdu = new byte[frame.Length - 3];
            Array.Copy(frame, 1, pdu, 0, pdu.Length);
            return true;
        }

        /// <summary>整帧（含末尾 CRC）再算一次 CRC 应为 0。</summary>
        public static bool Verify(byte[] frame)
        {
            return CrcPresets.Modbus.Compute(frame) == 0;
        }
    }

    /// <summary>Modbus TCP：MBAP 头（事务 ID、协议 0、长度、单元）+ PDU。</summary>
    public static class ModbusTcp
    {
        /// <summary>
        /// Bytes 2 and 3, the protocol id, are left as zero from array creation.
        /// </summary>
        public static byte[] Wrap(ushort tid, byte unit, byte[] pdu)
        {
            byte[] f = new byte[pdu.Length + 7];
            ByteUtil.WriteUInt16(f, 0, tid, true);
            // The length field counts the unit byte plus the PDU, so a 5-byte PDU gives 6.
            ByteUtil.WriteUInt16(f, 4, (ushort)(pdu.Length + 1), true);
            f[6] = unit;
            Array.Copy(pdu, 0, f, 7, pdu.Length);
            return f;
        }

        /// <summary>不足 8 字节、协议号非 0、长度字段与帧长不符时返回 false。</summary>
        public static bool TryUnwrap(byte[] frame, out ushort tid, out byte unit, out byte[] pdu)
        {
            tid = 0;
            unit = 0;
            pdu = null;
            // Eight bytes are the 7-byte header plus at least a function byte.
            if (frame == null || frame.Length < 8) return false;
            if (ByteUtil.ReadUInt16(frame, 2, true) != 0) return false;
            // The length must equal exactly the bytes after it (frame.Length - 6), so a buffer
            // holding extra or missing bytes is rejected as a whole.
            if (ByteUtil.ReadUInt16(frame, 4, true) != frame.Length - 6) return false;
            tid = ByteUtil.ReadUInt16(frame, 0, true);
            unit = frame[6];
            pdu = new byte[frame.Length - 7];
            Array.Copy(frame, 7, pdu, 0, pdu.Length);
            return true;
        }
    }
}
