/*
 * Describes a user-defined frame layout as an ordered list of fields and converts between user
 * input, raw bytes and per-field display values. FrameField holds one field's settings and their
 * JSON form. FrameTemplate holds the field list, a running sequence counter, and JSON and clone
 * helpers. FrameCodec.Encode makes two passes: first it measures the first Data field so a Length
 * field placed before the data can be written, then it appends each field in order and computes
 * check fields over the bytes already emitted. Decode walks the same list with a byte cursor. It
 * sizes the data from an earlier Length field, a fixed Size, or the fixed fields that follow, and
 * verifies each check field against a recomputed value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace CommStudio.Core
{
    /// <summary>字段种类（顺序即设计器下拉的顺序，模板里按数字保存）</summary>
    public enum FieldKind
    {
        Const,
        Length,
        Cmd,
        Addr,
        Seq,
        Data,
        Check
    }

    /// <summary>
    /// 任意协议模拟：一种总帧「形状」= 按顺序排列的若干字段。
    /// 帧头/长度/命令字/地址/序号/数据/校验 都是它的不同写法，自由组合可以拼出任何报文。
    /// </summary>
    public sealed class FrameField
    {
        public string Name = "字段";
        public FieldKind Kind = FieldKind.Data;
        /// <summary>
        /// For Length, Cmd, Addr and Seq, the codec treats a Size below 1 as 1. A fixed-length Data
        /// field uses Size exactly.
        /// </summary>
        public int Size = 1;                     // 定宽字段的字节数（长度/命令/地址/序号）
        public bool BigEndian = true;            // 定宽字段的字节序（默认大端，即网络序）

        public string ConstHex = "";             // 常量字段：固定填入的字节（空格可选）
        public int LengthAdjust;                 // 长度字段：报文中的长度 = 本次计算值 + LengthAdjust
        public bool DataVariable = true;         // 数据字段：true=按输入自动伸缩；false=定长 Size
        public int CheckSkipBytes;               // 校验字段：跳过起始的若干字节

        public CheckSpec Check = new CheckSpec();// 校验字段：校验算法

        public string Note = "";

        /// <summary>
        /// Bytes the field occupies regardless of input. -1 marks variable-length data, and an
        /// unparsable constant counts as 0. Callers add up only positive values; the Sample
        /// template gives 2 + 1 + 1 + 2 = 6, with the data left out.
        /// </summary>
        public int FixedSize
        {
	            get
	            {
	                switch (Kind)
	                {
	                    case FieldKind.Const:
	                    {
	                        byte[] b;
	                        return ByteUtil.TryParseHex(ConstHex, out b) ? b.Length : 0;
	                    }
	                    case FieldKind.Check:
	                        return Check == null ? 0 : Check.SizeInBytes;
	                    case FieldKind.Data:
	                        return DataVariable ? -1 : Size;
	                    default:
	                        // Length, Cmd, Addr and Seq count as at least one byte, matching how
	                        // Encode and Decode size them.
	                        return Math.Max(1, Size);
	                }
	            }
	        }

	        public string KindText
	        {
	            get
	            {
	                switch (Kind)
	                {
	                    case FieldKind.Const:
	                        return "常量";
	                    case FieldKind.Length:
	                        return "长度";
	                    case FieldKind.Cmd:
	                        return "命令字";
	                    case FieldKind.Addr:
	                        return "地址";
	                    case FieldKind.Seq:
	                        return "序号";
	                    case FieldKind.Data:
	                        return "数据";
	                    case FieldKind.Check:
	                        return "校验";
	                    default:
	                        return Kind.ToString();
	                }
	            }
	        }

        public FrameField Clone()
        {
            return new FrameField
            {
                Name = Name,
                Kind = Kind,
                Size = Size,
                BigEndian = BigEndian,
                ConstHex = ConstHex,
                LengthAdjust = LengthAdjust,
                DataVariable = DataVariable,
                CheckSkipBytes = CheckSkipBytes,
                Check = Check == null ? new CheckSpec() : Check.Clone(),
                Note = Note
            };
        }

        /// <summary>
        /// Check must not be null here. Kind values are written as numbers. CRC parameters are
        /// written as uppercase hex strings without a 0x prefix, which FromJson reads back with
        /// ParseU64. Expected is not saved.
        /// </summary>
        public JVal ToJson()
        {
            JVal o = JVal.Obj();
            o.Set("name", JVal.Of(Name));
            o.Set("kind", JVal.Of((long)Kind));
            o.Set("size", JVal.Of(Size));
            o.Set("bigEndian", JVal.Of(BigEndian));
            o.Set("constHex", JVal.Of(ConstHex));
            o.Set("lengthAdjust", JVal.Of(LengthAdjust));
            o.Set("dataVariable", JVal.Of(DataVariable));
            o.Set("checkSkipBytes", JVal.Of(CheckSkipBytes));
            o.Set("note", JVal.Of(Note));
            JVal c = JVal.Obj();
            c.Set("kind", JVal.Of((long)Check.Kind));
            c.Set("bigEndian", JVal.Of(Check.BigEndian));
            if (Check.Crc != null)
            {
                JVal cc = JVal.Obj();
                cc.Set("name", JVal.Of(Check.Crc.Name));
                cc.Set("width", JVal.Of(Check.Crc.Width));
                cc.Set("poly", JVal.Of(Check.Crc.Poly.ToString("X", CultureInfo.InvariantCulture)));
                cc.Set("init", JVal.Of(Check.Crc.Init.ToString("X", CultureInfo.InvariantCulture)));
                cc.Set("xorout", JVal.Of(Check.Crc.XorOut.ToString("X", CultureInfo.InvariantCulture)));
                cc.Set("refIn", JVal.Of(Check.Crc.RefIn));
                cc.Set("refOut", JVal.Of(Check.Crc.RefOut));
                c.Set("crc", cc);
            }
            o.Set("check", c);
            return o;
        }

        /// <summary>
        /// Missing keys fall back to fixed values: kind 0 (Const), size 1, big-endian, variable
        /// data. A missing check object leaves the default CheckSpec, whose byte order then
        /// defaults to little-endian if the object exists without that key.
        /// </summary>
        public static FrameField FromJson(JVal o)
        {
            FrameField f = new FrameField();
            f.Name = o.Str("name", f.Name);
            f.Kind = (FieldKind)o.Int("kind", 0);
            f.Size = (int)o.Int("size", 1);
            f.BigEndian = o.Bool("bigEndian", true);
            f.ConstHex = o.Str("constHex", "");
            f.LengthAdjust = (int)o.Int("lengthAdjust", 0);
            f.DataVariable = o.Bool("dataVariable", true);
            f.CheckSkipBytes = (int)o.Int("checkSkipBytes", 0);
            f.Note = o.Str("note", "");
            JVal c = o.Get("check");
            if (c != null)
            {
                f.Check.Kind = (CheckKind)c.Int("kind", 0);
                f.Check.BigEndian = c.Bool("bigEndian", false);
                JVal cc = c.Get("crc");
                // Without a crc object Crc stays null, and CheckSpec.Compute then uses the MODBUS
                // preset for CRC kinds.
                if (cc != null)
                {
                    CrcSpec s = new CrcSpec();
                    s.Name = cc.Str("name", "Custom");
                    s.Width = (int)cc.Int("width", 16);
                    s.Poly = ParseU64(cc.Str("poly", "8005"));
                    s.Init = ParseU64(cc.Str("init", "FFFF"));
                    s.XorOut = ParseU64(cc.Str("xorout", "0"));
                    s.RefIn = cc.Bool("refIn", true);
                    s.RefOut = cc.Bool("refOut", true);
                    f.Check.Crc = s;
                }
            }
            return f;
        }

        /// <summary>
        /// Null or empty gives 0. Otherwise only hex digits are accepted, because ulong.Parse
        /// throws on anything else, including a 0x prefix.
        /// </summary>
        private static ulong ParseU64(string hex)
        {
            if (string.IsNullOrEmpty(hex))
                return 0;
            return ulong.Parse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>一次收包经模板解析后，某个字段的展示</summary>
    public sealed class FieldValue
    {
        public string Name;
        public string Text;            // 十六进制文本，方便回填编辑框
        public string Display;         // 易读的展示（校验提示/数值与字符）
        /// <summary>
        /// Defaults to true, so every field other than a failed check reads as passing.
        /// </summary>
        public bool CheckOk = true;
    }

    public sealed class FrameParseResult
    {
        /// <summary>
        /// Early returns from Decode leave this false; otherwise it is true exactly when Error is
        /// empty.
        /// </summary>
        public bool Ok;
        public byte[] Frame;
        public string Error = "";
        public List<FieldValue> Values = new List<FieldValue>();
        public string TemplateName = "";
    }

    /// <summary>一份「协议」= 总帧由哪些字段、依次排成什么形状</summary>
    public sealed class FrameTemplate
    {
        public string Name = "新模板";
        public List<FrameField> Fields = new List<FrameField>();
        /// <summary>
        /// ToJson does not save this counter, so a loaded template restarts at 0; Clone does copy
        /// it.
        /// </summary>
        public uint Seq;                 // 下一帧的自动序号，序号字段留空时编码后 +1

        public bool HasLengthField()
        {
            // True if any field is a Length field, wherever it sits in the list.
            foreach (FrameField f in Fields)
            {
                if (f.Kind == FieldKind.Length)
                    return true;
            }
            return false;
        }

        /// <summary>所有定长字段的字节总数（变长数据不计）。</summary>
        public int FixedTotalSize()
        {
            int n = 0;
            foreach (FrameField f in Fields)
            {
                int s = f.FixedSize;
                // Variable data (-1) and unparsable constants (0) are skipped.
                if (s > 0)
                    n += s;
            }
            return n;
        }

        public JVal ToJson()
        {
            JVal root = JVal.Obj();
            root.Set("name", JVal.Of(Name));
            JVal arr = JVal.Arr();
            foreach (FrameField f in Fields)
                arr.Add(f.ToJson());
            root.Set("fields", arr);
            return root;
        }

        public static FrameTemplate FromJson(JVal o)
        {
            FrameTemplate t = new FrameTemplate();
            t.Name = o.Str("name", t.Name);
            JVal arr = o.Get("fields");
            // Fields are read only when "fields" is an array; anything else yields a template with
            // no fields.
            if (arr != null && arr.Type == JVal.Kind.Arr)
            {
                foreach (JVal v in arr.Items)
                    t.Fields.Add(FrameField.FromJson(v));
            }
            return t;
        }

        public FrameTemplate Clone()
        {
            // Deep copy that includes Seq, so encoding with the copy advances only the copy's
            // counter.
            FrameTemplate t = new FrameTemplate();
            t.Name = Name;
            t.Seq = Seq;
            foreach (FrameField f in Fields)
                t.Fields.Add(f.Clone());
            return t;
        }

        /// <summary>一个最简示例：EB 90 帧头 + 长度 + 命令(大端) + 数据(变长) + CRC16(MODBUS)(小端)</summary>
        public static FrameTemplate Sample()
        {
            FrameTemplate t = new FrameTemplate();
            t.Name = "示例: 头+长度+命令+数据+CRC16";
            FrameField head = new FrameField { Name = "帧头", Kind = FieldKind.Const, ConstHex = "EB 90" };
            // Length byte = data length + 3. For example, 2 data bytes produce 05, giving EB 90 05
            // <cmd> d1 d2 followed by two CRC bytes.
            FrameField len = new FrameField { Name = "长度", Kind = FieldKind.Length, Size = 1, LengthAdjust = 3 };
            FrameField cmd = new FrameField { Name = "命令", Kind = FieldKind.Cmd, Size = 1, BigEndian = true };
            FrameField data = new FrameField { Name = "数据", Kind = FieldKind.Data, DataVariable = true };
            FrameField chk = new FrameField { Name = "CRC16", Kind = FieldKind.Check };
            chk.Check.Kind = CheckKind.Crc16;
            // Modbus returns a fresh clone, so this template owns its own CRC spec.
            chk.Check.Crc = CrcPresets.Modbus;
            chk.Check.BigEndian = false;
            t.Fields.Add(head);
            t.Fields.Add(len);
            t.Fields.Add(cmd);
            t.Fields.Add(data);
            t.Fields.Add(chk);
            return t;
        }
    }

    /// <summary>封包与解析：把「按字段表排列的字节」与「面向用户的字符串」之间转换</summary>
    public static class FrameCodec
    {
        /// <summary>把字段表里的字符串填上用户输入后，按顺序生成总帧字节。</summary>
        public static byte[] Encode(FrameTemplate tpl, IDictionary<string, string> values, out string error)
        {
            // On any failure, error is set and an empty array is returned; on success error stays
            // empty. A blank Seq field advances tpl.Seq, so each such call uses up one sequence
            // number.
            error = "";
            List<byte> buf = new List<byte>();
            // ---- 第一遍：求数据字段长度（给「长度字段」做差用）----
            int lengthSize = 1;
            bool lengthBigEndian = true;
            int lengthAdjust = 0;
            int dataLen = 0;
            bool hasData = false;
            // Only the first Data field is measured, because the loop breaks on it. Invalid hex
            // counts as zero bytes here and is reported in the second pass.
            foreach (FrameField f in tpl.Fields)
            {
                if (f.Kind == FieldKind.Data)
                {
                    byte[] bytes;
                    if (!ByteUtil.TryParseHex(GetValue(values, f.Name), out bytes))
                        bytes = new byte[0];
                    // A fixed-length Data field must receive exactly Size bytes; for example, Size
                    // 4 with input "01 02" fails here.
                    if (!f.DataVariable && bytes.Length != f.Size)
                    {
                        error = "字段「" + f.Name + "」应为定长 " + f.Size + " 字节，实际 " + bytes.Length;
                        return new byte[0];
                    }
                    dataLen = bytes.Length;
                    hasData = true;
                    break;
                }
            }

            // ---- 第二遍：逐字段拼接 ----
            foreach (FrameField f in tpl.Fields)
            {
                switch (f.Kind)
                {
                    case FieldKind.Const:
                    {
                        byte[] bytes;
                        if (!ByteUtil.TryParseHex(f.ConstHex, out bytes))
                        {
                            error = "字段「" + f.Name + "」的常量不是合法十六进制";
                            return new byte[0];
                        }
                        buf.AddRange(bytes);
                        break;
                    }
                    case FieldKind.Length:
                    {
                        lengthSize = Math.Max(1, f.Size);
                        lengthBigEndian = f.BigEndian;
                        lengthAdjust = f.LengthAdjust;
                        // The value is the measured data length plus LengthAdjust, or LengthAdjust
                        // alone when there is no Data field. NumberToBytes keeps only the low
                        // lengthSize bytes, so 0x105 in a 1-byte field is written as 05.
                        uint len = (uint)((hasData ? dataLen + lengthAdjust : lengthAdjust));
                        buf.AddRange(NumberToBytes(len, lengthSize, lengthBigEndian));
                        break;
                    }
                    case FieldKind.Cmd:
                    case FieldKind.Addr:
                    {
                        // Empty input parses as 0, so an unfilled command or address is encoded as
                        // zero bytes.
                        byte[] bytes = NumFieldBytes(f, values, out error);
                        if (error.Length > 0)
                            return new byte[0];
                        buf.AddRange(bytes);
                        break;
                    }
                    case FieldKind.Seq:
                    {
                        string v = GetValue(values, f.Name);
                        uint seq;
                        if (string.IsNullOrEmpty(v))
                        {
                            // The counter advances even if a later field fails. After 0xFFFFFF is
                            // handed out, it wraps back to 0.
                            seq = tpl.Seq++;        // 空值自动按下一个序号
                            if (tpl.Seq > 0xFFFFFF)
                                tpl.Seq = 0;
                        }
                        else if (!ParseNum(v, out seq))
                        {
                            error = "字段「" + f.Name + "」的序号不是合法数字";
                            return new byte[0];
                        }
                        buf.AddRange(NumberToBytes(seq, Math.Max(1, f.Size), f.BigEndian));
                        break;
                    }
                    case FieldKind.Data:
                    {
                        byte[] bytes;
                        // Every Data field reads its own value by name; the fixed-length test in
                        // the first pass applied only to the first one.
                        if (!ByteUtil.TryParseHex(GetValue(values, f.Name), out bytes))
                        {
                            error = "字段「" + f.Name + "」的数据不是合法十六进制";
                            return new byte[0];
                        }
                        buf.AddRange(bytes);
                        break;
                    }
                    case FieldKind.Check:
                    {
                        // Covers the bytes built so far (all earlier fields) minus the first
                        // CheckSkipBytes, clamped to what exists. Fields after the check are not
                        // included. With a skip of 2 on the sample layout, the CRC would cover
                        // length, command and data but not EB 90.
                        int skip = Math.Min(f.CheckSkipBytes, buf.Count);
                        byte[] whole = buf.ToArray();
                        buf.AddRange(f.Check.Compute(whole, skip, whole.Length - skip));
                        break;
                    }
                }
            }
            return buf.ToArray();
        }

        /// <summary>把总帧按字段表逆解析为各字段的字节与展示</summary>
        public static FrameParseResult Decode(FrameTemplate tpl, byte[] frame)
        {
            // Short or mismatched input stops decoding with Error set, while Values keeps what was
            // decoded so far.
            FrameParseResult res = new FrameParseResult();
            res.Frame = frame;
            res.TemplateName = tpl.Name;
            // Cursor into frame; each field consumes its bytes from here, in template order.
            int pos = 0;
            // -1 means no Length field has been read yet. Once set, the value applies to every
            // later Data field.
            int dataLen = -1;            // 数据字段解析出来的长度
            foreach (FrameField f in tpl.Fields)
            {
                switch (f.Kind)
                {
                    case FieldKind.Const:
                    {
                        byte[] bytes;
                        // An unparsable constant is treated as empty and consumes no bytes.
                        if (!ByteUtil.TryParseHex(f.ConstHex, out bytes))
                            bytes = new byte[0];
                        if (pos + bytes.Length > frame.Length)
                        {
                            res.Error = "数据太短：字段「" + f.Name + "」需要 " + bytes.Length + " 字节";
                            return res;
                        }
                        for (int j = 0; j < bytes.Length; j++)
                        {
                            if (frame[pos + j] != bytes[j])
                            {
                                res.Error = "字段「" + f.Name + "」常量不匹配（期望 "
                                    + ByteUtil.ToHex(bytes) + "，实际 " + ByteUtil.ToHex(frame, pos, bytes.Length) + "）";
                                return res;
                            }
                        }
                        res.Values.Add(new FieldValue { Name = f.Name, Text = ByteUtil.ToHex(frame, pos, bytes.Length) });
                        pos += bytes.Length;
                        break;
                    }
                    case FieldKind.Length:
                    {
                        int sz = Math.Max(1, f.Size);
                        if (pos + sz > frame.Length)
                        {
                            res.Error = "数据太短：读不到长度字段";
                            return res;
                        }
                        ulong num = BytesToNumber(frame, pos, sz, f.BigEndian);
                        res.Values.Add(new FieldValue
                        {
                            Name = f.Name,
                            Text = ByteUtil.ToHex(frame, pos, sz),
                            Display = num.ToString(CultureInfo.InvariantCulture)
                        });
                        pos += sz;
                        // Reverses Encode's adjustment: the sample's length byte 05 minus the
                        // adjustment 3 gives 2 data bytes.
                        int d = (int)num - f.LengthAdjust;
                        if (d < 0)
                        {
                            res.Error = "长度字段值 " + num + " 减去补偿 " + f.LengthAdjust + " 后为负";
                            return res;
                        }
                        dataLen = d;
                        break;
                    }
                    case FieldKind.Cmd:
                    case FieldKind.Addr:
                    case FieldKind.Seq:
                    {
                        int sz = Math.Max(1, f.Size);
                        if (pos + sz > frame.Length)
                        {
                            res.Error = "数据太短：读不到字段「" + f.Name + "」";
                            return res;
                        }
                        ulong num = BytesToNumber(frame, pos, sz, f.BigEndian);
                        res.Values.Add(new FieldValue
                        {
                            Name = f.Name,
                            Text = ByteUtil.ToHex(frame, pos, sz),
                            Display = num.ToString(CultureInfo.InvariantCulture)
                        });
                        pos += sz;
                        break;
                    }
                    case FieldKind.Data:
                    {
                        int len;
                        // Priority order: an earlier Length field, then a fixed Size, then
                        // everything up to the fixed fields that follow. For example, a 10-byte
                        // frame with pos 3 and a trailing CRC16 gives 10 - 3 - 2 = 5 bytes.
                        if (dataLen >= 0)
                        {
                            len = dataLen;          // 由前面的「长度字段」反推
                        }
                        else if (!f.DataVariable)
                        {
                            len = f.Size;           // 显式定长
                        }
                        else
                        {
                            // 没有长度字段 → 数据区 = 整帧里扣掉后面所有固定部分(校验、定长尾部…)。
                            len = frame.Length - pos - TrailingFixedSize(tpl, f);
                        }
                        if (len < 0)
                        {
                            res.Error = "数据长度计算为负，模板与报文不匹配";
                            return res;
                        }
                        if (pos + len > frame.Length)
                        {
                            res.Error = "数据区需要 " + len + " 字节，实际只剩 " + (frame.Length - pos);
                            return res;
                        }
                        res.Values.Add(new FieldValue
                        {
                            Name = f.Name,
                            Text = ByteUtil.ToHex(frame, pos, len),
                            Display = len + " 字节 | " + ByteUtil.ToAscii(frame, pos, len)
                        });
                        pos += len;
                        break;
                    }
                    case FieldKind.Check:
                    {
                        // The width read here comes from the spec's SizeInBytes, the same size
                        // Encode appended.
                        int cs = f.Check.SizeInBytes;
                        if (pos + cs > frame.Length)
                        {
                            res.Error = "数据太短：读不到校验字段";
                            return res;
                        }
                        // Recomputes over the same range Encode used: the frame bytes before this
                        // field, minus the skipped prefix.
                        int skip = Math.Min(f.CheckSkipBytes, pos);
                        byte[] calc = f.Check.Compute(frame, skip, pos - skip);
                        bool match = true;
                        for (int j = 0; j < cs; j++)
                        {
                            if (calc[j] != frame[pos + j])
                                match = false;
                        }
                        res.Values.Add(new FieldValue
                        {
                            Name = f.Name,
                            Text = ByteUtil.ToHex(frame, pos, cs),
                            Display = (match ? "校验通过（计算值 " : "校验失败（计算值 ") + ByteUtil.ToHex(calc) + "）",
                            CheckOk = match
                        });
                        // A mismatch does not stop decoding; later fields are still read, and only
                        // the first error is kept.
                        if (!match && res.Error.Length == 0)
                            res.Error = "校验不符";
                        pos += cs;
                        break;
                    }
                }
            }
            res.Ok = (res.Error.Length == 0);
            // Bytes left after the last field are listed as an extra value only when parsing
            // succeeded, and they do not make Ok false.
            if (res.Ok && pos != frame.Length)
                res.Values.Add(new FieldValue { Name = "未解析残留", Text = ByteUtil.ToHex(frame, pos, frame.Length - pos) });
            return res;
        }

        // 数据字段之后所有固定部分(校验、定长尾部…)的总长度
        private static int TrailingFixedSize(FrameTemplate tpl, FrameField from)
        {
            // Finds the field by reference, then sums the positive FixedSize of every later field;
            // a later variable Data field adds nothing.
            int idx = tpl.Fields.IndexOf(from);
            int sz = 0;
            for (int i = idx + 1; i < tpl.Fields.Count; i++)
            {
                int fs = tpl.Fields[i].FixedSize;
                if (fs > 0)
                    sz += fs;
            }
            return sz;
        }

        #region 字节 ⇆ 数值

        /// <summary>
        /// Writes the low size bytes of v. Positions past the four bytes of a uint become 0,
        /// because C# masks a uint shift count to 5 bits and v &gt;&gt; 32 would equal v. Example:
        /// 0x1234 in 3 bytes is 00 12 34 big-endian or 34 12 00 little-endian.
        /// </summary>
        public static byte[] NumberToBytes(uint v, int size, bool bigEndian)
        {
            byte[] b = new byte[size];
            for (int i = 0; i < size; i++)
            {
                int shift = bigEndian ? 8 * (size - 1 - i) : 8 * i;
                b[i] = shift < 32 ? (byte)((v >> shift) & 0xFF) : (byte)0;
            }
            return b;
        }

        /// <summary>
        /// Inverse of NumberToBytes for up to 8 bytes; for larger sizes, bytes beyond 64 bits are
        /// ignored for the same shift-masking reason. It reads d[off..off+size) without a length
        /// test, so callers check the length first.
        /// </summary>
        public static ulong BytesToNumber(byte[] d, int off, int size, bool bigEndian)
        {
            ulong v = 0;
            for (int i = 0; i < size; i++)
            {
                int shift = bigEndian ? 8 * (size - 1 - i) : 8 * i;
                if (shift < 64)
                    v |= ((ulong)d[off + i]) << shift;
            }
            return v;
        }

        /// <summary>
        /// Sets error to a non-empty message on failure; callers test error.Length rather than the
        /// returned array.
        /// </summary>
        private static byte[] NumFieldBytes(FrameField f, IDictionary<string, string> values, out string error)
        {
            error = "";
            string raw = GetValue(values, f.Name);
            uint v;
            if (!ParseNum(raw, out v))
            {
                error = "字段「" + f.Name + "」的值「" + raw + "」不是合法数字";
                return new byte[0];
            }
            return NumberToBytes(v, Math.Max(1, f.Size), f.BigEndian);
        }

        #endregion

        /// <summary>
        /// A null dictionary and a missing key both give an empty string, which the parsers treat
        /// as empty input.
        /// </summary>
        private static string GetValue(IDictionary<string, string> values, string name)
        {
            if (values == null)
                return "";
            string v;
            return values.TryGetValue(name, out v) ? v : "";
        }

        /// <summary>解析用户输入的数字：纯数字按 10 进制，"0x"/含 a-f 按 16 进制。</summary>
        public static bool ParseNum(string raw, out uint v)
        {
            // Null or empty input succeeds with 0. Examples: "0x1A" gives 26, "12" gives 12
            // (decimal wins), "1A" gives 26 through the hex fallback, and "0x" gives false.
            v = 0;
            if (string.IsNullOrEmpty(raw))
                return true;
            string s = raw.Trim();
            bool hasHex = false;
            if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                s = s.Substring(2);
                hasHex = true;
            }
            if (hasHex)
                return uint.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out v);
            // 纯整数优先按 10 进制，否则当 16 进制
            ulong u;
            if (ulong.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out u))
            {
                // In C#'s default unchecked context, this cast keeps only the low 32 bits, so
                // 4294967296 becomes 0.
                v = (uint)u;
                return true;
            }
            return uint.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out v);
        }
    }
}
