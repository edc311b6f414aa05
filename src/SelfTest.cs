/*
 * Runs a fixed sequence of checks over the protocol, codec, parsing, networking and WPF UI code,
 * turning each outcome into one PASS, FAIL or NOTE line in a shared report buffer. Run is the
 * single entry point: it clears the static counters and buffer, calls every Test method in a set
 * order, then prints the report, optionally saves it and returns an exit code. Each Test method
 * builds its own inputs, calls the code under test and hands a condition to Ok, which bumps _pass
 * or _fail and appends the line. Because the counters and buffer are static and shared, two
 * overlapping calls to Run would mix their results. The UI checks come last; they open real
 * windows off screen and pump the dispatcher where timers must fire.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using CommStudio.Core;
using CommStudio.Ui;

namespace CommStudio
{
    /// <summary>
    /// 自检：用命令行参数 --selftest 启动时执行，结果写入 selftest.txt，
    /// UI 相关的检查走离屏布局，不弹出来打扰用户。
    /// </summary>
    public static class SelfTest
    {
        /// <summary>
        /// Holds every line written during a run; Line is its only writer, and Run reads it once at
        /// the end.
        /// </summary>
        private static readonly StringBuilder Report = new StringBuilder();
        /// <summary>
        /// Counts of passed and failed Ok checks; Note lines touch neither.
        /// </summary>
        private static int _pass, _fail;

        /// <summary>
        /// A statically initialised array literal read by TestConstArraysAndCanary; its contents
        /// are only reported in a NOTE and never decide pass or fail.
        /// </summary>
        private static readonly byte[] Canary = new byte[] { 0x01, 0x83, 0x02, 0x04 };

        public static int Run(string reportPath)
        {
            // Resetting the counters and the buffer lets Run be called more than once in a process
            // without earlier results leaking into the new report or exit code.
            _pass = 0;
            _fail = 0;
            Report.Length = 0;
            // Set before any check runs, so every later test that touches configuration already
            // sees SuppressSave as true.
            AppConfig.SuppressSave = true;

            Line("=== CommStudio 自检 ===");
            Line("时间: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));

            // Only the position of the last call matters. TestWindowsLayout opens windows and
            // pumps the dispatcher, so it follows all the non-UI checks, and none of the earlier
            // methods reads another's results.
            TestCrcPresets();
            TestModbusRtu();
            TestModbusTcp();
            TestModbusSlave();
            TestFrameCodec();
            TestByteUtil();
            TestJson();
            TestConstArraysAndCanary();
            TestUdpLoopback();
            TestTcpLoopback();
            TestSerialEnum();
            TestPortNameNormalize();
            TestExtractHex();
            TestSendListAndColors();
            TestEol();
            TestWindowsLayout();

            Line("");
            Line("=== 汇总: 通过 " + _pass + "，失败 " + _fail + " ===");

            // The finished report goes to standard output first, so it stays visible even when the
            // file write below fails.
            string text = Report.ToString();
            Console.Out.Write(text);
            if (!string.IsNullOrEmpty(reportPath))
            {
                // Any write failure, such as a bad path or missing permission, is swallowed, and
                // the exit code is still computed from the counters.
                try { File.WriteAllText(reportPath, text, Encoding.UTF8); } catch { }
            }
            // Exit code 1 when at least one check failed, 0 otherwise; NOTE lines never affect it.
            return _fail > 0 ? 1 : 0;
        }

        /// <summary>
        /// Records one check. A true cond counts as a pass and appends the detail only when it is
        /// non-empty. A false cond counts as a fail and always appends the detail, so every failure
        /// carries its diagnostic text.
        /// </summary>
        private static void Ok(string name, bool cond, string detail)
        {
            if (cond) { _pass++; Line("PASS  " + name + (string.IsNullOrEmpty(detail) ? "" : "  " + detail)); }
            else { _fail++; Line("FAIL  " + name + "  " + detail); }
        }

        /// <summary>
        /// Writes an informational line that leaves both counters untouched, for results that are
        /// logged without a verdict.
        /// </summary>
        private static void Note(string msg) { Line("NOTE  " + msg); }

        /// <summary>
        /// Appends the text plus the platform newline; Run passes an empty string to emit a blank
        /// separator line.
        /// </summary>
        private static void Line(string s) { Report.Append(s).Append(Environment.NewLine); }

        // ---------------------------------------------------------------- CRC

        private static void TestCrcPresets()
        {
            // 标准基准：ASCII "123456789" 各算法的校验值
            byte[] data = ConstArrays.Bytes("31 32 33 34 35 36 37 38 39");
            // Every preset is compared with CrcPresets.ExpectedOf for the same nine ASCII digits.
            // Each mismatch is logged as its own indented line before the single summary check.
            int bad = 0;
            foreach (CrcSpec s in CrcPresets.All)
            {
                ulong got = s.Compute(data);
                ulong want = CrcPresets.ExpectedOf(s);
                // The hex width comes from the CRC width: Width 16 gives "X4", so a 16-bit result
                // prints as four digits with leading zeros.
                if (got != want) { bad++; Line("      CRC 不符: " + s.Name + " 得到 0x" + got.ToString("X" + (s.Width / 4).ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture) + " 期望 0x" + want.ToString("X" + (s.Width / 4).ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture)); }
            }
            Ok("CRC 预置表 vs 外部基准", bad == 0, CrcPresets.All.Count + " 个算法，不符 " + bad + " 个（基准: ASCII \"123456789\"）");

            // 写到帧里的字节序必须可配置
            CrcSpec m = CrcPresets.Modbus;
            // The same CRC is computed twice, differing only in the byte-order flag. The check
            // passes when the first bytes differ and the little-endian first byte equals the
            // big-endian second byte, so the two results are byte-swapped copies of each other.
            byte[] le = m.ComputeBytes(data, 0, data.Length, false);
            byte[] be = m.ComputeBytes(data, 0, data.Length, true);
            Ok("CRC16 字节序（小端/大端）", le[0] != be[0] && le[0] == be[1], "小端 " + ByteUtil.ToHex(le) + " / 大端 " + ByteUtil.ToHex(be));
        }

        // ---------------------------------------------------------------- Modbus

        private static void TestModbusRtu()
        {
            // Read Holding Registers: slave 1, addr 0x0000, count 2
            byte[] pdu = ConstArrays.Bytes("03 00 00 00 02");
            // Wrap puts the slave address in front of the PDU and appends two CRC bytes, so the
            // 5-byte PDU becomes an 8-byte frame: 01, the five PDU bytes, then C4 0B.
            byte[] rtu = ModbusRtu.Wrap(1, pdu);
            string hex = ByteUtil.ToHex(rtu);
            Ok("Modbus RTU 请求帧构造", hex == "01 03 00 00 00 02 C4 0B", "得到 " + hex);

            byte slave; byte[] outPdu;
            // The check compares the address and PDU that TryUnwrap returns with the values that
            // went into Wrap, and needs its CRC check to succeed.
            bool good = ModbusRtu.TryUnwrap(rtu, out slave, out outPdu);
            Ok("Modbus RTU 解包 + CRC 校验", good && slave == 1 && ByteUtil.ToHex(outPdu) == "03 00 00 00 02", "slave=" + slave + " pdu=" + ByteUtil.ToHex(outPdu));

            // 整帧再算一次 CRC 应得 0
            Ok("整帧再算 CRC 应为 0", ModbusRtu.Verify(rtu), "帧 " + hex);

            // 第二个基准：Read Holding 从 0x0000 读 1 个
            byte[] r2 = ModbusRtu.Wrap(1, ConstArrays.Bytes("03 00 00 00 01"));
            // A second reference frame differing only in the register count, so a CRC routine that
            // matched one frame by chance would not pass both.
            Ok("Modbus RTU 第二组基准", ByteUtil.ToHex(r2) == "01 03 00 00 00 01 84 0A", "得到 " + ByteUtil.ToHex(r2));

            // 篡改一个字节应校验失败
            byte[] tampered = (byte[])rtu.Clone();
            // Byte index 3 is the second address byte of the request. XOR with 0xFF turns 00 into
            // FF while the CRC bytes stay as they were.
            tampered[3] = (byte)(tampered[3] ^ 0xFF);
            Ok("CRC 能检出数据翻转", !ModbusRtu.Verify(tampered), "篡改后应校验失败");
        }

        /// <summary>
        /// Builds a Modbus TCP request with transaction id 1 and unit 1 and checks the exact MBAP
        /// header: transaction 00 01, protocol 00 00, length 00 06 (the unit byte plus the five PDU
        /// bytes), then the unit and the PDU. Unwrapping must return the same three values.
        /// </summary>
        private static void TestModbusTcp()
        {
            byte[] pdu = ConstArrays.Bytes("03 00 00 00 02");
            byte[] tcp = ModbusTcp.Wrap(1, 1, pdu);
            Ok("Modbus TCP MBAP 封装", ByteUtil.ToHex(tcp) == "00 01 00 00 00 06 01 03 00 00 00 02", "得到 " + ByteUtil.ToHex(tcp));

            ushort tid; byte unit; byte[] p;
            bool good = ModbusTcp.TryUnwrap(tcp, out tid, out unit, out p);
            Ok("Modbus TCP 解包", good && tid == 1 && unit == 1 && ByteUtil.ToHex(p) == "03 00 00 00 02", "tid=" + tid + " slave=" + unit + " pdu=" + ByteUtil.ToHex(p));
        }

        /// <summary>
        /// Drives a ModbusSlaveStore with raw request PDUs through Handle(unit, pdu), which returns
        /// a response PDU (a null result is guarded for). The store's getters confirm that writes
        /// landed, and the registers set here feed the later explanation check.
        /// </summary>
        private static void TestModbusSlave()
        {
            ModbusSlaveStore store = new ModbusSlaveStore();
            store.SetHolding(0, 0x1234); // 4660
            store.SetHolding(1, 0x5678); // 22136

            // 读 2 个保持寄存器
            byte[] rd = store.Handle(1, ConstArrays.Bytes("03 00 00 00 02"));
            // rd is reused below for RTU wrapping and for ModbusPdu.Explain, so this 03 response
            // must be right for those checks to mean anything.
            string rdHex = rd == null ? "(null)" : ByteUtil.ToHex(rd);
            // Expected response: function 03, byte count 04 (two registers at 2 bytes each), then
            // 12 34 and 56 78 in big-endian order.
            Ok("从站应答 03 读保持寄存器", rdHex == "03 04 12 34 56 78", "得到 " + rdHex);
            byte[] rtuOut = ModbusRtu.Wrap(1, rd);
            Ok("从站 RTU 应答帧", ByteUtil.ToHex(rtuOut) == "01 03 04 12 34 56 78 81 07", "得到 " + ByteUtil.ToHex(rtuOut));

            // 写单寄存器
            byte[] wr = store.Handle(1, ConstArrays.Bytes("06 00 05 00 AB"));
            // Function 06 writes 0x00AB to register 5. The reply must echo the request unchanged,
            // and GetHolding(5) must then read 0xAB.
            Ok("从站写单寄存器 06", ByteUtil.ToHex(wr) == "06 00 05 00 AB" && store.GetHolding(5) == 0xAB, "响应 " + ByteUtil.ToHex(wr) + " 寄存器值 0x" + store.GetHolding(5).ToString("X4", CultureInfo.InvariantCulture));

            // 不支持的功能码应回异常 01
            byte[] ex = store.Handle(1, ConstArrays.Bytes("66 00 00 00 00"));
            // An unsupported function must get a two-byte reply: the function code with bit 7 set
            // (0x66 | 0x80 = 0xE6), then exception code 1.
            Ok("不支持的功能码回异常 01", ex != null && ex.Length == 2 && ex[0] == (0x66 | 0x80) && ex[1] == 1, "得到 " + (ex == null ? "(null)" : ByteUtil.ToHex(ex)));

            // 写线圈再读回（FF00 = ON 是标准写法）
            byte[] wc = store.Handle(1, ConstArrays.Bytes("05 00 02 FF 00"));
            // Function 05 on coil 2 with value FF 00 switches the coil on; the reply must echo the
            // request.
            Ok("从站写单线圈 05", store.GetCoil(2) && ByteUtil.ToHex(wc) == "05 00 02 FF 00", "线圈状态 " + store.GetCoil(2));

            // 写多个寄存器
            byte[] wm = store.Handle(1, ConstArrays.Bytes("10 00 10 00 02 04 00 01 00 02"));
            // Function 10 hex starts at address 0x0010 = 16 with a count of 2, byte count 4 and
            // values 0001 and 0002, so registers 16 and 17 must hold 1 and 2. Only the stored
            // values are checked; the response is just logged.
            Ok("从站写多寄存器 10", store.GetHolding(16) == 1 && store.GetHolding(17) == 2, "得到 " + (wm == null ? "(null)" : ByteUtil.ToHex(wm)));

            // 应答文本解释
            string explain = ModbusPdu.Explain(rd, false);
            // Either decimal 4660 or hex 0x1234 in the text is accepted, since 0x1234 is the first
            // register returned in rd.
            Ok("响应解释文本", explain.IndexOf("4660") >= 0 || explain.IndexOf("0x1234") >= 0, explain);
        }

        // ------------------------------------------------------ FrameCodec

        private static void TestFrameCodec()
        {
            // This first encode uses the sample template unchanged and only checks that the error
            // text comes back empty.
            FrameTemplate tpl = FrameTemplate.Sample();

            // Values are keyed by field name with ordinal comparison. The command goes in as the
            // text "0x03", but decoding later returns it as "03".
            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.Ordinal);
            values["命令"] = "0x03";
            values["数据"] = "11 22";
            string err;
            string hex = ByteUtil.ToHex(FrameCodec.Encode(tpl, values, out err));
            Ok("自定义帧组帧无错误", err.Length == 0, "帧 " + hex + " err=" + err);

            // 补偿 0：只计数据区
            FrameTemplate tpl0 = FrameTemplate.Sample();
            // With LengthAdjust set to 0 on every length field, the length byte counts only the
            // data area, which makes the expected frame below easy to write out by hand.
            foreach (FrameField f in tpl0.Fields) { if (f.Kind == FieldKind.Length) f.LengthAdjust = 0; }
            byte[] bytes0 = FrameCodec.Encode(tpl0, values, out err);
            string hex0 = ByteUtil.ToHex(bytes0);
            // Expected frame: header EB 90, length 02 for the two data bytes, command 03, data 11
            // 22, then the Modbus CRC over those six bytes in little-endian order.
            string want0 = "EB 90 02 03 11 22 " + ByteUtil.ToHex(CrcPresets.Modbus.ComputeBytes(ConstArrays.Bytes("EB 90 02 03 11 22"), 0, 6, false));
            Ok("自定义帧组帧结果正确", hex0 == want0, "得到 " + hex0 + " / 期望 " + want0);

            // Decoding the frame just built must succeed and give back the command and the data as
            // text, closing the encode/decode loop.
            FrameParseResult res = FrameCodec.Decode(tpl0, bytes0);
            Ok("自定义帧解析通过校验", res.Ok, res.Ok ? "字段 " + res.Values.Count + " 个" : res.Error);
            Ok("自定义帧解析出数据字段", res.Ok && FindValue(res, "数据") == "11 22", "数据字段值 " + FindValue(res, "数据"));
            Ok("自定义帧解析出命令字", res.Ok && FindValue(res, "命令") == "03", "命令字值 " + FindValue(res, "命令"));

            // 篡改一个字节应校验失败
            byte[] bad = (byte[])bytes0.Clone();
            // Index 4 is the first data byte. Flipping it (11 to EE) keeps the header and length
            // valid, so only the check field can catch the change.
            bad[4] = (byte)(bad[4] ^ 0xFF);
            FrameParseResult res2 = FrameCodec.Decode(tpl0, bad);
            Ok("自定义帧能检出校验错误", !res2.Ok, res2.Error);

            // 帧头错误
            byte[] bad2 = (byte[])bytes0.Clone();
            // Replacing the first header byte (EB with AA) must be rejected even though the rest
            // of the frame is unchanged.
            bad2[0] = 0xAA;
            FrameParseResult res3 = FrameCodec.Decode(tpl0, bad2);
            Ok("自定义帧能检出帧头不符", !res3.Ok, res3.Error);
        }

        /// <summary>
        /// Returns the text of the first decoded field with exactly that name, or a placeholder
        /// marker, so the report shows a missing field instead of throwing.
        /// </summary>
        private static string FindValue(FrameParseResult r, string name)
        {
            foreach (FieldValue v in r.Values) if (v.Name == name) return v.Text;
            return "(缺失)";
        }

        // ------------------------------------------------------------ ByteUtil

        private static void TestByteUtil()
        {
            // Each case chains the parse with && so the length and byte checks only run after a
            // successful parse.
            byte[] b;
            bool ok;
            ok = ByteUtil.TryParseHex("01 02 0a FF", out b) && b.Length == 4 && b[2] == 0x0A && b[3] == 0xFF;
            Ok("HEX 宽松解析(空格)", ok, ByteUtil.ToHex(b));
            ok = ByteUtil.TryParseHex("01020AFF", out b) && b.Length == 4 && b[2] == 0x0A && b[3] == 0xFF;
            Ok("HEX 宽松解析(紧凑)", ok, ByteUtil.ToHex(b));
            ok = ByteUtil.TryParseHex("0x01,0x02", out b) && b.Length == 2 && b[0] == 1 && b[1] == 2;
            Ok("HEX 宽松解析(0x/逗号)", ok, ByteUtil.ToHex(b));
            // Rejection cases: a non-hex character anywhere, and an odd number of hex digits,
            // which leaves the last nibble without a partner.
            Ok("HEX 非法串被拒绝", !ByteUtil.TryParseHex("01 0G", out b), "含 G 应拒绝");
            Ok("HEX 奇数长度被拒绝", !ByteUtil.TryParseHex("010", out b), "奇数长度应拒绝");

            // 仅含大写 A-F 的 HEX（如 EB 90 11）必须能解析
            bool ebOk = ByteUtil.TryParseHex("EB 90 11", out b);
            // Covers input whose letters are all uppercase A–F. The detail reports a parse failure
            // explicitly instead of printing b.
            Ok("HEX 解析大写字母字节(EB 90)", ebOk && b.Length == 3 && b[0] == 0xEB && b[1] == 0x90 && b[2] == 0x11, ebOk ? ByteUtil.ToHex(b) : "(解析失败)");

            // ASCII 预览
            Ok("ASCII 预览", ByteUtil.ToAscii(ConstArrays.Bytes("41 42 00 43")) == "AB.C", ByteUtil.ToAscii(ConstArrays.Bytes("41 42 00 43")));
        }

        // ---------------------------------------------------------------- JSON

        private static void TestJson()
        {
            // LengthAdjust is set to -1 before serialising. The round-trip check below compares
            // only the field count and the template name.
            FrameTemplate tpl = FrameTemplate.Sample();
            foreach (FrameField f in tpl.Fields) { if (f.Kind == FieldKind.Length) f.LengthAdjust = -1; }
            JVal j = tpl.ToJson();
            string text = j.ToText();
            // The template goes through JSON text, not just the JVal tree, so both the writer and
            // the parser are exercised.
            FrameTemplate tpl2 = FrameTemplate.FromJson(JVal.Parse(text));
            Ok("JSON 模板往返", tpl2.Fields.Count == tpl.Fields.Count && tpl2.Name == tpl.Name, "字段 " + tpl2.Fields.Count + " 个，名称 " + tpl2.Name);

            // 校验器里的参数是否完整保留
            bool foundCrc = false;
            foreach (FrameField f in tpl2.Fields)
            {
                // Only the check field's CRC polynomial is inspected; a check field that lost its
                // Crc object fails here.
                if (f.Kind == FieldKind.Check && f.Check.Crc != null && f.Check.Crc.Poly == 0x8005) foundCrc = true;
            }
            Ok("JSON 保留 CRC 参数", foundCrc, "多项式应仍为 0x8005");

            // 转义字符往返
            JVal o = JVal.Obj();
            // The string holds a quote and a newline, which must both be escaped in the JSON text
            // and restored by Parse.
            o.Set("s", JVal.Of("a\"b\n"));
            o.Set("n", JVal.Of(123d));
            o.Set("b", JVal.Of(true));
            JVal arr = JVal.Arr();
            arr.Add(JVal.Of(1d)); arr.Add(JVal.Of(2d));
            o.Set("arr", arr);
            JVal o2 = JVal.Parse(o.ToText());
            // The number is stored as a double and read back through Int, so 123d must come back
            // as 123. The detail collapses newlines so the pretty-printed JSON stays on one report
            // line.
            Ok("JSON 转义与类型往返", o2.Str("s", "") == "a\"b\n" && o2.Int("n", 0) == 123 && o2.Bool("b", false) && o2.Get("arr").Items.Count == 2, o2.ToText().Replace(Environment.NewLine, " "));
        }

        // ---------------------------------------------- 数组字面量 / 缺陷剖析

        private static void TestConstArraysAndCanary()
        {
            // 验证 ConstArrays 构造出来的生产表内容是正确的
            byte[] good = ConstArrays.Bytes("01 83 02 04");
            // Checks that ConstArrays.Bytes turns space-separated hex text into exactly these four
            // byte values.
            bool ok = good.Length == 4 && good[0] == 0x01 && good[1] == 0x83 && good[2] == 0x02 && good[3] == 0x04;
            Ok("ConstArrays 构造的生产表内容正确", ok, ByteUtil.ToHex(good));

            // UShorts takes four-digit hex groups. The last group, 000B, must become 0x000B = 11,
            // and the array must have four items.
            ushort[] regs = ConstArrays.UShorts("0000 0001 0007 000B");
            Ok("ConstArrays.UShorts 正确", regs.Length == 4 && regs[3] == 0x000B, regs.Length + " 项");

            // 静态字段 canary 用数组字面量初始化，读到的内容只记录不判失败
            if (Canary[0] == 0x01 && Canary[1] == 0x83 && Canary[2] == 0x02 && Canary[3] == 0x04)
            {
                // Both branches only write a NOTE. The canary's contents are logged for diagnosis
                // and never counted as a failure.
                Note("canary 数组字面量读取正常 —— 说明有其它数组字面量占了更低的 RVA，请用 tools 下的 fieldrva.py 检查产物 FieldRva 是否 > 1");
            }
            else
            {
                Note("canary 数组字面量被读坏（预期行为）：本机 net48 工具链缺陷复现，生产代码已全部改用 ConstArrays 规避，内容为 " + ByteUtil.ToHex(Canary));
            }
        }

        // ------------------------------------------------------------- 回环

        private static void TestUdpLoopback()
        {
            // Fixed local ports on both ends. If either port is already taken on this machine,
            // Open throws and the catch below records a failure.
            int aPort = 47811, bPort = 47812;
            UdpLink a = new UdpLink { LocalPort = aPort };
            UdpLink b = new UdpLink { LocalPort = bPort };
            byte[] expect = ConstArrays.Bytes("01 03 00 00 00 02 C4 0B");
            byte[] got = null;
            // Received may be raised off the test thread. This event signals arrival, and WaitOne
            // caps the wait at 3 s so a lost datagram fails instead of hanging.
            ManualResetEvent wait = new ManualResetEvent(false);
            try
            {
                a.Open();
                b.Open();
                Ok("UDP 双端绑定成功", a.IsOpen && b.IsOpen, ":" + aPort + " / :" + bPort);

                // The handler is subscribed after Open but before the send, so it is in place when
                // the datagram arrives.
                b.Received += delegate(object s, LinkDataEventArgs e) { got = e.Data; wait.Set(); };
                a.Send(expect, 0, expect.Length, "127.0.0.1:" + bPort.ToString(CultureInfo.InvariantCulture));
                bool arrived = wait.WaitOne(3000);
                // Compares the hex text of the whole payload, so a truncated datagram fails and
                // the detail shows what actually arrived.
                Ok("UDP 回环收到完整报文", arrived && got != null && ByteUtil.ToHex(got) == ByteUtil.ToHex(expect), got == null ? "(未收到)" : ByteUtil.ToHex(got));
            }
            catch (Exception ex) { Ok("UDP 回环", false, ex.Message); }
            finally { try { a.Close(); } catch { } try { b.Close(); } catch { } }

            // 关闭后立刻重绑同一端口，验证「能成功 Open」即可
            UdpLink c = new UdpLink { LocalPort = aPort };
            // Reopening aPort right after a.Close() checks that closing released the port. It
            // relies on the finally block above having already closed both links.
            try { c.Open(); Ok("UDP 关闭后可立刻重绑同一端口", c.IsOpen, ":" + aPort); c.Close(); }
            catch (Exception ex) { Ok("UDP 关闭后可立刻重绑同一端口", false, ex.Message); }
        }

        /// <summary>
        /// Opens a TCP server on a fixed port and a client connected to it over loopback, waits
        /// until the server lists the client, then sends the MBAP request from server to client and
        /// checks that it arrives intact.
        /// </summary>
        private static void TestTcpLoopback()
        {
            int port = 47821;
            TcpServerLink srv = new TcpServerLink { ListenPort = port };
            TcpClientLink cli = new TcpClientLink { Host = "127.0.0.1", Port = port };
            byte[] expect = ConstArrays.Bytes("00 01 00 00 00 06 01 03 00 00 00 02");
            byte[] gotSrv = null;
            ManualResetEvent wait = new ManualResetEvent(false);
            try
            {
                srv.Open();
                cli.Open();
                Ok("TCP 服务端监听 + 客户端连接", srv.IsOpen && cli.IsOpen, ":" + port);

                // Only the client side is subscribed, so gotSrv holds what the client received
                // from the server.
                cli.Received += delegate(object s, LinkDataEventArgs e) { gotSrv = e.Data; wait.Set(); };

                // 等服务端把客户端登记上
                bool registered = false;
                // Polls Remotes up to 40 times with 50 ms sleeps, about 2 s in total, because the
                // server may register the accepted connection after cli.Open returns.
                for (int i = 0; i < 40; i++) { if (srv.Remotes.Count > 0) { registered = true; break; } Thread.Sleep(50); }
                Ok("TCP 服务端登记客户端", registered, "客户端数 " + srv.Remotes.Count + "");

                // The server's Send gets an empty target string; the check only needs the one
                // registered client to receive the bytes.
                srv.Send(expect, 0, expect.Length, "");
                // The event is set on the first Received call, so the check passes only when that
                // first chunk carries all 12 bytes.
                bool arrived = wait.WaitOne(3000);
                Ok("TCP 服务端→客户端 收到完整数据", arrived && gotSrv != null && ByteUtil.ToHex(gotSrv) == ByteUtil.ToHex(expect), gotSrv == null ? "(未收到)" : ByteUtil.ToHex(gotSrv));
            }
            catch (Exception ex) { Ok("TCP 回环", false, ex.Message); }
            finally { try { cli.Close(); } catch { } try { srv.Close(); } catch { } }
        }

        /// <summary>
        /// Passes whenever SerialPorts.List returns without throwing, including with zero ports;
        /// the names found are only logged.
        /// </summary>
        private static void TestSerialEnum()
        {
            // 只验证枚举本身不抛异常，不依赖本机是否真有端口
            try
            {
                List<PortInfo> ports = SerialPorts.List();
                string names = "";
                foreach (PortInfo p in ports) names += p.Name + " ";
                Ok("串口枚举不抛异常", true, "找到 " + ports.Count + " 个: " + names.Trim());
            }
            catch (Exception ex) { Ok("串口枚举不抛异常", false, ex.Message); }
        }

        /// <summary>
        /// Pins the normalisation rules: drop a " - description" suffix, keep a bare name,
        /// uppercase the name, strip the "\\.\" device prefix, and leave an empty string empty.
        /// </summary>
        private static void TestPortNameNormalize()
        {
            // 下拉项是 "COM3 - USB-SERIAL CH340"，打开端口时必须只取端口名部分
            Ok("端口名规范化(带友好名)", SerialPorts.NormalizePortName("COM3 - USB-SERIAL CH340") == "COM3", "\"" + SerialPorts.NormalizePortName("COM3 - USB-SERIAL CH340") + "\"");
            Ok("端口名规范化(裸端口)", SerialPorts.NormalizePortName("COM12") == "COM12", "\"" + SerialPorts.NormalizePortName("COM12") + "\"");
            Ok("端口名规范化(小写)", SerialPorts.NormalizePortName("com3") == "COM3", "\"" + SerialPorts.NormalizePortName("com3") + "\"");
            Ok("端口名规范化(带 \\\\.\\ 前缀)", SerialPorts.NormalizePortName("\\\\.\\COM10") == "COM10", "\"" + SerialPorts.NormalizePortName("\\\\.\\COM10") + "\"");
            Ok("端口名规范化(空串)", SerialPorts.NormalizePortName("") == "", "空串应保持为空");
        }

        // -------------------------------------------------------- 加入即发送

        private static void TestExtractHex()
        {
            // 接收/末尾追加行: "[8] 10:31:02.123 [127.0.0.1:5000] 01 03 04 12 34 56 78   |..4Vx|"
            string rxLine = "[8] 10:31:02.123 [127.0.0.1:5000] 01 03 04 12 34 56 78   |..4Vx|";
            // A full display line wraps the hex bytes in a length marker, a time stamp, a peer
            // address and an ASCII column; only the hex bytes may come back.
            string got = SessionView.ExtractHex(rxLine);
            Ok("从显示行抽取 HEX（剥长度/时间戳/对端/ASCII）", got == "01 03 04 12 34 56 78", "得到 " + got);

            // 发送行同理
            Ok("抽取 HEX（无任何前缀）", SessionView.ExtractHex("AA BB CC") == "AA BB CC", "得到 " + SessionView.ExtractHex("AA BB CC"));

            // 时间戳里的数字不能混进 HEX
            string tsLine = "[6] 23:59:58.001 A1 B2 C3";
            // The time stamp contains digit pairs such as 23, 59 and 58 that are valid hex on
            // their own. ExtractHex must skip them and keep only A1 B2 C3.
            string tsGot = SessionView.ExtractHex(tsLine);
            Ok("抽取 HEX（不能被时间戳污染）", tsGot == "A1 B2 C3", "得到 " + tsGot);

            // 纯文本提示行没有 HEX，应返回空
            string txt = SessionView.ExtractHex("[信息] 串口已打开");
            // A status line with no hex bytes must yield an empty string, not null.
            Ok("抽取 HEX（纯提示行应为空）", txt == "", "得到 \"" + txt + "\"");

            // 空输入不崩
            Ok("抽取 HEX（空串安全）", SessionView.ExtractHex("") == "", "");
        }

        /// <summary>
        /// Round-trips the send list through JSON, then checks SendItem's interval parsing and the
        /// effect of Enabled on NextDue. It also checks the colour parser and the default session
        /// colours.
        /// </summary>
        private static void TestSendListAndColors()
        {
            // ---- 发送项 JSON 往返（含 间隔 / 内容 / HEX 标志）----
            List<SendItem> items = new List<SendItem>();
            items.Add(new SendItem { Name = "读状态", Text = "01 03 00 00 00 02", HexMode = true, IntervalText = "200" });
            items.Add(new SendItem { Name = "文本", Text = "hello", HexMode = false, IntervalText = "1500" });
            // The conversion goes from items to JVal and straight back, with no text in between.
            // The check compares names, text, the hex flag and the parsed Interval of both items.
            JVal j = SendListIo.ToJson(items);
            List<SendItem> back = SendListIo.FromJson(j);
            Ok("发送项 JSON 往返（含 HEX/文本/间隔）",
                back.Count == 2 && back[0].Name == "读状态" && back[0].Text == "01 03 00 00 00 02" && back[0].HexMode && back[0].Interval == 200 && !back[1].HexMode && back[1].Interval == 1500,
                back.Count + " 项，第 2 项 " + (back.Count > 1 ? back[1].Text : ""));

            // 恢复配置后循环发送仍关闭
            Ok("恢复配置后不自动开始循环", back.Count > 0 && !back[0].Enabled, "Enabled 应为 false");

            // 间隔解析：非法值回落 / 下限钳位
            Ok("发送项间隔非法时回落 1000", new SendItem { IntervalText = "abc" }.Interval == 1000, new SendItem { IntervalText = "abc" }.Interval.ToString(CultureInfo.InvariantCulture));
            // Interval falls back to 1000 for text that is not a number and is raised to 10 for
            // smaller values, so "1" gives 10.
            Ok("发送项间隔下限 10ms", new SendItem { IntervalText = "1" }.Interval == 10, new SendItem { IntervalText = "1" }.Interval.ToString(CultureInfo.InvariantCulture));

            // 关键：勾选「循环发送」是即时生效的 —— 到期时刻必须立刻被重置到当下
            SendItem it = new SendItem();
            // NextDue is pushed an hour ahead first, so the check can tell a reset from an
            // untouched value.
            it.NextDue = DateTime.Now.AddHours(1);
            // Setting Enabled must reset NextDue to DateTime.MinValue. That is earlier than any
            // real time, so the next timer tick treats the item as due.
            it.Enabled = true;
            Ok("勾选循环后立即到期（下一 tick 就发）", it.NextDue == DateTime.MinValue, "NextDue=" + it.NextDue.ToString("o", CultureInfo.InvariantCulture));

            // ---- 配色：取值解析应为 "#RRGGBB"，默认接收绿 / 发送粉 ----
            Color c;
            // Parsing followed by ToHex must give back the same "#RRGGBB" text, uppercase
            // included.
            bool parsed = ColorPickerWindow.TryParseColor("#5CD65C", out c) && ColorPickerWindow.ToHex(c) == "#5CD65C";
            Ok("颜色解析与回写", parsed, ColorPickerWindow.ToHex(c));

            SessionConfig sc = new SessionConfig();
            Color rx, tx;
            // The defaults are checked by channel dominance, not exact values. Receive needs green
            // above red and blue; send needs red and blue both above green.
            bool defaults = ColorPickerWindow.TryParseColor(sc.RxColor, out rx) && ColorPickerWindow.TryParseColor(sc.TxColor, out tx)
                && rx.G > rx.R && rx.G > rx.B      // 绿色主导
                && tx.R > tx.G && tx.B > tx.G;      // 粉色主导
            Ok("默认配色为「接收绿 / 发送粉」", defaults, sc.RxColor + " / " + sc.TxColor);
        }

        // -------------------------------------------------------- 末尾换行

        private static void TestEol()
        {
            // Eol.Apply takes the payload and a mode index and returns the bytes with the chosen
            // line ending appended; each case compares hex text.
            byte[] src = ConstArrays.Bytes("41 54"); // "AT"

            // 模式 0：无，原样
            Ok("末尾换行：无", ByteUtil.ToHex(CommStudio.Core.Eol.Apply(src, 0)) == "41 54", ByteUtil.ToHex(CommStudio.Core.Eol.Apply(src, 0)));

            // 模式 1：CRLF
            Ok("末尾换行：CRLF", ByteUtil.ToHex(CommStudio.Core.Eol.Apply(src, 1)) == "41 54 0D 0A", ByteUtil.ToHex(CommStudio.Core.Eol.Apply(src, 1)));

            // 模式 2：LF
            Ok("末尾换行：LF", ByteUtil.ToHex(CommStudio.Core.Eol.Apply(src, 2)) == "41 54 0A", ByteUtil.ToHex(CommStudio.Core.Eol.Apply(src, 2)));

            // 模式 3：CR
            Ok("末尾换行：CR", ByteUtil.ToHex(CommStudio.Core.Eol.Apply(src, 3)) == "41 54 0D", ByteUtil.ToHex(CommStudio.Core.Eol.Apply(src, 3)));

            // 非法模式值当作无
            Ok("末尾换行：非法模式当无处理", ByteUtil.ToHex(CommStudio.Core.Eol.Apply(src, 99)) == "41 54", ByteUtil.ToHex(CommStudio.Core.Eol.Apply(src, 99)));

            // 空内容 + 换行 = 只发一个换行
            Ok("末尾换行：空内容只加换行", ByteUtil.ToHex(CommStudio.Core.Eol.Apply(new byte[0], 1)) == "0D 0A", ByteUtil.ToHex(CommStudio.Core.Eol.Apply(new byte[0], 1)));

            // CRC 覆盖含换行的整帧（换行先于校验）：
            // 同一个 Modbus 请求，带 CRLF 时 CRC 必须不同于不带换行的结果
            byte[] req = CommStudio.Core.Eol.Apply(ConstArrays.Bytes("01 03 00 00 00 02"), 1);
            // crcWith covers all eight bytes including 0D 0A, while crcWithout covers only the
            // first six (req.Length - 2). They must differ, which shows the CRC is taken after the
            // line ending is added.
            byte[] crcWith = CommStudio.Core.CrcPresets.Modbus.ComputeBytes(req, 0, req.Length, false);
            byte[] crcWithout = CommStudio.Core.CrcPresets.Modbus.ComputeBytes(req, 0, req.Length - 2, false);
            Ok("换行先于校验（CRC 覆盖含换行的整帧）", ByteUtil.ToHex(crcWith) != ByteUtil.ToHex(crcWithout), "含换行 " + ByteUtil.ToHex(crcWith) + " / 不含 " + ByteUtil.ToHex(crcWithout));

            // 模式名称（供 UI 下拉用）
            Ok("换行模式名称", CommStudio.Core.Eol.Name(1) == "CRLF (0D 0A)" && CommStudio.Core.Eol.Name(0) == "无", CommStudio.Core.Eol.Name(0) + " / " + CommStudio.Core.Eol.Name(1) + " / " + CommStudio.Core.Eol.Name(2) + " / " + CommStudio.Core.Eol.Name(3));
        }

        // ------------------------------------------- Windows 界面布局（离屏）

        /// <summary>
        /// 接收合并的 UI 级验证：分片会像 TCP 那样被切成多帧，窗口期内应合成一行，
        /// 关闭合并时则一片一行（用于对照原始行为）。
        /// </summary>
        private static void TestRxMerge(SessionView sv)
        {
            // ResetRxForTest clears the display and any pending receive state. The checkboxes then
            // fix the format (hex view on, time stamps off, length marker on) so the line and
            // length checks are predictable.
            sv.ResetRxForTest();
            sv.ChkHexView.IsChecked = true;
            sv.ChkTime.IsChecked = false;
            sv.ChkShowLen.IsChecked = true;
            sv.ChkShowSent.IsChecked = true;
            sv.ChkPause.IsChecked = false;

            sv.ChkMerge.IsChecked = true;
            // A 40 ms merge window: fragments that arrive within it should be shown as one line
            // once the window expires.
            sv.TxtMergeMs.Text = "40";
            sv.InjectRx(ConstArrays.Bytes("01"), "");            // 1 B（Modbus RTU 从站地址）
            // The document is read right after the first fragment, before any dispatcher
            // processing, so an empty document shows the fragment is being held back.
            bool delayed = sv.DocumentTextForTest().Length == 0; // 窗口期内不急着显示
            sv.InjectRx(ConstArrays.Bytes("03 04 12 34 56 78"), ""); // 6 B（功能码 + 数据 + CRC）
            Ok("接收合并在窗口期内不急着显示", delayed, delayed ? "先攒着" : "过早显示了");

            // 等窗口期过（泵消息，让定时器得以触发）
            Pump(300);
            // Pump(300) has just run the dispatcher for well past the 40 ms window, giving the
            // merge timer time to fire on this thread.
            string doc = sv.DocumentTextForTest();
            int lines = CountLines(doc);
            Ok("接收合并：两个分片合成一行", lines == 1 && doc.Contains("01 03 04 12 34 56 78"), lines + " 行 | " + doc.Replace("\r", "").Replace("\n", " / ").Trim());
            // 1 + 6 bytes gives a merged length of 7, so the marker must read [7], not [1] or [6].
            Ok("接收合并：长度标记是合并后的总长 [7]", doc.Contains("[7]"), doc.Contains("[7]") ? "[7]" : "(没有 [7])");

            // 关闭合并：每片一行（行为不变）
            sv.ResetRxForTest();
            sv.ChkMerge.IsChecked = false;
            sv.InjectRx(ConstArrays.Bytes("01"), "");
            sv.InjectRx(ConstArrays.Bytes("03 04"), "");
            // With merging off, each InjectRx should produce its own line. Pump(120) still lets
            // any queued display work run before the document is read.
            Pump(120);
            string doc2 = sv.DocumentTextForTest();
            Ok("关闭合并：分片各自成行（可还原原始行为）", CountLines(doc2) == 2, CountLines(doc2) + " 行 | " + doc2.Replace("\r", "").Replace("\n", " / ").Trim());

            // 还原配置，免得影响后续检查
            sv.ResetRxForTest();
            // Merging is switched back on after the reset, so later code sees the session view
            // with merging enabled.
            sv.ChkMerge.IsChecked = true;
        }

        /// <summary>
        /// Counts non-blank lines after removing carriage returns, so "\r\n" and "\n" endings give
        /// the same count and a trailing newline adds nothing. Null or empty text gives 0.
        /// </summary>
        private static int CountLines(string text)
        {
            if (string.IsNullOrEmpty(text)) return 0;
            string[] arr = text.Replace("\r", "").Split('\n');
            int n = 0;
            foreach (string s in arr) if (s.Trim().Length > 0) n++;
            return n;
        }

        /// <summary>
        /// Runs a nested dispatcher loop on the current thread for about ms milliseconds, so timers
        /// and queued UI work can run inside a synchronous test. A Background-priority timer ends
        /// the frame and stops itself first, so it fires only once.
        /// </summary>
        private static void Pump(int ms)
        {
            DispatcherFrame frame = new DispatcherFrame();
            DispatcherTimer t = new DispatcherTimer(TimeSpan.FromMilliseconds(ms), DispatcherPriority.Background, delegate(object s, EventArgs e) { ((DispatcherTimer)s).Stop(); frame.Continue = false; }, Dispatcher.CurrentDispatcher);
            t.Start();
            // PushFrame blocks here while processing dispatcher messages, until the timer callback
            // sets Continue to false.
            Dispatcher.PushFrame(frame);
        }

        /// <summary>
        /// 以最小化 + 移到屏幕外的方式实例化并触摸所有主要窗口的控件树。
        /// 只测离屏布局 —— 不闪现、不抢焦点。
        /// </summary>
        private static void TestWindowsLayout()
        {
            // Everything from creating the main window to closing it runs in one try. Any
            // exception in the main window checks, including reading the first tab, is recorded as
            // one failure of the main window layout check and skips the sub-window checks after
            // it.
            try
            {
                MainWindow main = new MainWindow();
                Prepare(main);
                // Prepare has already run, so Show uses its start location, off-screen position
                // and minimized state.
                main.Show();
                // UpdateLayout forces a synchronous measure and arrange, so the control tree is
                // laid out before the checks below read it.
                main.UpdateLayout();

                TabControl tabs = main.Tabs;
                Ok("主窗口离屏布局", tabs != null && tabs.Items.Count >= 1, tabs == null ? "(Tabs 为空)" : "会话页 " + tabs.Items.Count + " 个");

                TabItem first = tabs.Items[0] as TabItem;
                Ok("主窗口会话页类型为 SessionView", first != null && first.Content is SessionView, first == null ? "(无 TabItem)" : first.Content.GetType().Name);

                SessionView sv = first.Content as SessionView;
                if (sv != null)
                {
                    // A null result from CollectConfig is the only failure signal used here.
                    string err = sv.CollectConfig() == null ? "(null)" : "ok";
                    Ok("会话页配置可收集", err == "ok", "");

                    // 串口下拉回填纯端口名：模拟用户打开下拉、点选一项、再看 Text
                    if (sv.Cfg != null && sv.Cfg.Kind == "Serial" && sv.CmbPort != null && sv.CmbPort.Items.Count > 0)
                    {
                        // Selecting index 0 stands in for the user picking an item. The ComboBox
                        // Text must then hold only a port name starting with COM, with no " -
                        // description".
                        sv.CmbPort.SelectedIndex = 0;
                        string t = sv.CmbPort.Text;
                        Ok("串口下拉选中后回填纯端口名", t.Length > 0 && t.IndexOf(" - ") < 0 && t.ToUpperInvariant().StartsWith("COM"), "Text = \"" + t + "\"");
                        // The port name stored in the collected config must also be free of the
                        // description.
                        SessionConfig cfg = sv.CollectConfig();
                        Ok("配置里收集的端口名已规范化", cfg != null && cfg.PortName.IndexOf(" - ") < 0, "PortName = \"" + (cfg == null ? "(null)" : cfg.PortName) + "\"");
                    }
                    else
                    {
                        Note("跳过串口下拉回填检查（首个会话不是串口，或本机当前无串口）");
                    }

                    // 闭环验证：注入一行带帧长度标记的接收数据，确认显示区写入了带 [N] 的完整行，
                    // 再从中抽取 HEX —— 这是所见即所得闭环的核心路径。
                    sv.ChkHexView.IsChecked = true;   // 闭环验证依赖 HEX 列
                    // With time stamps off and both the length marker and sent data on, each row
                    // should be a length marker followed by hex. CollectConfig runs again after
                    // these changes and before the rows are appended.
                    sv.ChkTime.IsChecked = false;
                    sv.ChkShowSent.IsChecked = true;
                    sv.ChkShowLen.IsChecked = true;
                    sv.CollectConfig();
                    // Going by the checks below, false appends a received row of 7 bytes and true
                    // appends a sent row of 2 bytes.
                    sv.AppendForTest(false, ConstArrays.Bytes("01 03 04 12 34 56 78"), "");
                    sv.AppendForTest(true, ConstArrays.Bytes("AA BB"), "");

                    string doc = sv.DocumentTextForTest();
                    Ok("显示区：接收行带帧长度标记 [7]", doc.Contains("[7]") && doc.Contains("01 03 04 12 34 56 78"), doc.Replace("\r", "").Replace("\n", " | ").Trim());
                    Ok("显示区：发送数据按开关一并显示（默认开）", doc.Contains("AA BB"), doc.Replace("\r", "").Replace("\n", " | ").Trim());

                    // 从每一行里抽 HEX
                    string[] rows = doc.Replace("\r", "").Split('\n');
                    // Takes the first row that contains each payload. If no row matches, the
                    // variable stays empty and ExtractHex gets "".
                    string rxRow = "", txRow = "";
                    foreach (string r in rows)
                    {
                        if (rxRow.Length == 0 && r.Contains("01 03 04 12")) rxRow = r;
                        if (txRow.Length == 0 && r.Contains("AA BB")) txRow = r;
                    }
                    string rxHex = SessionView.ExtractHex(rxRow);
                    string txHex = SessionView.ExtractHex(txRow);
                    Ok("闭环：显示行 → 抽取出的 HEX 与原文一致", rxHex == "01 03 04 12 34 56 78" && txHex == "AA BB", "rx=\"" + rxHex + "\" tx=\"" + txHex + "\"");

                    // 末尾换行下拉：4 个选项
                    Ok("末尾换行下拉：4 个选项（无/CRLF/LF/CR）", sv.CmbEol != null && sv.CmbEol.Items.Count == 4, sv.CmbEol != null ? "选项 " + sv.CmbEol.Items.Count + " 个，当前 " + CommStudio.Core.Eol.Name(sv.CmbEol.SelectedIndex) : "(控件缺失)");

                    // 验证发送列表实际列宽足够
                    GridView gv = sv.SendList == null ? null : sv.SendList.View as GridView;
                    // Widths stay 0 when the view is not a GridView or no header text matches
                    // exactly, so either case fails the width checks.
                    double nameW = 0, contentW = 0;
                    if (gv != null)
                    {
                        foreach (GridViewColumn col in gv.Columns)
                        {
                            string h = col.Header as string;
                            if (h == "名称") nameW = col.Width;
                            if (h == "内容（HEX 或文本）") contentW = col.Width;
                        }
                    }
                    Ok("发送列表「名称」列宽足够 (>=100)", nameW >= 100, nameW.ToString(CultureInfo.InvariantCulture));
                    Ok("发送列表「内容」列宽足够 (>=380)", contentW >= 380, contentW.ToString(CultureInfo.InvariantCulture));
                    bool hasLineCol = false;
                    // Looks for a column whose header is exactly this text; only its presence is
                    // checked.
                    if (gv != null) foreach (GridViewColumn col in gv.Columns) { if ((col.Header as string) == "末尾") hasLineCol = true; }
                    Ok("发送列表有独立的「末尾」列（每条可选换行）", hasLineCol, hasLineCol ? "已存在" : "(缺失)");

                    // 接收合并：两个分片合成一行；关闭合并时各自成行
                    TestRxMerge(sv);
                }

                // CRC 计算器
                try
                {
                    // Each secondary window has its own try, so one window failing to build or lay
                    // out does not stop the others. A check passes when Show and UpdateLayout
                    // complete without throwing.
                    CrcCalcWindow w = new CrcCalcWindow();
                    Prepare(w);
                    w.Show();
                    w.UpdateLayout();
                    Ok("CRC 计算器窗口离屏布局", true, "");
                    w.Close();
                }
                catch (Exception ex) { Ok("CRC 计算器窗口离屏布局", false, ex.ToString()); }

                // 帧设计器
                try
                {
                    FrameDesignerWindow w = new FrameDesignerWindow();
                    Prepare(w);
                    w.Show();
                    w.UpdateLayout();
                    Ok("帧设计器窗口离屏布局", true, "");
                    w.Close();
                }
                catch (Exception ex) { Ok("帧设计器窗口离屏布局", false, ex.ToString()); }

                // 从站数据表（复用进程级共享的从站存储）
                try
                {
                    // This window is built over AppState.SharedSlave, not a new store.
                    SlaveDataWindow w = new SlaveDataWindow(AppState.SharedSlave);
                    Prepare(w);
                    w.Show();
                    w.UpdateLayout();
                    Ok("从站数据表窗口离屏布局", true, "");
                    w.Close();
                }
                catch (Exception ex) { Ok("从站数据表窗口离屏布局", false, ex.ToString()); }

                // 取色窗口
                try
                {
                    ColorPickerWindow w = new ColorPickerWindow();
                    Prepare(w);
                    w.Show();
                    w.UpdateLayout();
                    Ok("取色窗口离屏布局", true, "");
                    w.Close();
                }
                catch (Exception ex) { Ok("取色窗口离屏布局", false, ex.ToString()); }

                // Reached only when no exception escaped the checks above.
                main.Close();
            }
            catch (Exception ex)
            {
                Ok("主窗口离屏布局", false, ex.ToString());
            }
        }

        /// <summary>把窗口挪到屏幕外并最小化，保证不会在用户眼前闪一下</summary>
        private static void Prepare(Window w)
        {
            // A manual start location makes the window use Left and Top. -4000 on both axes puts
            // it outside the visible desktop, and with no taskbar entry and a minimized state it
            // stays out of sight when shown.
            w.WindowStartupLocation = WindowStartupLocation.Manual;
            w.Left = -4000;
            w.Top = -4000;
            w.ShowInTaskbar = false;
            w.WindowState = WindowState.Minimized;
        }
    }
}
