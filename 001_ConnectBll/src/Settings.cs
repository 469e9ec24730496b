/*
 * Loads and saves RootItem as settings.json in the per-user application folder and holds it in the
 * static Root property. A missing or unreadable file falls back to an empty RootItem, and Save
 * logs failures instead of throwing.
 */
using Newtonsoft.Json;
using NLog;
using System;
using System.IO;
using System.Text;

namespace Connect.Bll
{
	public static class Settings
	{
		private static Logger _log = LogManager.GetCurrentClassLogger().WithProperty("unit", "AddOn");
		public static RootItem Root { get; set; }

		public static void Load()
		{
			string settingsFilename = Path.Combine(FileContainer.userFolderPath(), "settings.json");
			if (File.Exists(settingsFilename))
			{
				try
				{
					_log.Info("Loading settings file '{0}'", settingsFilename);
					Root = JsonConvert.DeserializeObject<RootItem>(File.ReadAllText(settingsFilename, Encoding.UTF8));
				}
				catch (Exception ex)
				{
					_log.Warn(ex, "Could not load settings file '{0}'", settingsFilename);
					Root = new RootItem();
				}
			}
			else
			{
				// Nothing is written here; the file appears on the next Save.
				_log.Info("Settings file '{0}' doesn't exist. Creating.", settingsFilename);
				Root = new RootItem();
			}
		}

		public static void Save()
		{
			string settingsFilename = Path.Combine(FileContainer.userFolderPath(), "settings.json");
			try
			{
				_log.Info("Saving settings file '{0}'", settingsFilename);
				// SerializeObject picks up JsonConvert.DefaultSettings, so the file is camelCase
				// and indented once CustomJsonSettings.InitJsonSettings has run.
				string json = JsonConvert.SerializeObject(Root);
				File.WriteAllText(settingsFilename, json, Encoding.UTF8);
			}
			catch (Exception ex)
			{
				_log.Error(ex, "Could not save settings file '{0}'", settingsFilename);
			}
		}
	}
}
