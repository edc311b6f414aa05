using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace CommStudio.Core
{
	public sealed class AppConfig
	{
		public static bool SuppressSave;

		public List<FrameTemplate> Templates = new List<FrameTemplate>();

		public List<CrcSpec> CustomCrcs = new List<CrcSpec>();

		public List<SessionConfig> Sessions = new List<SessionConfig>();

		public List<string> History = new List<string>();

		public static string Dir
		{
			get
			{
				string text;
				try
				{
					text = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
				}
				catch
				{
					text = ".";
				}
				if (string.IsNullOrEmpty(text))
				{
					text = ".";
				}
				return Path.Combine(text, "CommStudio");
			}
		}

		public static string FilePath => Path.Combine(Dir, "config.json");

		public void Save()
		{
			if (!SuppressSave)
			{
				try
				{
					Directory.CreateDirectory(Dir);
					File.WriteAllText(FilePath, ToJson().ToText(), Encoding.UTF8);
				}
				catch
				{
				}
			}
		}

		public JVal ToJson()
		{
			JVal jVal = JVal.Obj();
			JVal jVal2 = JVal.Arr();
			foreach (FrameTemplate template in Templates)
			{
				jVal2.Add(template.ToJson());
			}
			jVal.Set("templates", jVal2);
			JVal jVal3 = JVal.Arr();
			foreach (CrcSpec customCrc in CustomCrcs)
			{
				jVal3.Add(CrcJson(customCrc));
			}
			jVal.Set("customCrcs", jVal3);
			JVal jVal4 = JVal.Arr();
			foreach (SessionConfig session in Sessions)
			{
				jVal4.Add(session.ToJson());
			}
			jVal.Set("sessions", jVal4);
			JVal jVal5 = JVal.Arr();
			foreach (string item in History)
			{
				jVal5.Add(JVal.Of(item));
			}
			jVal.Set("history", jVal5);
			return jVal;
		}

		public static AppConfig Load()
		{
			AppConfig appConfig = new AppConfig();
			try
			{
				if (!File.Exists(FilePath))
				{
					appConfig.Templates.Add(FrameTemplate.Sample());
					return appConfig;
				}
				JVal jVal = JVal.Parse(File.ReadAllText(FilePath, Encoding.UTF8));
				JVal jVal2 = jVal.Get("templates");
				if (jVal2 != null && jVal2.Type == JVal.Kind.Arr)
				{
					foreach (JVal item in jVal2.Items)
					{
						appConfig.Templates.Add(FrameTemplate.FromJson(item));
					}
				}
				JVal jVal3 = jVal.Get("customCrcs");
				if (jVal3 != null && jVal3.Type == JVal.Kind.Arr)
				{
					foreach (JVal item2 in jVal3.Items)
					{
						appConfig.CustomCrcs.Add(CrcFromJson(item2));
					}
				}
				JVal jVal4 = jVal.Get("sessions");
				if (jVal4 != null && jVal4.Type == JVal.Kind.Arr)
				{
					foreach (JVal item3 in jVal4.Items)
					{
						appConfig.Sessions.Add(SessionConfig.FromJson(item3));
					}
				}
				JVal jVal5 = jVal.Get("history");
				if (jVal5 != null && jVal5.Type == JVal.Kind.Arr)
				{
					foreach (JVal item4 in jVal5.Items)
					{
						if (item4.Type == JVal.Kind.Str)
						{
							appConfig.History.Add(item4.S);
						}
					}
				}
			}
			catch
			{
			}
			if (appConfig.Templates.Count == 0)
			{
				appConfig.Templates.Add(FrameTemplate.Sample());
			}
			return appConfig;
		}

		internal static JVal CrcJson(CrcSpec s)
		{
			JVal jVal = JVal.Obj();
			jVal.Set("name", JVal.Of(s.Name));
			jVal.Set("width", JVal.Of(s.Width));
			jVal.Set("poly", JVal.Of(s.Poly.ToString("X", CultureInfo.InvariantCulture)));
			jVal.Set("init", JVal.Of(s.Init.ToString("X", CultureInfo.InvariantCulture)));
			jVal.Set("xorout", JVal.Of(s.XorOut.ToString("X", CultureInfo.InvariantCulture)));
			jVal.Set("refIn", JVal.Of(s.RefIn));
			jVal.Set("refOut", JVal.Of(s.RefOut));
			return jVal;
		}

		internal static CrcSpec CrcFromJson(JVal o)
		{
			return new CrcSpec
			{
				Name = o.Str("name", "Custom"),
				Width = (int)o.Int("width", 16),
				Poly = ulong.Parse(o.Str("poly", "8005"), NumberStyles.HexNumber, CultureInfo.InvariantCulture),
				Init = ulong.Parse(o.Str("init", "FFFF"), NumberStyles.HexNumber, CultureInfo.InvariantCulture),
				XorOut = ulong.Parse(o.Str("xorout", "0"), NumberStyles.HexNumber, CultureInfo.InvariantCulture),
				RefIn = o.Bool("refIn", true),
				RefOut = o.Bool("refOut", true)
			};
		}
	}
}
