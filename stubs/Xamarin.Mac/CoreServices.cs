// Stand-in for Xamarin.Mac's CoreServices, CoreFoundation and CoreGraphics: FSEventStream
// watches for real through FileSystemWatcher and raises the events macOS would.
using System;
using System.IO;
using System.Linq;

namespace System
{
	/// <summary>Xamarin.Mac's native integer.</summary>
	public struct nint
	{
		private readonly long value;
		public nint(long value) { this.value = value; }
		public static implicit operator nint(int value) { return new nint(value); }
		public static implicit operator long(nint value) { return value.value; }
		public static explicit operator int(nint value) { return (int)value.value; }
		public override string ToString() { return value.ToString(); }
	}
}

namespace CoreGraphics
{
	public struct CGRect
	{
		public CGRect(double x, double y, double width, double height) { }
	}
}

namespace CoreFoundation
{
	public class CFRunLoop
	{
		public static CFRunLoop Current { get; } = new CFRunLoop();
	}
}

namespace CoreServices
{
	[Flags]
	public enum FSEventStreamCreateFlags : uint
	{
		FileEvents = 0x10
	}

	[Flags]
	public enum FSEventStreamEventFlags : uint
	{
		ItemCreated = 0x100,
		ItemRenamed = 0x800,
		ItemModified = 0x1000,
		ItemIsFile = 0x10000,
		ItemIsDir = 0x20000
	}

	public struct FSEvent
	{
		public string Path { get; set; }
		public FSEventStreamEventFlags Flags { get; set; }
	}

	public class FSEventStreamEventsArgs : EventArgs
	{
		public FSEventStreamEventsArgs(FSEvent[] events) { Events = events; }
		public FSEvent[] Events { get; }
	}

	public class FSEventStream : IDisposable
	{
		private readonly FileSystemWatcher[] watchers;

		public event EventHandler<FSEventStreamEventsArgs> Events;

		/// <summary>
		/// Latency and the create flags are ignored here: each watcher event goes out at once as a
		/// one-element batch, while macOS coalesces events over the latency.
		/// </summary>
		public FSEventStream(string[] pathsToWatch, TimeSpan latency, FSEventStreamCreateFlags flags)
		{
			watchers = pathsToWatch.Select(path => new FileSystemWatcher(path) { IncludeSubdirectories = true }).ToArray();
			foreach (var watcher in watchers)
			{
				watcher.Created += (sender, e) => raise(e.FullPath, FSEventStreamEventFlags.ItemCreated);
				watcher.Changed += (sender, e) => raise(e.FullPath, FSEventStreamEventFlags.ItemModified);
				watcher.Renamed += (sender, e) => raise(e.FullPath, FSEventStreamEventFlags.ItemRenamed);
			}
		}

		private void raise(string path, FSEventStreamEventFlags flags)
		{
			flags |= Directory.Exists(path) ? FSEventStreamEventFlags.ItemIsDir : FSEventStreamEventFlags.ItemIsFile;
			Events?.Invoke(this, new FSEventStreamEventsArgs(new[] { new FSEvent { Path = path, Flags = flags } }));
		}

		/// <summary>
		/// Does nothing here; in Xamarin.Mac, scheduling is what makes the stream deliver its
		/// callbacks on that run loop, while here events arrive on FileSystemWatcher's threads.
		/// </summary>
		public void ScheduleWithRunLoop(CoreFoundation.CFRunLoop runLoop) { }

		public bool Start()
		{
			foreach (var watcher in watchers)
				watcher.EnableRaisingEvents = true;
			return true;
		}

		public void Stop()
		{
			foreach (var watcher in watchers)
				watcher.EnableRaisingEvents = false;
		}

		public void Dispose()
		{
			foreach (var watcher in watchers)
				watcher.Dispose();
		}
	}
}
