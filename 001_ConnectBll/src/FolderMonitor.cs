using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Timers;

namespace Connect.Bll
{
	/// <summary>
	/// One watcher per plugin ID. Each watcher uploads files that change in that plugin's
	/// MonitorFolder.
	/// </summary>
	public static class FolderMonitor
	{
		private static readonly Dictionary<int, IPluginFileSystemWatcher> watchers = new Dictionary<int, IPluginFileSystemWatcher>();
		private static HashSet<string> changedFiles = new HashSet<string>();
		private static Logger _log = LogManager.GetCurrentClassLogger().WithProperty("unit", "AddOn");

		// File system watcher constants
		// https://msdn.microsoft.com/en-us/library/ms681382.aspx
		private const Int32 ERROR_SHARING_VIOLATION = 32;
		/// <summary>
		/// IsFileLocked compares the low 16 bits of the exception's HRESULT against these codes.
		/// </summary>
		private const Int32 ERROR_LOCK_VIOLATION = 33;
		// The time interval in which subsequent file changed checks are ignored
		private const Int32 FILE_CHANGED_EVENT_THROTTLE = 500;
		// When uploading a file that is in use, this is the delay after which a retry is done
		private const Int32 LOCKED_FILE_RETRY_DELAY = 1000;

		public static IPlatformProvider PlatformProvider { get; set; }

		public static void AddWatchers(IEnumerable<PluginItem> items)
		{
			foreach (var item in items)
			{
				AddWatcher(item);
			}
		}

		public static void AddWatcher(PluginItem item)
		{
			_log.Info("Adding file system watcher for plugin ID {0}, directory '{1}'", item.PluginID, item.MonitorFolder);
			// A missing folder leaves any existing watcher for this plugin in place.
			if (!Directory.Exists(item.MonitorFolder))
			{
				_log.Warn("Directory '{0}' doesn't exist -> not monitoring", item.MonitorFolder);
				return;
			}

			// The new watcher is already running when the old one for the same plugin is stopped
			// and replaced.
			var watcher = PlatformProvider.CreatePluginFileSystemWatcher(item);
			watcher.Changed = OnChanged;
			watcher.Start();
			if (watchers.ContainsKey(item.PluginID))
			{
				RemoveWatcher(item.PluginID);
			}
			watchers[item.PluginID] = watcher;
		}

		public static void RemoveWatcher(int pluginID)
		{
			if (watchers.ContainsKey(pluginID))
			{
				watchers[pluginID].Stop();
				watchers.Remove(pluginID);
			}
		}

		private static void OnChanged(Object sender, FileInfo e)
		{
			// The file may be gone by the time the event is handled.
			if (!File.Exists(e.FullName) || File.GetAttributes(e.FullName).HasFlag(FileAttributes.Directory))
			{
				return; // Filter out directories and non-existing files
			}

			lock (changedFiles)
			{ // Avoid (mostly) double execution due to changed being fired twice https://stackoverflow.com/a/3667940/388738
				// The path stays in the set until the throttle timer after the upload removes it,
				// so events during the upload are dropped.
				if (changedFiles.Contains(e.FullName))
				{
					return;
				}
				changedFiles.Add(e.FullName);
			}

			var watcher = (IPluginFileSystemWatcher)sender;
			PluginItem item = watcher.PluginItem;
			_log.Info("File OnChanged event triggered for plugin ID {0}, directory '{1}, file '{2}'", item.PluginID, item.MonitorFolder, e.Name);

			// Since we can't differentiate between File.Create and File.Move, wait for the file to be created.
			// Otherwise we'd be uploading the file twice in case of File.Create, because it's first created as
			// empty and the event is triggered and then it is filled and the event is triggered again.
			EasyTimer.SetTimeout(async () =>
			{
				Exception exception = null;
				bool mustRetry;
				do
				{
					mustRetry = false;
					try
					{
						var finfo = new FileInfo(e.FullName);
						// MaxFileSize is in megabytes, e.g. 10 -> 10,485,760 bytes. The 1024L
						// keeps the product a long.
						if (finfo.Length > Settings.Root.MaxFileSize * 1024L * 1024L)
						{
							// If the file is definitely too big, don't even bother trying to upload it
							break;
						}

						// FileShare.None fails while another process still holds the file. That is
						// how a file that is still being written gets detected.
						using (var stream = File.Open(e.FullName, FileMode.Open, FileAccess.Read, FileShare.None))
						{
							_log.Info("Uploading file '{0}' to obvoDex with plugin ID {1}, endpoint {2}, API token {3}", e.FullName,
								item.PluginID, item.Endpoint, TokenHelper.obfusicateToken(item.ApiToken));
							PlatformProvider.ShowTooltip($"Uploading file '{e.Name}'.");
							var api = new APIClient(PlatformProvider);
							await api.uploadPluginFile(item, e.Name, finfo.LastWriteTimeUtc, stream);
						}
					}
					catch (IOException ex)
					{
						// A locked file is retried every second with no upper limit. Thread.Sleep
						// blocks the thread running the callback.
						if (IsFileLocked(ex))
						{
							_log.Debug("File '{0}' is locked. Waiting for unlock before uploading.", e.FullName);
							mustRetry = true;
							Thread.Sleep(LOCKED_FILE_RETRY_DELAY); // Try again after a short period of time
						}
						else
						{
							exception = ex;
						}
					}
					catch (AggregateException ex)
					{
						// Only the first inner exception is reported.
						exception = ex.InnerExceptions.First();
					}
					catch (Exception ex)
					{
						exception = ex;
					}
				}
				while (mustRetry);
				if (exception != null)
				{
					_log.Error(exception, "File '{0}' could not be uploaded.", e.FullName);
					PlatformProvider.ShowTooltip(string.Format("File '{0}' could not be uploaded. Reason: {1}.", e.Name, exception.Message));
				}

				// The path is released 500 ms after the upload attempt, so later edits trigger an
				// upload again.
				var changedTimer = new System.Timers.Timer(FILE_CHANGED_EVENT_THROTTLE) { AutoReset = false };
				changedTimer.Elapsed += delegate (object timerElapsedSender, ElapsedEventArgs timerElapsedArgs)
				{
					lock (changedFiles)
						changedFiles.Remove(e.FullName);
				};
				changedTimer.Start();
			}, 100);

		}

		private static bool IsFileLocked(IOException ex)
		{
			// Masking keeps the low 16 bits, e.g. HRESULT 0x80070020 -> 32, a sharing violation.
			int errorCode = Marshal.GetHRForException(ex) & ((1 << 16) - 1);
			return errorCode == ERROR_SHARING_VIOLATION || errorCode == ERROR_LOCK_VIOLATION;
		}
	}
}
