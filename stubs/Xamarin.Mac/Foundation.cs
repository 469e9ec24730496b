// Stand-in for Xamarin.Mac's Foundation on a machine without macOS: what macOS would show is
// one line on standard output; "main thread" work runs under one host lock.
using System;
using System.IO;
using System.Threading;
using AppKit;

namespace Foundation
{
	[AttributeUsage(AttributeTargets.Class)]
	public class RegisterAttribute : Attribute
	{
		public RegisterAttribute(string name) { Name = name; }
		public string Name { get; }
	}

	[AttributeUsage(AttributeTargets.Constructor | AttributeTargets.Method | AttributeTargets.Property)]
	public class ExportAttribute : Attribute
	{
		/// <summary>
		/// The selector is dropped here; Xamarin.Mac's ExportAttribute keeps it in its Selector
		/// property.
		/// </summary>
		public ExportAttribute(string selector) { }
	}

	public class NSCoder
	{
	}

	public class NSNotification
	{
	}

	public class NSObject
	{
		public NSObject() { }
		public NSObject(IntPtr handle) { }
		public NSObject(NSCoder coder) { }

		public virtual void AwakeFromNib() { }

		public void InvokeOnMainThread(Action action)
		{
			lock (NSApplication.HostLock)
				action();
		}
	}

	public class NSUrl : NSObject
	{
		public NSUrl(string urlString) { AbsoluteString = urlString; }
		public static NSUrl FromFilename(string path) { return new NSUrl(new Uri(System.IO.Path.GetFullPath(path)).AbsoluteUri); }
		public string AbsoluteString { get; }
		public string Path { get { return new Uri(AbsoluteString).LocalPath; } }
	}

	public class NSBundle : NSObject
	{
		public static NSBundle MainBundle { get; } = new NSBundle();
		/// <summary>
		/// A Resources folder beside the program's base folder; in Xamarin.Mac, ResourcePath is the
		/// Resources folder inside the app bundle.
		/// </summary>
		public string ResourcePath { get { return System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources"); } }
	}

	public class NSTimer : NSObject
	{
		private Timer timer;

		/// <summary>Fires once, on the main thread.</summary>
		public static NSTimer CreateScheduledTimer(double seconds, Action<NSTimer> block)
		{
			var nsTimer = new NSTimer();
			nsTimer.timer = new Timer(state => nsTimer.InvokeOnMainThread(() => block(nsTimer)), null, (int)(seconds * 1000), Timeout.Infinite);
			return nsTimer;
		}
	}

	public class NSUserNotification : NSObject
	{
		public string Title { get; set; }
		public string InformativeText { get; set; }
	}

	public class NSUserNotificationCenter : NSObject
	{
		public static NSUserNotificationCenter DefaultUserNotificationCenter { get; } = new NSUserNotificationCenter();

		public void DeliverNotification(NSUserNotification notification)
		{
			Console.WriteLine("[notification] {0}: {1}", notification.Title, notification.InformativeText);
		}
	}
}
