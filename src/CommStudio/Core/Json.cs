/*
 * Holds a minimal JSON value tree with a writer and a recursive-descent parser. Parse moves one
 * shared position index through the text by ref. ParseValue picks a branch from the first
 * non-whitespace character and recurses into objects and arrays, filling them through Set and Add.
 * ToText walks the same tree through Write, indenting two spaces per level. Numbers keep their
 * source text, so Int can recover long values exactly. The typed getters fall back to a default
 * when a member is absent or has another kind.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace CommStudio.Core
{
    /// <summary>
    /// 极简 JSON 值：配置文件、帧模板、发送列表的读写都走它。
    /// 对象成员按写入顺序保存；数字一律按 InvariantCulture 读写。
    /// </summary>
    public sealed class JVal
    {
        /// <summary>
        /// Decides which of S, Items, _b, _num and _members is meaningful for a value.
        /// </summary>
        public enum Kind
        {
            Null,
            Bool,
            Num,
            Str,
            Arr,
            Obj
        }

        /// <summary>
        /// Null is the first enum member, so a plain new JVal() is a JSON null and is written as
        /// null by the default branch of Write.
        /// </summary>
        public Kind Type;
        /// <summary>字符串值（Type == Str）。</summary>
        public string S = "";
        /// <summary>数组元素（Type == Arr）。</summary>
        public readonly List<JVal> Items = new List<JVal>();

        private bool _b;
        private string _num = "0";               // 数字保留原文，长整数不丢精度
        /// <summary>
        /// An ordered list rather than a dictionary, so output follows insertion order; lookups are
        /// linear scans.
        /// </summary>
        private readonly List<KeyValuePair<string, JVal>> _members = new List<KeyValuePair<string, JVal>>();

        public static JVal Obj() { return new JVal { Type = Kind.Obj }; }
        public static JVal Arr() { return new JVal { Type = Kind.Arr }; }
        /// <summary>
        /// A null string becomes a Null value, not an empty Str, so it is written as null.
        /// </summary>
        public static JVal Of(string s) { return s == null ? new JVal() : new JVal { Type = Kind.Str, S = s }; }
        public static JVal Of(long v) { return new JVal { Type = Kind.Num, _num = v.ToString(CultureInfo.InvariantCulture) }; }
        /// <summary>
        /// The "R" format round-trips, so the text parses back to the same double.
        /// </summary>
        public static JVal Of(double v) { return new JVal { Type = Kind.Num, _num = v.ToString("R", CultureInfo.InvariantCulture) }; }
        public static JVal Of(bool v) { return new JVal { Type = Kind.Bool, _b = v }; }

        /// <summary>设置对象成员，同名则替换（保持原位置）。</summary>
        public void Set(string name, JVal value)
        {
            // Replacing in place keeps a member's original slot, so re-setting an existing key
            // does not move it to the end of the output.
            for (int i = 0; i < _members.Count; i++)
            {
                if (_members[i].Key == name) { _members[i] = new KeyValuePair<string, JVal>(name, value); return; }
            }
            _members.Add(new KeyValuePair<string, JVal>(name, value));
        }

        /// <summary>
        /// Appends to Items whatever Type is; Write emits Items only for Arr values.
        /// </summary>
        public void Add(JVal value) { Items.Add(value); }

        /// <summary>取对象成员，没有则返回 null。</summary>
        public JVal Get(string name)
        {
            // An absent member gives C# null, while a member holding JSON null gives a JVal of
            // Kind.Null, so callers can tell the two apart.
            foreach (KeyValuePair<string, JVal> kv in _members)
            {
                if (kv.Key == name) return kv.Value;
            }
            return null;
        }

        public string Str(string name, string def)
        {
            JVal v = Get(name);
            // A present member of another kind also yields def; for example, {"port": 5} read with
            // Str("port", "x") gives "x".
            return v != null && v.Type == Kind.Str ? v.S : def;
        }

        public long Int(string name, long def)
        {
            JVal v = Get(name);
            if (v == null || v.Type != Kind.Num) return def;
            long l;
            // The integer parse comes first so long integers such as 9007199254740993 stay exact.
            // Text such as "1.5e3" takes the double path and gives 1500, and "2.9" gives 2 because
            // the cast truncates.
            if (long.TryParse(v._num, NumberStyles.Integer, CultureInfo.InvariantCulture, out l)) return l;
            return (long)double.Parse(v._num, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        public bool Bool(string name, bool def)
        {
            JVal v = Get(name);
            return v != null && v.Type == Kind.Bool ? v._b : def;
        }

        // ------------------------------------------------------------ 输出

        public string ToText()
        {
            StringBuilder sb = new StringBuilder();
            Write(sb, 0);
            return sb.ToString();
        }

        /// <summary>
        /// Containers span several lines with one member or element per line. Empty containers stay
        /// compact as [] or {}.
        /// </summary>
        private void Write(StringBuilder sb, int indent)
        {
            switch (Type)
            {
                case Kind.Bool: sb.Append(_b ? "true" : "false"); break;
                case Kind.Num: sb.Append(_num); break;
                case Kind.Str: WriteString(sb, S); break;
                case Kind.Arr:
                    if (Items.Count == 0) { sb.Append("[]"); break; }
                    sb.Append('[');
                    for (int i = 0; i < Items.Count; i++)
                    {
                        if (i > 0) sb.Append(',');
                        NewLine(sb, indent + 1);
                        Items[i].Write(sb, indent + 1);
                    }
                    NewLine(sb, indent);
                    sb.Append(']');
                    break;
                case Kind.Obj:
                    if (_members.Count == 0) { sb.Append("{}"); break; }
                    sb.Append('{');
                    for (int i = 0; i < _members.Count; i++)
                    {
                        if (i > 0) sb.Append(',');
                        // For {"a":1} at indent 0, the output is "{", a newline, two spaces, "a":
                        // 1, a newline and "}".
                        NewLine(sb, indent + 1);
                        WriteString(sb, _members[i].Key);
                        sb.Append(": ");
                        _members[i].Value.Write(sb, indent + 1);
                    }
                    NewLine(sb, indent);
                    sb.Append('}');
                    break;
                default: sb.Append("null"); break;
            }
        }

        private static void NewLine(StringBuilder sb, int indent)
        {
            // Uses Environment.NewLine, so line endings follow the platform.
            sb.Append(Environment.NewLine).Append(' ', indent * 2);
        }

        private static void WriteString(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("X4", CultureInfo.InvariantCulture));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        // ------------------------------------------------------------ 解析

        /// <summary>解析 JSON 文本；格式不对抛 FormatException。</summary>
        public static JVal Parse(string text)
        {
            // A null input throws FormatException like every other parse failure, so callers need
            // to catch only one exception type.
            if (text == null) throw new FormatException("JSON 为空");
            int pos = 0;
            JVal v = ParseValue(text, ref pos);
            SkipWs(text, ref pos);
            // Only whitespace may follow the top-level value; "1 2" fails here at position 2.
            if (pos != text.Length) throw Error("多余的内容", pos);
            return v;
        }

        private static FormatException Error(string what, int pos)
        {
            return new FormatException("JSON 格式错误: " + what + "（位置 " + pos.ToString(CultureInfo.InvariantCulture) + "）");
        }

        /// <summary>
        /// U+FEFF counts as whitespace, so text that starts with a byte order mark still parses.
        /// </summary>
        private static void SkipWs(string t, ref int pos)
        {
            while (pos < t.Length && (t[pos] == ' ' || t[pos] == '\t' || t[pos] == '\r' || t[pos] == '\n' || t[pos] == '\uFEFF')) pos++;
        }

        private static JVal ParseValue(string t, ref int pos)
        {
            SkipWs(t, ref pos);
            if (pos >= t.Length) throw Error("意外结束", pos);
            char c = t[pos];
            if (c == '{')
            {
                JVal o = Obj();
                pos++;
                SkipWs(t, ref pos);
                // The empty case is handled before the loop, because the loop demands a member
                // name; a trailing comma as in {"a":1,} therefore fails with the member-name
                // error.
                if (pos < t.Length && t[pos] == '}') { pos++; return o; }
                while (true)
                {
                    SkipWs(t, ref pos);
                    if (pos >= t.Length || t[pos] != '"') throw Error("应为成员名", pos);
                    string name = ParseString(t, ref pos);
                    SkipWs(t, ref pos);
                    if (pos >= t.Length || t[pos] != ':') throw Error("应为 ':'", pos);
                    pos++;
                    // A duplicate key goes through Set, so the later value wins but keeps the
                    // first occurrence's position.
                    o.Set(name, ParseValue(t, ref pos));
                    SkipWs(t, ref pos);
                    if (pos < t.Length && t[pos] == ',') { pos++; continue; }
                    if (pos < t.Length && t[pos] == '}') { pos++; return o; }
                    throw Error("应为 ',' 或 '}'", pos);
                }
            }
            if (c == '[')
            {
                JVal a = Arr();
                pos++;
                SkipWs(t, ref pos);
                // For a trailing comma as in [1,], ParseValue sees ']', collects no number
                // characters and throws the unrecognised-value error.
                if (pos < t.Length && t[pos] == ']') { pos++; return a; }
                while (true)
                {
                    a.Add(ParseValue(t, ref pos));
                    SkipWs(t, ref pos);
                    if (pos < t.Length && t[pos] == ',') { pos++; continue; }
                    if (pos < t.Length && t[pos] == ']') { pos++; return a; }
                    throw Error("应为 ',' 或 ']'", pos);
                }
            }
            if (c == '"') return Of(ParseString(t, ref pos));
            // The literal words are matched by ordinal comparison at the current position.
            if (Word(t, ref pos, "true")) return Of(true);
            if (Word(t, ref pos, "false")) return Of(false);
            if (Word(t, ref pos, "null")) return new JVal();
            int start = pos;
            while (pos < t.Length && "+-0123456789.eE".IndexOf(t[pos]) >= 0) pos++;
            string num = t.Substring(start, pos - start);
            double d;
            if (num.Length == 0 || num[0] == '+' || !double.TryParse(num, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                throw Error("无法识别的值", start);
            // The original text is stored, so "1.0" is written back as "1.0", not as "1".
            return new JVal { Type = Kind.Num, _num = num };
        }

        private static bool Word(string t, ref int pos, string w)
        {
            if (string.CompareOrdinal(t, pos, w, 0, w.Length) != 0) return false;
            pos += w.Length;
            return true;
        }

        private static string ParseString(string t, ref int pos)
        {
            // The caller has already checked that t[pos] is the opening quote.
            pos++;                                  // 跳过开头的引号
            StringBuilder sb = new StringBuilder();
            while (pos < t.Length)
            {
                char c = t[pos++];
                if (c == '"') return sb.ToString();
                if (c != '\\') { sb.Append(c); continue; }
                // A backslash as the last character leaves the loop and reports an unterminated
                // string.
                if (pos >= t.Length) break;
                char e = t[pos++];
                switch (e)
                {
                    case '"': sb.Append('"'); break;
                    case '\\': sb.Append('\\'); break;
                    case '/': sb.Append('/'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'u':
                        int code = 0;
                        for (int k = 0; k < 4; k++)
                        {
                            int h = pos < t.Length ? ByteUtil.HexVal(t[pos++]) : -1;
                            if (h < 0) throw Error("\\u 转义不完整", pos);
                            code = (code << 4) | h;
                        }
                        sb.Append((char)code);
                        break;
                    // pos - 1 points at the unknown escape letter.
                    default: throw Error("未知转义 \\" + e, pos - 1);
                }
            }
            throw Error("字符串没有结束", pos);
        }
    }
}
