/*
 * Holds the settings of one connection session as public fields with defaults: serial line
 * parameters, TCP and UDP endpoints, display and send options, a send list, and Modbus master and
 * slave values. ToJson writes every field under a camelCase key. FromJson reads each key back and
 * passes the freshly constructed object's own default as the fallback, so a file that lacks newer
 * keys still yields a complete session. A new field needs a matching line, under the same key, in
 * both methods before its value survives a save and load.
 */
using System.Collections.Generic;

namespace CommStudio.Core
{
	public sealed class SessionConfig
	{
		/// <summary>
		/// Kept as free text; FromJson accepts whatever string the file holds.
		/// </summary>
		public string Kind = "Serial";

		public string Name = "";

		public string PortName = "COM1";

		public int BaudRate = 9600;

		public int DataBits = 8;

		/// <summary>
		/// Parity and Handshake are stored as plain integers, default 0, and written to JSON as
		/// numbers.
		/// </summary>
		public int Parity;

		public int StopBits = 1;

		public int Handshake;

		public bool Dtr = true;

		public bool Rts = true;

		public string Host = "127.0.0.1";

		public int Port = 5000;

		/// <summary>
		/// LocalPort defaults to 0, and RemotePort below does the same.
		/// </summary>
		public int LocalPort;

		public bool AutoReconnect;

		public int ListenPort = 5000;

		public string RemoteHost = "";

		public int RemotePort;

		public bool Broadcast;

		public string Multicast = "";

		public bool HexDisplay = true;

		public bool ShowTime;

		public bool AutoScroll = true;

		public bool HexSend = true;

		public string SendText = "";

		/// <summary>
		/// SendInterval defaults to 1000 and MergeMs below to 30; neither is range-checked here.
		/// </summary>
		public int SendInterval = 1000;

		public bool SendRepeat;

		public string Target = "";

		public int SendEol;

		public bool MergeRx = true;

		public int MergeMs = 30;

		/// <summary>
		/// The colours are '#' plus eight hex digits, kept as text and not validated in this class.
		/// </summary>
		public string RxColor = "#FF5CD65C";

		public string TxColor = "#FFFF79C6";

		public bool ShowSentData = true;

		public bool ShowFrameLen = true;

		/// <summary>
		/// The send list is serialised by SendListIo rather than field by field, in both
		/// directions.
		/// </summary>
		public List<SendItem> SendItems = new List<SendItem>();

		public int MbFunc = 3;

		public int MbSlave = 1;

		public int MbAddr;

		public int MbCount = 2;

		public string MbValue = "0";

		public bool MbTcp;

		/// <summary>
		/// MbTid is the one ushort field; its JSON number is narrowed back to ushort in FromJson.
		/// </summary>
		public ushort MbTid = 1;

		public bool SlaveEnabled;

		public bool SlaveAnyId = true;

		public int SlaveId = 1;

		public bool SlaveUseShared = true;

		public JVal ToJson()
		{
			JVal jVal = JVal.Obj();
			jVal.Set("kind", JVal.Of(Kind));
			jVal.Set("name", JVal.Of(Name));
			jVal.Set("portName", JVal.Of(PortName));
			jVal.Set("baudRate", JVal.Of(BaudRate));
			jVal.Set("dataBits", JVal.Of(DataBits));
			jVal.Set("parity", JVal.Of(Parity));
			jVal.Set("stopBits", JVal.Of(StopBits));
			jVal.Set("handshake", JVal.Of(Handshake));
			jVal.Set("dtr", JVal.Of(Dtr));
			jVal.Set("rts", JVal.Of(Rts));
			jVal.Set("host", JVal.Of(Host));
			jVal.Set("port", JVal.Of(Port));
			jVal.Set("localPort", JVal.Of(LocalPort));
			jVal.Set("autoReconnect", JVal.Of(AutoReconnect));
			jVal.Set("listenPort", JVal.Of(ListenPort));
			jVal.Set("remoteHost", JVal.Of(RemoteHost));
			jVal.Set("remotePort", JVal.Of(RemotePort));
			jVal.Set("broadcast", JVal.Of(Broadcast));
			jVal.Set("multicast", JVal.Of(Multicast));
			jVal.Set("hexDisplay", JVal.Of(HexDisplay));
			jVal.Set("showTime", JVal.Of(ShowTime));
			jVal.Set("autoScroll", JVal.Of(AutoScroll));
			jVal.Set("hexSend", JVal.Of(HexSend));
			jVal.Set("sendText", JVal.Of(SendText));
			jVal.Set("sendInterval", JVal.Of(SendInterval));
			jVal.Set("sendRepeat", JVal.Of(SendRepeat));
			jVal.Set("target", JVal.Of(Target));
			jVal.Set("sendEol", JVal.Of(SendEol));
			jVal.Set("mergeRx", JVal.Of(MergeRx));
			jVal.Set("mergeMs", JVal.Of(MergeMs));
			jVal.Set("rxColor", JVal.Of(RxColor));
			jVal.Set("txColor", JVal.Of(TxColor));
			jVal.Set("showSentData", JVal.Of(ShowSentData));
			jVal.Set("showFrameLen", JVal.Of(ShowFrameLen));
			// The only entry not written through JVal.Of; its JSON shape is whatever SendListIo
			// produces.
			jVal.Set("sendItems", SendListIo.ToJson(SendItems));
			jVal.Set("mbFunc", JVal.Of(MbFunc));
			jVal.Set("mbSlave", JVal.Of(MbSlave));
			jVal.Set("mbAddr", JVal.Of(MbAddr));
			jVal.Set("mbCount", JVal.Of(MbCount));
			jVal.Set("mbValue", JVal.Of(MbValue));
			jVal.Set("mbTcp", JVal.Of(MbTcp));
			jVal.Set("mbTid", JVal.Of(MbTid));
			jVal.Set("slaveEnabled", JVal.Of(SlaveEnabled));
			jVal.Set("slaveAnyId", JVal.Of(SlaveAnyId));
			jVal.Set("slaveId", JVal.Of(SlaveId));
			jVal.Set("slaveUseShared", JVal.Of(SlaveUseShared));
			return jVal;
		}

		/// <summary>
		/// Each line reads one key and falls back to the value the constructor just set. A file
		/// holding only {"baudRate":115200} therefore gives a serial session on COM1 at 115200 with
		/// every other default unchanged.
		/// </summary>
		public static SessionConfig FromJson(JVal o)
		{
			SessionConfig sessionConfig = new SessionConfig();
			sessionConfig.Kind = o.Str("kind", sessionConfig.Kind);
			sessionConfig.Name = o.Str("name", sessionConfig.Name);
			sessionConfig.PortName = o.Str("portName", sessionConfig.PortName);
			// The casts narrow the number returned by JVal.Int to the field's type.
			sessionConfig.BaudRate = (int)o.Int("baudRate", sessionConfig.BaudRate);
			sessionConfig.DataBits = (int)o.Int("dataBits", sessionConfig.DataBits);
			sessionConfig.Parity = (int)o.Int("parity", sessionConfig.Parity);
			sessionConfig.StopBits = (int)o.Int("stopBits", sessionConfig.StopBits);
			sessionConfig.Handshake = (int)o.Int("handshake", sessionConfig.Handshake);
			sessionConfig.Dtr = o.Bool("dtr", sessionConfig.Dtr);
			sessionConfig.Rts = o.Bool("rts", sessionConfig.Rts);
			sessionConfig.Host = o.Str("host", sessionConfig.Host);
			sessionConfig.Port = (int)o.Int("port", sessionConfig.Port);
			sessionConfig.LocalPort = (int)o.Int("localPort", sessionConfig.LocalPort);
			sessionConfig.AutoReconnect = o.Bool("autoReconnect", sessionConfig.AutoReconnect);
			sessionConfig.ListenPort = (int)o.Int("listenPort", sessionConfig.ListenPort);
			sessionConfig.RemoteHost = o.Str("remoteHost", sessionConfig.RemoteHost);
			sessionConfig.RemotePort = (int)o.Int("remotePort", sessionConfig.RemotePort);
			sessionConfig.Broadcast = o.Bool("broadcast", sessionConfig.Broadcast);
			sessionConfig.Multicast = o.Str("multicast", sessionConfig.Multicast);
			sessionConfig.HexDisplay = o.Bool("hexDisplay", sessionConfig.HexDisplay);
			sessionConfig.ShowTime = o.Bool("showTime", sessionConfig.ShowTime);
			sessionConfig.AutoScroll = o.Bool("autoScroll", sessionConfig.AutoScroll);
			sessionConfig.HexSend = o.Bool("hexSend", sessionConfig.HexSend);
			sessionConfig.SendText = o.Str("sendText", sessionConfig.SendText);
			sessionConfig.SendInterval = (int)o.Int("sendInterval", sessionConfig.SendInterval);
			sessionConfig.SendRepeat = o.Bool("sendRepeat", sessionConfig.SendRepeat);
			sessionConfig.Target = o.Str("target", sessionConfig.Target);
			sessionConfig.SendEol = (int)o.Int("sendEol", sessionConfig.SendEol);
			sessionConfig.MergeRx = o.Bool("mergeRx", sessionConfig.MergeRx);
			sessionConfig.MergeMs = (int)o.Int("mergeMs", sessionConfig.MergeMs);
			sessionConfig.RxColor = o.Str("rxColor", sessionConfig.RxColor);
			sessionConfig.TxColor = o.Str("txColor", sessionConfig.TxColor);
			sessionConfig.ShowSentData = o.Bool("showSentData", sessionConfig.ShowSentData);
			sessionConfig.ShowFrameLen = o.Bool("showFrameLen", sessionConfig.ShowFrameLen);
			// Unlike the other fields, SendItems gets no default fallback: the list is always
			// replaced by SendListIo.FromJson of whatever Get returns, null included.
			sessionConfig.SendItems = SendListIo.FromJson(o.Get("sendItems"));
			sessionConfig.MbFunc = (int)o.Int("mbFunc", sessionConfig.MbFunc);
			sessionConfig.MbSlave = (int)o.Int("mbSlave", sessionConfig.MbSlave);
			sessionConfig.MbAddr = (int)o.Int("mbAddr", sessionConfig.MbAddr);
			sessionConfig.MbCount = (int)o.Int("mbCount", sessionConfig.MbCount);
			sessionConfig.MbValue = o.Str("mbValue", sessionConfig.MbValue);
			sessionConfig.MbTcp = o.Bool("mbTcp", sessionConfig.MbTcp);
			// A stored value above 65535 does not fit a ushort and loses its high bits in this
			// cast.
			sessionConfig.MbTid = (ushort)o.Int("mbTid", sessionConfig.MbTid);
			sessionConfig.SlaveEnabled = o.Bool("slaveEnabled", sessionConfig.SlaveEnabled);
			sessionConfig.SlaveAnyId = o.Bool("slaveAnyId", sessionConfig.SlaveAnyId);
			sessionConfig.SlaveId = (int)o.Int("slaveId", sessionConfig.SlaveId);
			sessionConfig.SlaveUseShared = o.Bool("slaveUseShared", sessionConfig.SlaveUseShared);
			return sessionConfig;
		}
	}
}
