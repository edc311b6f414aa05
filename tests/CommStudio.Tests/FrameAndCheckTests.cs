/*
 * Tests the frame codec, the CRC and check calculators, and hex and escaped-text input. Tpl builds
 * a six-field template: a constant header, a 2-byte big-endian length adjusted by +1, an address,
 * a 2-byte little-endian sequence, variable data, and an 8-bit sum that skips the header. Several
 * tests encode and decode with this template, and Val reads a decoded field's text by name. Encode
 * advances the template's Seq on every call. The CRC tests compare presets and custom parameters
 * against check values over ASCII "123456789". AppendCheckTests join the "AppConfig" collection
 * because CheckFactory.All reads application config.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CommStudio.Core;
using Xunit;

namespace CommStudio.Tests
{
    /// <summary>报文组帧/解析、校验计算器、HEX 与文本输入</summary>
    public class FrameAndCheckTests
    {
        /// <summary>
        /// The ASCII bytes 31 to 39 serve as the standard CRC check input.
        /// </summary>
        static readonly byte[] Std = Encoding.ASCII.GetBytes("123456789");

        // AA 55 | 长度(2,大端,补偿+1) | 地址(1) | 序号(2,小端) | 数据(变长) | 累加和8(跳过帧头)
        static FrameTemplate Tpl()
        {
            var t = new FrameTemplate();
            t.Fields.Add(new FrameField { Name = "头", Kind = FieldKind.Const, ConstHex = "AA 55" });
            t.Fields.Add(new FrameField { Name = "长度", Kind = FieldKind.Length, Size = 2, LengthAdjust = 1 });
            t.Fields.Add(new FrameField { Name = "地址", Kind = FieldKind.Addr });
            t.Fields.Add(new FrameField { Name = "序号", Kind = FieldKind.Seq, Size = 2, BigEndian = false });
            t.Fields.Add(new FrameField { Name = "数据", Kind = FieldKind.Data });
            var ck = new FrameField { Name = "校验", Kind = FieldKind.Check, CheckSkipBytes = 2 };
            ck.Check.Kind = CheckKind.Sum8;
            t.Fields.Add(ck);
            return t;
        }

        static string Val(FrameParseResult r, string name)
        {
            // First throws when no field has that name, which fails the test.
            return r.Values.First(v => v.Name == name).Text;
        }

        [Fact]
        public void Encode_SeqCountsUp_DecodeReadsFieldsBack()
        {
            var t = Tpl();
            // 同 FrameView.GatherValues：常量与校验字段不进字典
            var v = new Dictionary<string, string> { { "长度", "" }, { "地址", "0x10" }, { "序号", "" }, { "数据", "01 02 03" } };
            string err;
            // The length is the data length plus LengthAdjust, 3 + 1 = 4, and sequence 0 is
            // written little-endian as 00 00. The sum skips AA 55: 00+04+10+00+00+01+02+03 = 0x1A.
            Assert.Equal("AA 55 00 04 10 00 00 01 02 03 1A", ByteUtil.ToHex(FrameCodec.Encode(t, v, out err)));
            byte[] f = FrameCodec.Encode(t, v, out err);
            Assert.Equal("", err);
            // 第二帧序号为 1，校验 04+10+01+01+02+03 = 1B
            Assert.Equal("AA 55 00 04 10 01 00 01 02 03 1B", ByteUtil.ToHex(f));
            // The two Encode calls have raised Seq from 0 to 2.
            Assert.Equal(2u, t.Seq);

            FrameParseResult r = FrameCodec.Decode(t, f);
            Assert.True(r.Ok, r.Error);
            // Display shows numbers in decimal, so address 0x10 appears as 16.
            Assert.Equal("16", r.Values.First(x => x.Name == "地址").Display);
            Assert.Equal("1", r.Values.First(x => x.Name == "序号").Display);
            Assert.Equal("01 02 03", Val(r, "数据"));
            // The last decoded value is the check field.
            Assert.True(r.Values.Last().CheckOk);
        }

        [Fact]
        public void SampleTemplate_EncodedFrameDecodes()
        {
            // 报文页「组帧」：Encode 后立即 Decode 展示；长度字段 = 命令+数据+CRC16 = 5
            FrameTemplate t = FrameTemplate.Sample();
            var v = new Dictionary<string, string> { { "长度", "" }, { "命令", "0x03" }, { "数据", "11 22" } };
            string err;
            byte[] f = FrameCodec.Encode(t, v, out err);
            Assert.Equal("EB 90 05 03 11 22 AB 98", ByteUtil.ToHex(f));
            FrameParseResult r = FrameCodec.Decode(t, f);
            Assert.True(r.Ok, r.Error);
            Assert.Equal("11 22", Val(r, "数据"));

            // 数据框里不是合法十六进制：报错，不发空数据区
            v["数据"] = "11 2G";
            // A failed encode returns an empty array rather than null, with the reason in err.
            Assert.Empty(FrameCodec.Encode(t, v, out err));
            Assert.Contains("不是合法十六进制", err);
        }

        [Fact]
        public void NumberFieldsWiderThan4Bytes_EncodeAndDecodeWhole()
        {
            var t = new FrameTemplate();
            t.Fields.Add(new FrameField { Name = "地址", Kind = FieldKind.Addr, Size = 6 });
            string err;
            // 0x01020304 is written big-endian into 6 bytes, padded with zeros on the high side.
            Assert.Equal("00 00 01 02 03 04", ByteUtil.ToHex(FrameCodec.Encode(t, new Dictionary<string, string> { { "地址", "0x01020304" } }, out err)));
            FrameParseResult r = FrameCodec.Decode(t, ByteUtil.ParseHex("01 00 00 00 00 05"));
            // 01 00 00 00 00 05 is 2^40 + 5 = 1099511627781, so the whole 6 bytes are decoded as
            // one 64-bit number.
            Assert.Equal("1099511627781", r.Values[0].Display);
        }

        [Fact]
        public void NoLengthField_DataSizeFromTrailingFixedFields()
        {
            var t = new FrameTemplate();
            t.Fields.Add(new FrameField { Name = "头", Kind = FieldKind.Const, ConstHex = "7E" });
            t.Fields.Add(new FrameField { Name = "数据", Kind = FieldKind.Data });
            var ck = new FrameField { Name = "校验", Kind = FieldKind.Check };
            ck.Check.Kind = CheckKind.Xor8;
            t.Fields.Add(ck);
            t.Fields.Add(new FrameField { Name = "尾", Kind = FieldKind.Const, ConstHex = "0D" });
            string err;
            // Without a length field, the data size is the frame length minus the fixed fields: 6
            // - 3 = 3.
            byte[] f = FrameCodec.Encode(t, new Dictionary<string, string> { { "数据", "01 02 03" } }, out err);
            // Xor8 with no skip includes the header: 7E^01^02^03 = 7E.
            Assert.Equal("7E 01 02 03 7E 0D", ByteUtil.ToHex(f));
            FrameParseResult r = FrameCodec.Decode(t, f);
            Assert.True(r.Ok, r.Error);
            Assert.Equal("01 02 03", Val(r, "数据"));
        }

        [Theory]
        [InlineData("AA 55 00 04 10 01 00 01 02 03 1C", "校验不符")]
        [InlineData("AB 55 00 04 10 01 00 01 02 03 1B", "常量不匹配")]
        [InlineData("AA", "数据太短")]
        [InlineData("AA 55 00 09 10 00 00 01", "数据区需要 8 字节")]
        [InlineData("AA 55 00 00 10 00 00 00", "为负")]
        public void Decode_ReportsErrors(string hex, string err)
        {
            // The cases are: check byte 1C where 1B is computed, first byte AB, a single byte,
            // length 9 needing 8 data bytes with only 1 present, and length 0 giving a data size
            // of -1.
            FrameParseResult r = FrameCodec.Decode(Tpl(), ByteUtil.ParseHex(hex));
            Assert.False(r.Ok);
            Assert.Contains(err, r.Error);
        }

        [Theory]
        [InlineData("01 02 03", "1", "定长 2 字节，实际 3")]
        [InlineData("01 0G", "1", "实际 0")]
        [InlineData("01 02", "zz", "不是合法数字")]
        public void Encode_WrongFixedDataOrBadNumber_Fails(string data, string cmd, string err)
        {
            var t = new FrameTemplate();
            t.Fields.Add(new FrameField { Name = "命令", Kind = FieldKind.Cmd });
            t.Fields.Add(new FrameField { Name = "数据", Kind = FieldKind.Data, DataVariable = false, Size = 2 });
            string e;
            byte[] f = FrameCodec.Encode(t, new Dictionary<string, string> { { "命令", cmd }, { "数据", data } }, out e);
            // The data field is fixed at 2 bytes, and each failure yields an empty frame plus a
            // message.
            Assert.Empty(f);
            Assert.Contains(err, e);
        }

        // 标准 CRC 目录（reveng）对 "123456789" 的校验值
        [Theory]
        [InlineData("CRC-8", 0xF4UL)]
        [InlineData("CRC-8/MAXIM(DS18B20)", 0xA1UL)]
        [InlineData("CRC-8/ITU", 0xA1UL)]
        [InlineData("CRC-8/EBU", 0x97UL)]
        [InlineData("CRC-16/MODBUS", 0x4B37UL)]
        [InlineData("CRC-16/IBM(ARC)", 0xBB3DUL)]
        [InlineData("CRC-16/USB", 0xB4C8UL)]
        [InlineData("CRC-16/MAXIM", 0x44C2UL)]
        [InlineData("CRC-16/CCITT-FALSE", 0x29B1UL)]
        [InlineData("CRC-16/X25", 0x906EUL)]
        [InlineData("CRC-16/XMODEM", 0x31C3UL)]
        [InlineData("CRC-16/KERMIT", 0x2189UL)]
        [InlineData("CRC-16/DNP", 0xEA82UL)]
        [InlineData("CRC-16/EN-13757", 0xC2B7UL)]
        [InlineData("CRC-16/T10-DIF", 0xD0DBUL)]
        [InlineData("CRC-32(ISO/IEC)", 0xCBF43926UL)]
        [InlineData("CRC-32/JAMCRC", 0x340BC6D9UL)]
        [InlineData("CRC-32/MPEG-2", 0x0376E6E7UL)]
        [InlineData("CRC-32/BZIP2", 0xFC891918UL)]
        [InlineData("CRC-32/POSIX(CKSUM)", 0x765E7680UL)]
        [InlineData("CRC-32C(ISCSI)", 0xE3069283UL)]
        [InlineData("CRC-32D(BASE91)", 0x87315576UL)]
        [InlineData("CRC-32/AUTOSAR", 0x1697D06AUL)]
        [InlineData("CRC-32/Q(AIXM)", 0x3010BF7FUL)]
        public void Presets_MatchStandardCheckValues(string name, ulong check)
        {
            // 同 RunSelfCheck：直接遍历预置表，比对 Expected；按名取到的副本也带着 Expected
            CrcSpec s = CrcPresets.All.First(p => p.Name == name);
            Assert.Equal(check, s.Expected);
            // Each preset carries its check value, which must match both Expected and a fresh
            // computation.
            Assert.Equal(check, s.Compute(Std));
            Assert.Equal(check, CrcPresets.ExpectedOf(CrcPresets.Find(name)));
        }

        // 计算器 CurrentSpec 的拼法：宽度/多项式/初值/结果异或/输入输出反射
        [Theory]
        [InlineData(8, 0x9BUL, 0xFFUL, 0x0UL, false, false, 0xDAUL)]             // CRC-8/CDMA2000
        [InlineData(8, 0x39UL, 0x0UL, 0x0UL, true, true, 0x15UL)]                // CRC-8/DARC
        [InlineData(16, 0x1021UL, 0xFFFFUL, 0xFFFFUL, false, false, 0xD64EUL)]   // CRC-16/GENIBUS
        [InlineData(16, 0x1021UL, 0xFFFFUL, 0x0UL, true, true, 0x6F91UL)]        // CRC-16/MCRF4XX
        [InlineData(32, 0xAFUL, 0x0UL, 0x0UL, false, false, 0xBD0BE338UL)]       // CRC-32/XFER
        [InlineData(32, 0x8001801BUL, 0x0UL, 0x0UL, true, true, 0x6EC2EDC4UL)]   // CRC-32/CD-ROM-EDC
        public void CustomSpec_ComputesFromParameters(int w, ulong poly, ulong init, ulong xo, bool ri, bool ro, ulong check)
        {
            var s = new CrcSpec { Name = "自定义", Width = w, Poly = poly, Init = init, XorOut = xo, RefIn = ri, RefOut = ro };
            // This uses the overload that takes an offset and a length over the whole input.
            Assert.Equal(check, s.Compute(Std, 0, Std.Length));
        }

        [Theory]
        [InlineData("CRC-8", true, "F4")]
        [InlineData("CRC-16/MODBUS", false, "37 4B")]
        [InlineData("CRC-16/MODBUS", true, "4B 37")]
        [InlineData("CRC-32(ISO/IEC)", false, "26 39 F4 CB")]
        [InlineData("CRC-32(ISO/IEC)", true, "CB F4 39 26")]
        public void ComputeBytes_ByteOrder(string name, bool big, string hex)
        {
            // False gives low byte first, so MODBUS 0x4B37 becomes 37 4B; the 1-byte CRC-8 is
            // unaffected.
            Assert.Equal(hex, ByteUtil.ToHex(CrcPresets.Find(name).ComputeBytes(Std, 0, Std.Length, big)));
        }

        [Theory]
        [InlineData("0x01,0x02", "01 02")]
        [InlineData("aa-BB:cc;[dd]{ee}\t\r\n", "AA BB CC DD EE")]
        [InlineData("01020aFF", "01 02 0A FF")]
        [InlineData("0X7e 0x00", "7E 00")]
        [InlineData("", "")]
        [InlineData("01 0G", null)]
        [InlineData("010", null)]
        [InlineData("0x1", null)]
        [InlineData(null, null)]
        public void TryParseHex_SeparatorsAnd0x_RejectsInvalidAndOdd(string text, string want)
        {
            byte[] b;
            // Odd digit counts and a single digit after 0x are rejected, empty text parses to an
            // empty array, and null returns false.
            Assert.Equal(want != null, ByteUtil.TryParseHex(text, out b));
            if (want != null)
                Assert.Equal(want, ByteUtil.ToHex(b));
        }

        [Theory]
        [InlineData("a\\r\\n", "61 0D 0A")]
        [InlineData("\\t\\0\\\\", "09 00 5C")]
        [InlineData("\\x41\\xfF", "41 FF")]
        [InlineData("\\xG1", "78 47 31")]
        [InlineData("\\x4", "78 34")]
        [InlineData("a\\", "61 5C")]
        [InlineData("中\\n", "E4 B8 AD 0A")]
        public void FromText_Escapes(string text, string hex)
        {
            // \x needs two hex digits, otherwise the backslash is dropped and the rest is taken
            // literally, so "\xG1" gives x G 1. A trailing lone backslash is kept as 5C, and
            // Chinese text becomes its UTF-8 bytes.
            Assert.Equal(hex, ByteUtil.ToHex(ByteUtil.FromText(text, new UTF8Encoding(false))));
        }
    }

    /// <summary>追加校验：CheckFactory.All 读 AppState.Config</summary>
    [Collection("AppConfig")]
    public class AppendCheckTests
    {
        // "123456789"：和 = 0x1DD，异或 = 0x31，按字异或 = 3132^3334^3536^3738^3900 = 0x3908，LRC = 0x100-0xDD = 0x23
        [Theory]
        [InlineData("无", false, "")]
        [InlineData("累加和(8)", false, "DD")]
        [InlineData("累加和(16)", false, "DD 01")]
        [InlineData("累加和(16)", true, "01 DD")]
        [InlineData("异或(8)", false, "31")]
        [InlineData("异或(16)", true, "39 08")]
        [InlineData("异或(16)", false, "39 08")]
        [InlineData("LRC(8)", false, "23")]
        [InlineData("CRC-16/X25", true, "90 6E")]
        [InlineData("CRC-32/BZIP2", false, "18 19 89 FC")]
        public void AppendedCheck_EachKindAndByteOrder(string name, bool big, string tail)
        {
            // The check is picked by display name, and First throws if that name is missing.
            CheckSpec ck = CheckFactory.All(true).First(c => c.Name == name);
            // For the 16-bit sum this swaps DD 01 and 01 DD, while the cases expect 16-bit XOR to
            // give 39 08 in both orders.
            ck.BigEndian = big;
            byte[] body = Encoding.ASCII.GetBytes("123456789");
            // 同 SessionView.ApplyAppendCheck：SizeInBytes<=0 时原样发送
            byte[] pad = ck.SizeInBytes <= 0 ? new byte[0] : ck.Compute(body, 0, body.Length);
            Assert.Equal(tail, ByteUtil.ToHex(pad));
            // SizeInBytes must match the bytes produced, so the "无" entry gives 0 bytes and an
            // empty tail.
            Assert.Equal(pad.Length, ck.SizeInBytes);
        }
    }
}
