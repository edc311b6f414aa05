using System;
using System.Collections.Generic;

namespace CommStudio.Core
{
	public static class AppState
	{
		private static AppConfig _config;

		private static ModbusSlaveStore _shared;

		public static AppConfig Config
		{
			get
			{
				// Config is loaded on first access, and every later read returns that same
				// instance.
				if (_config == null)
				{
					_config = AppConfig.Load();
				}
				return _config;
			}
		}

		public static ModbusSlaveStore SharedSlave
		{
			get
			{
				// One slave store is created on first use and shared by all callers.
				if (_shared == null)
				{
					_shared = new ModbusSlaveStore();
				}
				return _shared;
			}
		}

		public static event EventHandler TemplatesChanged;

		public static void NotifyTemplatesChanged()
		{
			// Copying the delegate first keeps a handler removed after the null check from causing
			// a null invocation.
			EventHandler templatesChanged = AppState.TemplatesChanged;
			if (templatesChanged != null)
			{
				templatesChanged(null, EventArgs.Empty);
			}
		}

		public static List<FrameTemplate> Templates => Config.Templates;

		public static void Save()
		{
			try
			{
				// Exceptions from saving are caught and discarded, so Save never throws.
				Config.Save();
			}
			catch
			{
			}
		}
	}
}
