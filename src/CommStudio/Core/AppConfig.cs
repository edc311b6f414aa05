/*
 * Holds the application's saved settings (frame templates, custom CRC definitions, session setups
 * and a list of history strings) and moves them to and from a JSON file in the user's
 * application-data folder. ToJson builds a JVal tree with one array per list, and Save writes that
 * tree as UTF-8 text. Load reads the file back and skips any section that is absent or is not an
 * array. Save and Load both swallow every exception, so a disk error or a malformed file never
 * reaches the caller. In that case Load returns whatever it had collected so far, topped up to at
 * least one template.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace CommStudio.Core
{
	public sealed class AppConfig
	{
		/// <summary>
		/// Static flag: when true, Save returns without touching the disk, for every instance at
		/// once.
		/// </summary>
		public static bool SuppressSave;

		public List<FrameTemplate> Templates = new List<FrameTemplate>();

		public List<CrcSpec> CustomCrcs = new List<CrcSpec>();

		public List<SessionConfig> Sessions = new List<SessionConfig>();

		public List<string> History = new List<string>();

		/// <summary>
		/// Falls back to the working directory "." when the folder lookup throws or yields an empty
		/// path, then appends the CommStudio subfolder.
		/// </summary>
		public static string Dir
		{
			get
			{
				string dir;
				try
				{
					dir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
				}
				catch
				{
					dir = ".";
				}
				if (string.IsNullOrEmpty(dir))
				{
					dir = ".";
				}
				return Path.Combine(dir, "CommStudio");
			}
		}

		public static string FilePath => Path.Combine(Dir, "config.json");

		public void Save()
		{
			if (!SuppressSave)
			{
				try
				{
					// The folder is created first because WriteAllText cannot create missing
					// directories; CreateDirectory does nothing when the folder already exists.
					Directory.CreateDirectory(Dir);
					File.WriteAllText(FilePath, ToJson().ToText(), Encoding.UTF8);
				}
				catch
				{
				}
			}
		}

		/// <summary>
		/// Each list becomes an array under its own key, and the array is written even when the
		/// list is empty, so Load finds all four sections.
		/// </summary>
		public JVal ToJson()
		{
			JVal root = JVal.Obj();
			JVal templates = JVal.Arr();
			foreach (FrameTemplate template in Templates)
			{
				templates.Add(template.ToJson());
			}
			root.Set("templates", templates);
			JVal crcs = JVal.Arr();
			foreach (CrcSpec customCrc in CustomCrcs)
			{
				crcs.Add(CrcJson(customCrc));
			}
			root.Set("customCrcs", crcs);
			JVal sessions = JVal.Arr();
			foreach (SessionConfig session in Sessions)
			{
				sessions.Add(session.ToJson());
			}
			root.Set("sessions", sessions);
			JVal history = JVal.Arr();
			foreach (string item in History)
			{
				history.Add(JVal.Of(item));
			}
			root.Set("history", history);
			return root;
		}

		public static AppConfig Load()
		{
			AppConfig appConfig = new AppConfig();
			try
			{
				// With no file at all, the result holds only the sample template; sessions, CRCs
				// and history stay empty.
				if (!File.Exists(FilePath))
				{
					appConfig.Templates.Add(FrameTemplate.Sample());
					return appConfig;
				}
				JVal root = JVal.Parse(File.ReadAllText(FilePath, Encoding.UTF8));
				JVal templates = root.Get("templates");
				if (templates != null && templates.Type == JVal.Kind.Arr)
				{
					foreach (JVal item in templates.Items)
					{
						appConfig.Templates.Add(FrameTemplate.FromJson(item));
					}
				}
				JVal crcs = root.Get("customCrcs");
				if (crcs != null && crcs.Type == JVal.Kind.Arr)
				{
					foreach (JVal item in crcs.Items)
					{
						// A CRC entry whose hex text fails to parse throws here, and the catch
						// below then leaves sessions and history unread.
						appConfig.CustomCrcs.Add(CrcFromJson(item));
					}
				}
				JVal sessions = root.Get("sessions");
				if (sessions != null && sessions.Type == JVal.Kind.Arr)
				{
					foreach (JVal item in sessions.Items)
					{
						appConfig.Sessions.Add(SessionConfig.FromJson(item));
					}
				}
				JVal history = root.Get("history");
				if (history != null && history.Type == JVal.Kind.Arr)
				{
					foreach (JVal item in history.Items)
					{
						// Entries in the history array that are not strings are dropped without
						// notice.
						if (item.Type == JVal.Kind.Str)
						{
							appConfig.History.Add(item.S);
						}
					}
				}
			}
			catch
			{
			}
			// Also covers a file whose templates array is empty, and a parse that threw before any
			// template was added.
			if (appConfig.Templates.Count == 0)
			{
				appConfig.Templates.Add(FrameTemplate.Sample());
			}
			return appConfig;
		}

		/// <summary>
		/// Poly, Init and XorOut are written as uppercase hex without a prefix, for example 0x8005
		/// becomes "8005", which is the form CrcFromJson reads back with NumberStyles.HexNumber.
		/// </summary>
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

		/// <summary>
		/// Missing keys get fallbacks: name "Custom", width 16, poly 8005, init FFFF, xorout 0, and
		/// both reflect flags true; a string that is not hex makes ulong.Parse throw to the caller.
		/// </summary>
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
