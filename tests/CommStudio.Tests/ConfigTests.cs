/*
 * Tests config persistence and the JVal JSON reader and writer. ConfigTests points XDG_CONFIG_HOME
 * at a fresh temporary directory and enables saving in its constructor, then restores both and
 * deletes the directory in Dispose, so each test touches only its own file. One test saves a
 * populated AppConfig and compares the reloaded copy, and another checks that unreadable or
 * missing files load the default. JsonTests covers parse errors, escaping, key order and
 * culture-independent numbers.
 */
using System;
using System.Globalization;
using System.IO;
using CommStudio.Core;
using Xunit;

namespace CommStudio.Tests
{
    // 改动 XDG_CONFIG_HOME 与 AppConfig.SuppressSave，必须与其他配置测试串行
    [Collection("AppConfig")]
    public class ConfigTests : IDisposable
    {
        /// <summary>
        /// The field initializers capture the old values before the constructor body changes them.
        /// </summary>
        private readonly string _oldXdg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        private readonly bool _oldSuppress = AppConfig.SuppressSave;
        /// <summary>
        /// Format "N" gives 32 hex digits without dashes, so each test instance gets its own
        /// directory.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "cs-cfg-" + Guid.NewGuid().ToString("N"));

        public ConfigTests()
        {
            Directory.CreateDirectory(_dir);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _dir);
            // SuppressSave is forced off so Save really writes; Dispose puts back the captured
            // value.
            AppConfig.SuppressSave = false;
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _oldXdg);
            AppConfig.SuppressSave = _oldSuppress;
            // Cleanup errors are swallowed so they cannot fail a test that already passed.
            try { Directory.Delete(_dir, true); } catch { }
        }

        [Fact]
        public void SaveThenLoad_GivesEqualConfig()
        {
            Assert.StartsWith(_dir, AppConfig.FilePath);   // 确认写的是临时目录
            FrameTemplate tpl = FrameTemplate.Sample();
            tpl.Name = "改名的模板";
            // Every CRC parameter differs from a zero or false default, so a field dropped on save
            // or load would show up.
            CrcSpec crc = new CrcSpec { Name = "我的CRC", Width = 16, Poly = 0x1021, Init = 0x1D0F, XorOut = 0xFFFF, RefIn = false, RefOut = true };
            // MbTid 65535 is the top of the ushort range.
            SessionConfig s = new SessionConfig { Kind = "TcpClient", Name = "会话一", Host = "plc.local", Port = 502, SendEol = 2, MbTid = 65535 };
            s.SendItems.Add(new SendItem { Name = "读", Text = "01 03 00 00 00 02", IntervalText = "200", EolIndex = 1 });
            // The quote in the text and HexMode false exercise string escaping and a non-default
            // bool.
            s.SendItems.Add(new SendItem { Name = "文本", Text = "AT\"x\"", HexMode = false, IntervalText = "1500" });
            AppConfig cfg = new AppConfig();
            cfg.Templates.Add(tpl);
            cfg.CustomCrcs.Add(crc);
            cfg.Sessions.Add(s);
            cfg.History.Add("01 02");
            // CR LF and Chinese characters in the history exercise escaping and non-ASCII text.
            cfg.History.Add("你好\r\n");
            cfg.Save();

            AppConfig back = AppConfig.Load();
            // Comparing the serialized text checks every field ToJson writes, and in the same
            // order.
            Assert.Equal(cfg.ToJson().ToText(), back.ToJson().ToText());
            // 再直接核对关键值，防止 ToJson 本身漏写
            Assert.Equal("改名的模板", back.Templates[0].Name);
            // The sample template has five fields, with its CRC check in the fifth.
            Assert.Equal(5, back.Templates[0].Fields.Count);
            Assert.Equal("CRC-16/MODBUS", back.Templates[0].Fields[4].Check.Crc.Name);
            CrcSpec c = back.CustomCrcs[0];
            Assert.Equal(new object[] { "我的CRC", 16, 0x1021UL, 0x1D0FUL, 0xFFFFUL, false, true },
                new object[] { c.Name, c.Width, c.Poly, c.Init, c.XorOut, c.RefIn, c.RefOut });
            SessionConfig b = back.Sessions[0];
            Assert.Equal(new object[] { "TcpClient", "会话一", "plc.local", 502, 2, (ushort)65535 },
                new object[] { b.Kind, b.Name, b.Host, b.Port, b.SendEol, b.MbTid });
            Assert.Equal(2, b.SendItems.Count);
            Assert.Equal("AT\"x\"", b.SendItems[1].Text);
            Assert.Equal(new[] { "01 02", "你好\r\n" }, back.History);
        }

        [Theory]
        [InlineData("{\"templates\": [")]       // 文件被截断：Parse 抛异常
        [InlineData("[1, 2]")]                  // 合法 JSON 但不是对象
        [InlineData(null)]                      // 首次启动：还没有配置文件
        public void MalformedFile_LoadsDefault(string text)
        {
            // The directory is created so the write can succeed; in the null case nothing is
            // written, so no file exists.
            Directory.CreateDirectory(AppConfig.Dir);
            if (text != null) File.WriteAllText(AppConfig.FilePath, text);
            AppConfig cfg = AppConfig.Load();
            // The default config holds exactly one sample template and no sessions.
            Assert.Single(cfg.Templates);
            Assert.Equal(FrameTemplate.Sample().Name, cfg.Templates[0].Name);
            Assert.Empty(cfg.Sessions);
        }
    }

    public class JsonTests
    {
        [Theory]
        [InlineData("")]
        [InlineData("{")]
        [InlineData("{\"a\":1,}")]
        [InlineData("{a:1}")]
        [InlineData("[1 2]")]
        [InlineData("[1,]")]
        [InlineData("\"abc")]
        [InlineData("\"\\x\"")]
        [InlineData("\"\\u12\"")]
        [InlineData("tru")]
        [InlineData("+1")]
        [InlineData("1 2")]
        public void Parse_Malformed_Throws(string text)
        {
            // The inputs cover empty text, an unclosed object, a trailing comma, an unquoted key,
            // a missing comma, an unterminated string, bad and short escapes, a truncated literal,
            // a leading plus and a second value after the first. Each must raise FormatException
            // specifically.
            Assert.Throws<FormatException>(() => JVal.Parse(text));
        }

        [Fact]
        public void Escapes_Chinese_AndOrder_RoundTrip()
        {
            string s = "引号\" 斜杠\\ 换行\n 回车\r 制表\t 控制\u0001 中文";
            JVal o = JVal.Obj();
            o.Set("z", JVal.Of(s));
            o.Set("a", JVal.Of(1L));
            // Setting "z" again keeps its first position, so "z" still precedes "a" in the output.
            o.Set("z", JVal.Of(s));                     // 同名替换，位置不变
            string text = o.ToText();
            Assert.Contains("中文", text);               // 中文原样写出
            Assert.True(text.IndexOf("\"z\"", StringComparison.Ordinal) < text.IndexOf("\"a\"", StringComparison.Ordinal));
            Assert.Equal(s, JVal.Parse(text).Str("z", null));
            // 写出的是标准 JSON 转义（别的读取方也能读）
            Assert.Equal("\"q\\\" b\\\\ n\\n r\\r t\\t c\\u0001 中\"", JVal.Of("q\" b\\ n\n r\r t\t c\u0001 中").ToText());
            Assert.Equal("中A/", JVal.Parse("\"\\u4e2d\\u0041\\/\"").S);
        }

        [Fact]
        public void Numbers_InvariantCulture_AndTypedGetters()
        {
            CultureInfo old = CultureInfo.CurrentCulture;
            // de-DE uses a comma as the decimal separator, so culture-dependent formatting would
            // write "2,5".
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");   // 小数点是逗号的区域
            try
            {
                Assert.Equal("2.5", JVal.Of(2.5).ToText());
                JVal o = JVal.Parse("{\"n\": -12, \"d\": 1.5e3, \"s\": \"7\", \"b\": true}");
                Assert.Equal(-12, o.Int("n", 0));
                // Int accepts the exponent form 1.5e3 and returns 1500.
                Assert.Equal(1500, o.Int("d", 0));
                // 缺失或类型不符时返回默认值
                Assert.Equal(9, o.Int("s", 9));
                Assert.Equal("x", o.Str("n", "x"));
                Assert.False(o.Bool("n", false));
                Assert.True(o.Bool("b", false));
                Assert.Null(o.Get("none"));
                Assert.Equal(5, o.Int("none", 5));
            }
            finally { CultureInfo.CurrentCulture = old; }
        }
    }
}
