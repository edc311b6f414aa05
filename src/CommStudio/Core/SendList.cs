/*
 * Holds the rows of a send list and converts them to and from JSON. SendItem keeps one row's text,
 * encoding mode, interval text, line-ending choice and due time, and it raises PropertyChanged for
 * Enabled and SentCount. SendListIo writes each row to a JSON object inside an array and rebuilds
 * rows with looping switched off. Eol appends the chosen line ending to an already-encoded byte
 * body.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;

namespace CommStudio.Core
{
    /// <summary>发送列表的一行：勾选「循环」后按自己的间隔定时发送。</summary>
    public sealed class SendItem : INotifyPropertyChanged
    {
        private bool _enabled;
        private long _sentCount;

        public event PropertyChangedEventHandler PropertyChanged;

        public string Name { get; set; } = "";
        public string Text { get; set; } = "";
        public bool HexMode { get; set; } = true;
        public string IntervalText { get; set; } = "1000";
        /// <summary>结尾：0 无 / 1 CRLF / 2 LF / 3 CR，见 <see cref="Eol"/>。</summary>
        public int EolIndex { get; set; }
        /// <summary>下次到期时刻；MinValue 表示下一 tick 立即发送。</summary>
        public DateTime NextDue { get; set; } = DateTime.MinValue;

        /// <summary>发送间隔（毫秒）：非数字按 1000，最小 10。</summary>
        public int Interval
        {
            get
            {
                int v;
                // Non-numeric or empty text falls back to 1000; "5" and "-3" both read as 10, and
                // "250" reads as 250.
                if (!int.TryParse(IntervalText, NumberStyles.Integer, CultureInfo.InvariantCulture, out v)) return 1000;
                return v < 10 ? 10 : v;
            }
            // The setter stores text without clamping, so setting 3 stores "3" and the getter
            // still reads 10.
            set { IntervalText = value.ToString(CultureInfo.InvariantCulture); }
        }

        /// <summary>循环发送；勾选即到期，下一 tick 就发。</summary>
        public bool Enabled
        {
            get { return _enabled; }
            set
            {
                // NextDue is reset before the equality check, so ticking an already enabled row
                // still makes it due at once.
                if (value) NextDue = DateTime.MinValue;
                // No event is raised when the value is unchanged.
                if (_enabled == value) return;
                _enabled = value;
                Changed("Enabled");
            }
        }

        public long SentCount
        {
            get { return _sentCount; }
            // This setter raises the event even when the count does not change.
            set { _sentCount = value; Changed("SentCount"); }
        }

        private void Changed(string name)
        {
            // The handler is copied to a local first, so an unsubscribe between the null check and
            // the call cannot leave a null handler.
            PropertyChangedEventHandler h = PropertyChanged;
            if (h != null) h(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>复制内容（名称、内容、HEX、间隔、结尾），不复制循环状态与计数。</summary>
        public SendItem Clone()
        {
            // NextDue, Enabled and SentCount keep their defaults on the copy.
            return new SendItem { Name = Name, Text = Text, HexMode = HexMode, IntervalText = IntervalText, EolIndex = EolIndex };
        }
    }

    /// <summary>发送列表与 JSON 互转（会话配置、导入/导出共用）。</summary>
    public static class SendListIo
    {
        public static JVal ToJson(IEnumerable<SendItem> items)
        {
            JVal arr = JVal.Arr();
            foreach (SendItem it in items)
            {
                JVal o = JVal.Obj();
                o.Set("name", JVal.Of(it.Name));
                o.Set("text", JVal.Of(it.Text));
                o.Set("hex", JVal.Of(it.HexMode));
                // The clamped Interval is saved rather than IntervalText, so text "abc" is stored
                // as 1000.
                o.Set("interval", JVal.Of(it.Interval));
                o.Set("eol", JVal.Of(it.EolIndex));
                arr.Add(o);
            }
            return arr;
        }

        /// <summary>恢复出来的项一律不循环，免得一打开就自动发送。</summary>
        public static List<SendItem> FromJson(JVal arr)
        {
            List<SendItem> list = new List<SendItem>();
            // Null or non-array input yields an empty list instead of throwing.
            if (arr == null || arr.Type != JVal.Kind.Arr) return list;
            foreach (JVal o in arr.Items)
            {
                list.Add(new SendItem
                {
                    Name = o.Str("name", ""),
                    Text = o.Str("text", ""),
                    HexMode = o.Bool("hex", true),
                    Interval = (int)o.Int("interval", 1000),
                    EolIndex = (int)o.Int("eol", 0)
                });
            }
            return list;
        }
    }

    /// <summary>发送末尾追加的换行（在追加校验之前）。</summary>
    public static class Eol
    {
        public static byte[] Apply(byte[] body, int mode)
        {
            byte[] tail;
            switch (mode)
            {
                case 1: tail = ConstArrays.Bytes("0D 0A"); break;
                case 2: tail = ConstArrays.Bytes("0A"); break;
                case 3: tail = ConstArrays.Bytes("0D"); break;
                // Mode 0 and unknown modes return the same array instance, not a copy.
                default: return body;
            }
            // Body 41 42 with mode 1 gives 41 42 0D 0A.
            byte[] r = new byte[body.Length + tail.Length];
            Array.Copy(body, r, body.Length);
            Array.Copy(tail, 0, r, body.Length, tail.Length);
            return r;
        }

        public static string Name(int mode)
        {
            switch (mode)
            {
                case 1: return "CRLF (0D 0A)";
                case 2: return "LF (0A)";
                case 3: return "CR (0D)";
                default: return "无";
            }
        }
    }
}
