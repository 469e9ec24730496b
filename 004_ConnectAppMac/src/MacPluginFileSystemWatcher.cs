using System;
using System.IO;
using Connect.Bll;
using CoreServices;
using CoreFoundation;
using Foundation;

namespace Connect.App.Mac
{
	/// <summary>
	/// Reports file changes in PluginItem.MonitorFolder through the Changed callback; PluginItem
	/// must be set before Start.
	/// </summary>
	public class MacPluginFileSystemWatcher : NSObject, IPluginFileSystemWatcher
	{
		private FSEventStream watcher;

		public MacPluginFileSystemWatcher ()
		{
		}

		public Connect.Bll.PluginItem PluginItem { get; set; }
		public Action<object, System.IO.FileInfo> Changed { get; set; }

		public void Start()
		{
			// Events are coalesced over three seconds, and FileEvents asks for per-file events
			// rather than per-directory ones.
			watcher = new FSEventStream(
				new string[]{ PluginItem.MonitorFolder },
				TimeSpan.FromSeconds(3),
				FSEventStreamCreateFlags.FileEvents);
			watcher.Events += FSHandler;
			// Events are delivered on the run loop of the thread calling Start, so that thread
			// must keep its run loop running.
			watcher.ScheduleWithRunLoop(CFRunLoop.Current);
			watcher.Start();
		}

		/// <summary>
		/// Start must have been called first, otherwise watcher is null.
		/// </summary>
		public void Stop()
		{
			watcher.Stop();
			watcher.Dispose();
		}
		
		public void FSHandler(object sender, FSEventStreamEventsArgs args)
		{
			if (Changed != null) 
			{
				foreach(FSEvent evt in args.Events)
				{
					FileInfo fileInfo = new FileInfo (evt.Path);
					// Directory events are ignored; only file paths reach Changed.
					if ((evt.Flags & FSEventStreamEventFlags.ItemIsFile) != 0)
					{
						//Drop events on invisible files
						//Changes to a plugin need to be downloaded to the server or if it 
						//is updated on the server it need to be downloaded to the local machine
						if (((evt.Flags & FSEventStreamEventFlags.ItemCreated) != 0
							|| (evt.Flags & FSEventStreamEventFlags.ItemModified) != 0
							|| (evt.Flags & FSEventStreamEventFlags.ItemRenamed) != 0)
							&& !fileInfo.Name.Equals(".DS_Store"))
						{
							// One event may carry several flags, but Changed is called once per
							// event.
							Changed(this, fileInfo);
						}
					}
				}
			}
		}
	}
}
