/*
 * Tests the send-list model: JSON export and import of SendItem lists, parsing of the interval
 * text, and the property-change notifications the grid relies on while items tick. It also checks
 * line-ending modes and that the line ending comes before an appended CRC. All checks are
 * in-memory calls with no links or timers.
 */
using System;
using System.Collections.Generic;
using CommStudio.Core;
using Xunit;

namespace CommStudio.Tests
{
    public class SendListTests
    {
        [Fact]
        public void Items_RoundTrip_ThroughJsonText()
        {
            List<SendItem> items = new List<SendItem>
            {
                new SendItem { Name = "读状态", Text = "01 03 00 00 00 02", HexMode = true, IntervalText = "200", EolIndex = 1, Enabled = true },
                new SendItem { Name = "文本", Text = "AT+\"你好\"", HexMode = false, IntervalText = "1500", EolIndex = 3 }
            };
            // 与导出/导入相同：ToJson → 文本 → Parse → FromJson
            List<SendItem> back = SendListIo.FromJson(JVal.Parse(SendListIo.ToJson(items).ToText()));
            Assert.Equal(2, back.Count);
            for (int i = 0; i < 2; i++)
            {
                Assert.Equal(items[i].Name, back[i].Name);
                Assert.Equal(items[i].Text, back[i].Text);
                Assert.Equal(items[i].HexMode, back[i].HexMode);
                Assert.Equal(items[i].Interval, back[i].Interval);
                Assert.Equal(items[i].EolIndex, back[i].EolIndex);
                Assert.False(back[i].Enabled);          // 恢复后不自动循环
            }
        }

        [Fact]
        public void FromJson_NullOrNotArray_Empty()
        {
            // A null value, or a JSON object instead of an array, gives an empty list rather than
            // an error.
            Assert.Empty(SendListIo.FromJson(null));
            Assert.Empty(SendListIo.FromJson(JVal.Obj()));
        }

        [Theory]
        [InlineData("abc", 1000)]
        [InlineData("", 1000)]
        [InlineData("5", 10)]
        [InlineData("-1", 10)]
        [InlineData("10", 10)]
        [InlineData("250", 250)]
        public void Interval_FallbackAndFloor(string text, int want)
        {
            // Text that fails to parse, including an empty string, falls back to 1000. Parsed
            // values below 10, negatives included, are raised to 10.
            Assert.Equal(want, new SendItem { IntervalText = text }.Interval);
        }

        [Fact]
        public void Ticking_MakesDue_AndNotifies()
        {
            SendItem it = new SendItem { NextDue = DateTime.Now.AddHours(1) };
            List<string> names = new List<string>();
            it.PropertyChanged += (s, e) => names.Add(e.PropertyName);
            // Enabling resets NextDue to DateTime.MinValue so the item is due on the next tick.
            // The recorded names show that this NextDue change raises no notification of its own.
            it.Enabled = true;
            Assert.Equal(DateTime.MinValue, it.NextDue);     // 下一 tick 立即发送
            it.SentCount += 1;
            Assert.Equal(new[] { "Enabled", "SentCount" }, names);   // 表格的勾选框与计数靠它刷新
        }

        [Theory]
        [InlineData(0, "41 54", "41 54", "无")]
        [InlineData(1, "41 54", "41 54 0D 0A", "CRLF (0D 0A)")]
        [InlineData(2, "41 54", "41 54 0A", "LF (0A)")]
        [InlineData(3, "41 54", "41 54 0D", "CR (0D)")]
        [InlineData(99, "41 54", "41 54", "无")]
        [InlineData(1, "", "0D 0A", "CRLF (0D 0A)")]
        public void Eol_Modes(int mode, string body, string want, string name)
        {
            // Mode 99 is out of range and behaves like 0, appending nothing. An empty body still
            // gets its line ending.
            Assert.Equal(want, ByteUtil.ToHex(Eol.Apply(ByteUtil.ParseHex(body), mode)));
            Assert.Equal(name, Eol.Name(mode));
        }

        [Fact]
        public void Eol_ComesBeforeAppendedCrc()
        {
            // 仿 SessionView.BuildSendBytes：先 Eol.Apply，再 ApplyAppendCheck
            CheckSpec ck = new CheckSpec { Kind = CheckKind.Crc16, Crc = CrcPresets.Modbus };
            byte[] body = Eol.Apply(ByteUtil.ParseHex("01 03 00 00 00 02"), 1);
            // The check is computed over the body after CRLF is already appended, and the result
            // goes after it.
            byte[] pad = ck.Compute(body, 0, body.Length);
            byte[] data = new byte[body.Length + pad.Length];
            Array.Copy(body, data, body.Length);
            Array.Copy(pad, 0, data, body.Length, pad.Length);
            // CRC16/MODBUS 覆盖 body+CRLF = 97 90（只算 body 则是 C4 0B）
            Assert.Equal("01 03 00 00 00 02 0D 0A 97 90", ByteUtil.ToHex(data));
        }
    }
}
