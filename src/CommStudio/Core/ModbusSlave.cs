/*
 * Simulates a Modbus slave's memory as four 65536-entry tables that callers can access directly or
 * through request PDUs. Handle passes a PDU to Answer, which checks function code, length,
 * quantity and address range. Answer then reads or writes the tables and builds either a normal
 * response or an exception PDU. Handle finally reports one summary line through OnLog. The tables
 * keep their contents across calls.
 */
using System;
using System.Globalization;

namespace CommStudio.Core
{
    /// <summary>
    /// Modbus 从站数据区：保持寄存器 / 输入寄存器 / 线圈 / 离散输入各 65536 个，
    /// <see cref="Handle"/> 按请求 PDU 读写并给出应答 PDU（不含地址、CRC、MBAP）。
    /// </summary>
    public sealed class ModbusSlaveStore
    {
        /// <summary>
        /// Covers the full 16-bit address space, so a single address decoded from two bytes (at
        /// most 65535) is always in range.
        /// </summary>
        private const int Size = 65536;

        private readonly ushort[] _holding = new ushort[Size];
        private readonly ushort[] _input = new ushort[Size];
        private readonly bool[] _coils = new bool[Size];
        private readonly bool[] _discrete = new bool[Size];

        /// <summary>每处理一条请求记一行（功能、地址、数量，或回的异常）。</summary>
        public event Action<string> OnLog;

        /// <summary>
        /// These accessors index the arrays directly; an address outside 0..65535 throws
        /// IndexOutOfRangeException.
        /// </summary>
        public ushort GetHolding(int addr) { return _holding[addr]; }
        public void SetHolding(int addr, ushort v) { _holding[addr] = v; }
        public ushort GetInput(int addr) { return _input[addr]; }
        public void SetInput(int addr, ushort v) { _input[addr] = v; }
        public bool GetCoil(int addr) { return _coils[addr]; }
        public void SetCoil(int addr, bool v) { _coils[addr] = v; }
        public bool GetDiscrete(int addr) { return _discrete[addr]; }
        public void SetDiscrete(int addr, bool v) { _discrete[addr] = v; }

        /// <summary>处理一条请求 PDU，返回应答 PDU；空 PDU 返回 null。</summary>
        public byte[] Handle(byte id, byte[] pdu)
        {
            if (pdu == null || pdu.Length == 0) return null;
            byte[] r = Answer(pdu);
            string line;
            // A set high bit marks an exception response from Fail. A normal answer exists only
            // after a length check of at least 5 bytes, so reading bytes 1–4 for the log stays in
            // range.
            if ((r[0] & 0x80) != 0)
                line = "功能 " + pdu[0].ToString("D2", CultureInfo.InvariantCulture) + " 回异常 "
                    + r[1].ToString("D2", CultureInfo.InvariantCulture) + " " + ModbusPdu.ExceptionName(r[1]);
            else
                line = ModbusFunc.Name(pdu[0]) + "  地址 " + ByteUtil.ReadUInt16(pdu, 1, true).ToString(CultureInfo.InvariantCulture)
                    + (pdu[0] == ModbusFunc.WriteSingleCoil || pdu[0] == ModbusFunc.WriteSingleReg ? "  值 " : "  数量 ")
                    + ByteUtil.ReadUInt16(pdu, 3, true).ToString(CultureInfo.InvariantCulture);
            // Copying the handler to a local means an unsubscribe between the check and the call
            // cannot cause a null invocation.
            Action<string> h = OnLog;
            if (h != null) h("从站 " + id.ToString(CultureInfo.InvariantCulture) + "  " + line);
            return r;
        }

        private byte[] Answer(byte[] pdu)
        {
            byte f = pdu[0];
            // Any other function code gets exception 1, illegal function; for example 0x2B gives
            // {0xAB, 1}.
            if (f != ModbusFunc.ReadCoils && f != ModbusFunc.ReadDiscrete && f != ModbusFunc.ReadHolding && f != ModbusFunc.ReadInput
                && f != ModbusFunc.WriteSingleCoil && f != ModbusFunc.WriteSingleReg && f != ModbusFunc.WriteMultipleCoils
                && f != ModbusFunc.WriteMultipleRegs && f != ModbusFunc.ReadWriteMultiple)
                return Fail(f, 1);
            // Function 23 needs 10 header bytes (read address, read quantity, write address, write
            // quantity and byte count); the others need 5.
            if (pdu.Length < (f == ModbusFunc.ReadWriteMultiple ? 10 : 5)) return Fail(f, 3);
            int addr = ByteUtil.ReadUInt16(pdu, 1, true);
            int qty = ByteUtil.ReadUInt16(pdu, 3, true);
            switch (f)
            {
                case ModbusFunc.ReadCoils:
                case ModbusFunc.ReadDiscrete:
                {
                    if (qty < 1 || qty > 2000) return Fail(f, 3);
                    // Range check example: address 65535 with quantity 2 gives 65537, which
                    // exceeds Size, so exception 2, illegal data address.
                    if (addr + qty > Size) return Fail(f, 2);
                    bool[] src = f == ModbusFunc.ReadCoils ? _coils : _discrete;
                    // Bits are packed least significant first. Quantity 10 gives 2 data bytes, and
                    // coil i = 9 sets bit 1 of r[3].
                    byte[] r = new byte[2 + (qty + 7) / 8];
                    r[0] = f;
                    r[1] = (byte)(r.Length - 2);
                    for (int i = 0; i < qty; i++)
                        if (src[addr + i]) r[2 + i / 8] |= (byte)(1 << (i % 8));
                    return r;
                }
                case ModbusFunc.ReadHolding:
                case ModbusFunc.ReadInput:
                {
                    if (qty < 1 || qty > 125) return Fail(f, 3);
                    if (addr + qty > Size) return Fail(f, 2);
                    return ReadRegs(f, f == ModbusFunc.ReadHolding ? _holding : _input, addr, qty);
                }
                case ModbusFunc.WriteSingleCoil:
                {
                    // The value field must be 0xFF00 (on) or 0x0000 (off); anything else gets
                    // exception 3.
                    if (qty != 0xFF00 && qty != 0x0000) return Fail(f, 3);
                    _coils[addr] = qty == 0xFF00;
                    return Echo(pdu);
                }
                case ModbusFunc.WriteSingleReg:
                {
                    // For this function the second word is the value to store, not a quantity.
                    _holding[addr] = (ushort)qty;
                    return Echo(pdu);
                }
                case ModbusFunc.WriteMultipleCoils:
                {
                    // The byte count at pdu[5] must equal ceil(qty/8), for example 2 for 10 coils,
                    // and the PDU must actually hold that many bytes.
                    if (qty < 1 || qty > 1968 || pdu.Length < 6 || pdu[5] != (qty + 7) / 8 || pdu.Length < 6 + pdu[5]) return Fail(f, 3);
                    if (addr + qty > Size) return Fail(f, 2);
                    for (int i = 0; i < qty; i++)
                        _coils[addr + i] = ((pdu[6 + i / 8] >> (i % 8)) & 1) != 0;
                    return Echo(pdu);
                }
                case ModbusFunc.WriteMultipleRegs:
                {
                    // The byte count must be exactly two per register; 123 registers is the
                    // protocol maximum.
                    if (qty < 1 || qty > 123 || pdu.Length < 6 || pdu[5] != qty * 2 || pdu.Length < 6 + pdu[5]) return Fail(f, 3);
                    if (addr + qty > Size) return Fail(f, 2);
                    WriteRegs(pdu, 6, addr, qty);
                    return Echo(pdu);
                }
                default:
                {
                    // 23：先写后读
                    int waddr = ByteUtil.ReadUInt16(pdu, 5, true);
                    int wqty = ByteUtil.ReadUInt16(pdu, 7, true);
                    if (qty < 1 || qty > 125 || wqty < 1 || wqty > 121 || pdu[9] != wqty * 2 || pdu.Length < 10 + pdu[9]) return Fail(f, 3);
                    if (addr + qty > Size || waddr + wqty > Size) return Fail(f, 2);
                    // The write runs before the read, so overlapping ranges read back the newly
                    // written values.
                    WriteRegs(pdu, 10, waddr, wqty);
                    return ReadRegs(f, _holding, addr, qty);
                }
            }
        }

        /// <summary>
        /// Builds function code, byte count and register values. The callers cap qty at 125, so the
        /// byte count (at most 250) fits in one byte.
        /// </summary>
        private static byte[] ReadRegs(byte f, ushort[] src, int addr, int qty)
        {
            byte[] r = new byte[2 + qty * 2];
            r[0] = f;
            r[1] = (byte)(qty * 2);
            for (int i = 0; i < qty; i++) ByteUtil.WriteUInt16(r, 2 + 2 * i, src[addr + i], true);
            return r;
        }

        private void WriteRegs(byte[] pdu, int off, int addr, int qty)
        {
            for (int i = 0; i < qty; i++) _holding[addr + i] = ByteUtil.ReadUInt16(pdu, off + 2 * i, true);
        }

        /// <summary>写类应答：功能码 + 地址 + 数量/值（请求的前 5 字节）。</summary>
        private static byte[] Echo(byte[] pdu)
        {
            // For the multiple-write functions these first 5 bytes are function, address and
            // quantity, which is exactly the normal response.
            byte[] r = new byte[5];
            Array.Copy(pdu, r, 5);
            return r;
        }

        /// <summary>
        /// The exception response is the function code with its high bit set, followed by the
        /// exception code.
        /// </summary>
        private static byte[] Fail(byte f, byte code)
        {
            byte[] r = new byte[2];
            r[0] = (byte)(f | 0x80);
            r[1] = code;
            return r;
        }
    }
}
