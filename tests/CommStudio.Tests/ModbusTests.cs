/*
 * Checks the Modbus helpers byte for byte: building request PDUs and their quantity limits, RTU
 * framing with its CRC, MBAP framing for TCP, response explanations and the slave data store. The
 * store tests start from a fixed preset and pass raw request PDUs to Handle, then compare the
 * returned response PDU. Read-backs then show that writes reached the data area and that failed
 * writes changed nothing. One test joins the pieces over real loopback TCP links: the server side
 * unwraps each frame, handles it and wraps the reply.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using CommStudio.Core;
using Xunit;

namespace CommStudio.Tests
{
    public class ModbusTests
    {
        /// <summary>
        /// H parses spaced hex text into bytes and X renders bytes back, so expectations compare as
        /// strings. X shows null as "(null)", so a missing response is easy to read in a failure
        /// message.
        /// </summary>
        private static byte[] H(string hex) { return ConstArrays.Bytes(hex); }
        private static string X(byte[] b) { return b == null ? "(null)" : ByteUtil.ToHex(b); }

        // 按主站面板的方式构造请求：05 的值为 FF00/0000，15 的数量为线圈个数，16 的数量取自 extra
        [Theory]
        [InlineData(1, 0x13, 19, "", "01 00 13 00 13", null)]
        [InlineData(2, 0xC4, 22, "", "02 00 C4 00 16", null)]
        [InlineData(3, 0, 1, "", "03 00 00 00 01", "01 03 00 00 00 01 84 0A")]
        [InlineData(4, 8, 1, "", "04 00 08 00 01", null)]
        [InlineData(5, 0xAC, 0xFF00, "", "05 00 AC FF 00", null)]
        [InlineData(6, 1, 3, "", "06 00 01 00 03", null)]
        [InlineData(15, 0x13, 10, "CD 01", "0F 00 13 00 0A 02 CD 01", null)]
        [InlineData(16, 1, 1, "00 0A 01 02", "10 00 01 00 02 04 00 0A 01 02", null)]
        [InlineData(23, 3, 6, "00 FF 00 FF 00 FF", "17 00 03 00 06 00 03 00 03 06 00 FF 00 FF 00 FF", null)]
        public void Request_BuiltAndWrapped_ByteForByte(byte func, int addr, int count, string extra, string pduHex, string rtuHex)
        {
            // In these rows, function codes 5 and above (5, 6, 15, 16, 23) count as writes, and
            // 1–4 count as reads.
            Assert.Equal(func >= 5, ModbusFunc.IsWrite(func)); // 面板据此决定是否解析写入值
            // For 16 the quantity comes from the extra bytes. The row passes count 1 with 4 data
            // bytes, and the PDU carries quantity 00 02 and byte count 04.
            byte[] pdu = ModbusPdu.BuildRequest(func, (ushort)addr, (ushort)count, H(extra));
            Assert.Equal(pduHex, X(pdu));

            byte[] rtu = ModbusRtu.Wrap(0x11, pdu);
            // A hex string of n bytes has 3n-1 characters. Cutting the trailing " XX XX" CRC (6
            // characters) leaves 3n-7. For the 8-byte function-3 frame that is 17 characters, "11
            // 03 00 00 00 01".
            Assert.Equal("11 " + pduHex, X(rtu).Substring(0, rtu.Length * 3 - 7));
            Assert.True(ModbusRtu.Verify(rtu));
            // Only one row gives a full expected RTU frame, which fixes the CRC bytes for slave 1.
            if (rtuHex != null) Assert.Equal(rtuHex, X(ModbusRtu.Wrap(1, pdu)));

            // The MBAP length counts the unit id plus the PDU, so a 5-byte PDU gives 6 (00 06). It
            // is written big-endian after transaction id 7 and protocol 0.
            int len = pdu.Length + 1;
            Assert.Equal("00 07 00 00 " + X(new[] { (byte)(len >> 8), (byte)len }) + " 11 " + pduHex, X(ModbusTcp.Wrap(7, 0x11, pdu)));
        }

        [Fact]
        public void Unwrap_RtuAndTcp_FlippedAndShortFrames()
        {
            byte[] rtu = ModbusRtu.Wrap(1, H("03 00 00 00 02"));
            Assert.Equal("01 03 00 00 00 02 C4 0B", X(rtu));
            byte slave; byte[] pdu;
            Assert.True(ModbusRtu.TryUnwrap(rtu, out slave, out pdu));
            Assert.Equal(1, slave);
            Assert.Equal("03 00 00 00 02", X(pdu));
            // Flipping the low bit of any single byte, whether header, PDU or CRC, must make the
            // check fail.
            for (int i = 0; i < rtu.Length; i++)
            {
                byte[] bad = (byte[])rtu.Clone();
                bad[i] ^= 0x01;
                Assert.False(ModbusRtu.TryUnwrap(bad, out slave, out pdu));
            }
            // A truncated 3-byte frame and a null frame must return false instead of throwing.
            Assert.False(ModbusRtu.TryUnwrap(H("01 03 C4"), out slave, out pdu));
            Assert.False(ModbusRtu.TryUnwrap(null, out slave, out pdu));

            byte[] tcp = ModbusTcp.Wrap(1, 1, H("03 00 00 00 02"));
            Assert.Equal("00 01 00 00 00 06 01 03 00 00 00 02", X(tcp));
            ushort tid; byte unit;
            // Header 12 34 00 00 00 03 means transaction 0x1234, protocol 0 and length 3. The
            // length covers unit 05 and the 2-byte exception PDU 83 02.
            Assert.True(ModbusTcp.TryUnwrap(H("12 34 00 00 00 03 05 83 02"), out tid, out unit, out pdu));
            Assert.Equal(0x1234, tid);
            Assert.Equal(5, unit);
            Assert.Equal("83 02", X(pdu));
            Assert.False(ModbusTcp.TryUnwrap(H("00 01 00 01 00 06 01 03 00 00 00 02"), out tid, out unit, out pdu)); // 协议号非 0
            Assert.False(ModbusTcp.TryUnwrap(H("00 01 00 00 00 05 01 03 00 00 00 02"), out tid, out unit, out pdu)); // 长度字段小于帧长
            Assert.False(ModbusTcp.TryUnwrap(H("00 01 00 00 00 06 01 03 00 00 00"), out tid, out unit, out pdu));    // 帧被截断
            Assert.False(ModbusTcp.TryUnwrap(H("00 01 00 00 00 01 01"), out tid, out unit, out pdu));                // 不足 8 字节
        }

        // ok=false 时应抛出中文 ArgumentException；ok=true 为恰在上限，应能构造
        [Theory]
        [InlineData(1, 0, 0, false)]
        [InlineData(1, 2001, 0, false)]
        [InlineData(2, 2000, 0, true)]
        [InlineData(3, 0, 0, false)]
        [InlineData(4, 126, 0, false)]
        [InlineData(3, 125, 0, true)]
        [InlineData(15, 0, 0, false)]
        [InlineData(15, 1969, 247, false)]
        [InlineData(15, 1968, 246, true)]
        [InlineData(16, 0, 0, false)]
        [InlineData(16, 0, 248, false)]
        [InlineData(16, 0, 246, true)]
        [InlineData(23, 126, 2, false)]
        [InlineData(23, 1, 0, false)]
        [InlineData(23, 1, 244, false)]
        [InlineData(23, 125, 242, true)]
        [InlineData(7, 1, 0, false)]
        public void BuildRequest_QuantityBounds(byte func, int count, int extraLen, bool ok)
        {
            // extra is a zeroed array of extraLen bytes, so only the limits matter here. The
            // boundary pairs show the limits. Bit reads fail above 2000, and register reads above
            // 125. Function 15 passes 1968 coils in 246 bytes but fails at 1969 in 247. Function
            // 16 ignores count: 246 bytes (123 registers) pass and 248 fail. Function 23 allows up
            // to 125 read registers and 242 write bytes. Function 7 is refused.
            Action build = () => ModbusPdu.BuildRequest(func, 0, (ushort)count, new byte[extraLen]);
            if (ok) { build(); return; }
            ArgumentException ex = Assert.Throws<ArgumentException>(build);
            // The message must contain at least one CJK ideograph, so the user-facing Chinese text
            // is checked as well as the exception type.
            Assert.Matches(new Regex(@"\p{IsCJKUnifiedIdeographs}"), ex.Message);
        }

        [Theory]
        [InlineData("03 04 12 34 56 78", new[] { "4660", "0x1234", "22136", "0x5678" })]
        [InlineData("01 01 05", new[] { "1 0 1 0 0 0 0 0" })]
        [InlineData("83 02", new[] { "03", "02", "非法数据地址" })]
        public void Explain_Responses(string pdu, string[] parts)
        {
            // In "03 04 12 34 56 78", each register appears in decimal and hex (4660 is 0x1234).
            // In "01 01 05", coil bits are listed least significant first, so 0x05 becomes 1 0 1 0
            // 0 0 0 0. An exception PDU 83 02 shows the function, the code and its name.
            string text = ModbusPdu.Explain(H(pdu), false);
            foreach (string p in parts) Assert.Contains(p, text);
        }

        // 端到端：主站经 TcpClientLink 发请求，TcpServerLink 一侧像 SessionView.HandleSlaveRequest 那样应答
        [Fact]
        public void Slave_AnswersMasterOverTcp()
        {
            // Binding to port 0 gets an OS-assigned port, which is read and then released for the
            // server link.
            var l = new TcpListener(IPAddress.Loopback, 0); l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
            var store = new ModbusSlaveStore();
            store.SetHolding(0, 0x1234); store.SetHolding(1, 0x5678);
            var server = new TcpServerLink { ListenPort = port };
            var client = new TcpClientLink { Host = "127.0.0.1", Port = port };
            // Acts as a slave: unwrap the MBAP frame, let the store answer the PDU, then wrap the
            // reply with the request's transaction and unit id so the master can match it. Frames
            // that fail to unwrap, or that get no response, are ignored.
            server.Received += (s, e) =>
            {
                ushort t; byte id; byte[] req;
                if (!ModbusTcp.TryUnwrap(e.Data, out t, out id, out req)) return;
                byte[] resp = store.Handle(id, req);
                if (resp == null) return;
                byte[] wire = ModbusTcp.Wrap(t, id, resp);
                // e.Remote sends the reply back to the client that made the request.
                server.Send(wire, 0, wire.Length, e.Remote);
            };
            byte[] got = null;
            var done = new ManualResetEvent(false);
            // got is written on the client's receive thread. done.Set publishes it, and the
            // WaitOne below orders the later read after that write.
            client.Received += (s, e) => { got = e.Data; done.Set(); };
            try
            {
                server.Open();
                client.Open();
                // Transaction 9 and unit 1 read holding registers 0 and 1, and the reply must echo
                // 9 and 1.
                byte[] frame = ModbusTcp.Wrap(9, 1, ModbusPdu.BuildRequest(ModbusFunc.ReadHolding, 0, 2, null));
                client.Send(frame, 0, frame.Length, null);
                Assert.True(done.WaitOne(3000), "3 秒内未收到从站应答");
            }
            finally { client.Close(); server.Close(); }

            // The frame is decoded after both links are closed, since got has already been
            // captured.
            ushort tid; byte unit; byte[] pdu;
            Assert.True(ModbusTcp.TryUnwrap(got, out tid, out unit, out pdu));
            Assert.Equal(9, tid);
            Assert.Equal(1, unit);
            Assert.Equal("03 04 12 34 56 78", X(pdu));
            Assert.Contains("4660", ModbusPdu.Explain(pdu, false));
        }

        /// <summary>
        /// Fixed data area for the slave tests: holding registers 0–1, input register 3, coils 0
        /// and 2, and discrete input 1. In the rows below, points that were never set read as 0.
        /// </summary>
        private static ModbusSlaveStore Preset()
        {
            var s = new ModbusSlaveStore();
            s.SetHolding(0, 0x1234); s.SetHolding(1, 0x5678);
            s.SetInput(3, 0x0102);
            s.SetCoil(0, true); s.SetCoil(2, true);
            s.SetDiscrete(1, true);
            return s;
        }

        // 读类看应答内容；写类看回显，再用读请求取回，确认写进了数据区
        [Theory]
        [InlineData("01 00 00 00 03", "01 01 05", null, null)]
        [InlineData("02 00 00 00 09", "02 02 02 00", null, null)]
        [InlineData("03 00 00 00 02", "03 04 12 34 56 78", null, null)]
        [InlineData("04 00 03 00 01", "04 02 01 02", null, null)]
        [InlineData("05 00 07 FF 00", "05 00 07 FF 00", "01 00 07 00 01", "01 01 01")]
        [InlineData("05 00 00 00 00", "05 00 00 00 00", "01 00 00 00 03", "01 01 04")]
        [InlineData("06 00 05 00 AB", "06 00 05 00 AB", "03 00 05 00 01", "03 02 00 AB")]
        [InlineData("0F 00 10 00 0A 02 CD 01", "0F 00 10 00 0A", "01 00 10 00 0A", "01 02 CD 01")]
        [InlineData("10 00 10 00 02 04 00 01 00 02", "10 00 10 00 02", "03 00 10 00 02", "03 04 00 01 00 02")]
        [InlineData("17 00 00 00 02 00 01 00 01 02 00 FF", "17 04 12 34 00 FF", "03 00 00 00 02", "03 04 12 34 00 FF")]
        public void Slave_EachFunctionReadsAndWrites(string req, string resp, string back, string backResp)
        {
            // Each row builds a fresh Preset, so one row's writes cannot leak into the next.
            // Reading coils 0–2 ("01 00 00 00 03") gives 1,0,1, packed least significant bit first
            // as 0x05. After "05 00 00 00 00" clears coil 0, the same read gives 0x04. For 23,
            // writing 00FF to register 1 happens before reading registers 0–1, so the reply
            // already holds 00 FF.
            ModbusSlaveStore s = Preset();
            Assert.Equal(resp, X(s.Handle(1, H(req))));
            if (back != null) Assert.Equal(backResp, X(s.Handle(1, H(back))));
        }

        [Theory]
        [InlineData("66 00 00 00 00", "E6 01")]
        [InlineData("03 FF FF 00 02", "83 02")]
        [InlineData("01 FF F0 00 11", "81 02")]
        [InlineData("0F FF FF 00 02 01 03", "8F 02")]
        [InlineData("10 FF FF 00 02 04 00 01 00 02", "90 02")]
        [InlineData("17 00 00 00 01 FF FF 00 02 04 00 01 00 02", "97 02")]
        [InlineData("03 00 00 00 00", "83 03")]
        [InlineData("04 00 00 00 7E", "84 03")]
        [InlineData("02 00 00 07 D1", "82 03")]
        [InlineData("03 00 00", "83 03")]
        [InlineData("05 00 01 12 34", "85 03")]
        [InlineData("0F 00 00 00 0A 01 FF", "8F 03")]
        [InlineData("10 00 00 00 02 03 00 01 00", "90 03")]
        [InlineData("10 00 00 00 02 04 00 01", "90 03")]
        [InlineData("17 00 00 00 01 00 00 00 00 00", "97 03")]
        [InlineData("17 00 00 00 01 00 00 00 01 02 00", "97 03")]
        [InlineData("17 00 00 00 01 00 00", "97 03")]
        public void Slave_ExceptionCodes(string req, string resp)
        {
            // An exception reply sets the high bit of the function (03 → 83, 66 → E6) and adds a
            // code. Code 01 means an unknown function. Code 02 means a range past the address
            // space; for example, 0xFFF0 plus 17 coils runs past 0xFFFF. Code 03 covers bad
            // quantities, byte counts that don't match, coil values other than FF00/0000, and
            // truncated PDUs.
            ModbusSlaveStore s = Preset();
            Assert.Equal(resp, X(s.Handle(1, H(req))));
            Assert.Equal(0x1234, s.GetHolding(0)); // 出错的写请求不得改动数据区
            Assert.Equal(0x5678, s.GetHolding(1));
        }

        [Fact]
        public void Slave_LogAndEmptyPdu()
        {
            var s = new ModbusSlaveStore();
            var lines = new List<string>();
            s.OnLog += lines.Add;
            // An empty PDU produces no response and no log line.
            Assert.Null(s.Handle(1, new byte[0]));
            Assert.Empty(lines);
            // Each handled request logs one line that names the function code and the address.
            s.Handle(3, H("06 00 05 00 AB"));
            Assert.Single(lines);
            Assert.Contains("06", lines[0]);
            Assert.Contains("地址 5", lines[0]);
            // An unsupported function is logged too, with the illegal-function text.
            s.Handle(3, H("66 00 00 00 00"));
            Assert.Equal(2, lines.Count);
            Assert.Contains("非法功能", lines[1]);
        }
    }
}
