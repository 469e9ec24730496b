// Stand-in for Xamarin.Mac's AppKit. NSApplication.Main is the host: it hands each argument and
// each line of standard input to the delegate's OpenUrls when its scheme is registered in
// Info.plist, and any other line to the status-menu item with that title.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using CoreGraphics;
using Foundation;

namespace AppKit
{
	public class NSResponder : NSObject
	{
		public NSResponder() { }
		public NSResponder(IntPtr handle) : base(handle) { }
		public NSResponder(NSCoder coder) : base(coder) { }

		public virtual bool BecomeFirstResponder() { return true; }
	}

	public class NSApplicationDelegate : NSObject
	{
		public virtual void DidFinishLaunching(NSNotification notification) { }
		public virtual void OpenUrls(NSApplication application, NSUrl[] urls) { }
	}

	public class NSApplication : NSResponder
	{
		internal static readonly object HostLock = new object();

		public static NSApplication SharedApplication { get; } = new NSApplication();
		public NSApplicationDelegate Delegate { get; set; }

		public static void Init() { }

		public static void Main(string[] args)
		{
			var app = SharedApplication;
			var plist = XDocument.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Info.plist"));
			var schemes = plist.Descendants("key").Where(key => key.Value == "CFBundleURLSchemes")
				.SelectMany(key => ((XElement)key.NextNode).Elements("string")).Select(scheme => scheme.Value).ToList();
			app.InvokeOnMainThread(() => app.Delegate.DidFinishLaunching(new NSNotification()));
			foreach (var line in args.Concat(readLines()).Select(line => line.Trim()).Where(line => line.Length > 0))
			{
				var colon = line.IndexOf(':');
				if (colon > 0 && schemes.Contains(line.Substring(0, colon), StringComparer.OrdinalIgnoreCase))
				{
					app.InvokeOnMainThread(() => app.Delegate.OpenUrls(app, new[] { new NSUrl(line) }));
					continue;
				}
				foreach (var menu in NSStatusBar.SystemStatusBar.Items.Select(statusItem => statusItem.Menu).Where(menu => menu != null))
				{
					var index = Array.FindIndex(menu.Items, menuItem => menuItem.Title == line);
					if (index >= 0)
						app.InvokeOnMainThread(() => menu.PerformActionForItem(index));
				}
			}
			Thread.Sleep(Timeout.Infinite);
		}

		private static IEnumerable<string> readLines()
		{
			string line;
			while ((line = Console.In.ReadLine()) != null)
				yield return line;
		}

		/// <summary>
		/// This does nothing here, unlike AppKit, which brings the application to the front.
		/// </summary>
		public void ActivateIgnoringOtherApps(bool flag) { }

		/// <summary>
		/// This exits at once with code 0, unlike AppKit, which first asks the delegate whether to
		/// terminate.
		/// </summary>
		public void Terminate(NSObject sender)
		{
			Console.Out.Flush();
			Environment.Exit(0);
		}
	}

	public class NSView : NSResponder
	{
		public NSView() { }
		public NSView(CGRect frameRect) { }

		public NSWindow Window { get; internal set; }
		public void AddSubview(NSView view)
		{
			// Only the window is passed on. The view is not kept as a subview, unlike in AppKit.
			view.Window = Window;
		}
	}

	public class NSControl : NSView
	{
		public NSControl() { }
		public NSControl(CGRect frameRect) : base(frameRect) { }

		public event EventHandler Activated;
		public string StringValue { get; set; }

		protected void OnActivated() { Activated?.Invoke(this, EventArgs.Empty); }
	}

	public class NSButton : NSControl
	{
		public NSButton() { }
		public NSButton(CGRect frameRect) : base(frameRect) { }

		public string Title { get; set; }

		public void PerformClick(NSObject sender) { OnActivated(); }
	}

	public class NSPopUpButton : NSButton
	{
		private readonly List<string> items = new List<string>();

		public NSPopUpButton(CGRect frameRect, bool pullsDown) : base(frameRect) { }

		public void AddItems(string[] itemTitles) { items.AddRange(itemTitles); }
		/// <summary>
		/// This always reports the first item, or -1 when the list is empty, unlike AppKit, which
		/// reports the item the user picked.
		/// </summary>
		public nint IndexOfSelectedItem { get { return items.Count > 0 ? 0 : -1; } }
	}

	public class NSTextField : NSControl
	{
		public NSTextField(CGRect frameRect) : base(frameRect) { }

		public static NSTextField CreateLabel(string stringValue) { return new NSTextField(new CGRect()) { StringValue = stringValue }; }
	}

	public class NSProgressIndicator : NSView
	{
		private double doubleValue;

		public NSProgressIndicator(CGRect frameRect) : base(frameRect) { }

		public bool Indeterminate { get; set; }
		public double MinValue { get; set; }
		public double MaxValue { get; set; }
		public double DoubleValue
		{
			get { return doubleValue; }
			set { doubleValue = value; Console.WriteLine("[progress] {0} {1}%", Window?.Title, value); }
		}
	}

	public class NSScrollView : NSView
	{
		public NSScrollView(CGRect frameRect) : base(frameRect) { }

		public NSView DocumentView { get; set; }
	}

	public class NSTableColumn : NSObject
	{
		public NSTableColumn(string identifier) { Identifier = identifier; }

		public string Identifier { get; }
		public string Title { get; set; }
	}

	public class NSTableViewDataSource : NSObject
	{
		public virtual nint GetRowCount(NSTableView tableView) { return 0; }
	}

	public class NSTableViewDelegate : NSObject
	{
		public virtual NSView GetViewForItem(NSTableView tableView, NSTableColumn tableColumn, nint row) { return null; }
	}

	public class NSTableView : NSControl
	{
		private readonly List<NSTableColumn> columns = new List<NSTableColumn>();

		public NSTableView(CGRect frameRect) : base(frameRect) { }

		public NSTableViewDataSource DataSource { get; set; }
		public NSTableViewDelegate Delegate { get; set; }

		public void AddColumn(NSTableColumn tableColumn) { columns.Add(tableColumn); }
		public NSTableColumn[] TableColumns() { return columns.ToArray(); }
		/// <summary>
		/// This does nothing here, so GetRowCount and GetViewForItem are never called. AppKit
		/// instead asks the data source and the delegate again.
		/// </summary>
		public void ReloadData() { }
	}

	[Flags]
	public enum NSWindowStyle : ulong
	{
		Titled = 1 << 0,
		Closable = 1 << 1
	}

	public enum NSBackingStore : ulong
	{
		Buffered = 2
	}

	public class NSWindow : NSResponder
	{
		public NSWindow(IntPtr handle) : base(handle) { ContentView = new NSView { Window = this }; }
		public NSWindow(NSCoder coder) : base(coder) { ContentView = new NSView { Window = this }; }
		public NSWindow(CGRect contentRect, NSWindowStyle aStyle, NSBackingStore bufferingType, bool deferCreation) { ContentView = new NSView { Window = this }; }

		public string Title { get; set; }
		public NSView ContentView { get; set; }

		/// <summary>
		/// Both methods only print a line, unlike AppKit, which shows or closes the window.
		/// </summary>
		public void MakeKeyAndOrderFront(NSObject sender) { Console.WriteLine("[window] {0} shown", GetType().Name); }
		public void Close() { Console.WriteLine("[window] {0} closed", GetType().Name); }
	}

	public class NSWindowController : NSResponder
	{
		public NSWindowController(IntPtr handle) : base(handle) { }
		public NSWindowController(NSCoder coder) : base(coder) { }
		public NSWindowController(NSWindow window) { Window = window; }

		/// <summary>Loads Resources/windowNibName.xib: its window's customClass, through its [Register] name.</summary>
		public NSWindowController(string windowNibName)
		{
			var window = XDocument.Load(Path.Combine(NSBundle.MainBundle.ResourcePath, windowNibName + ".xib")).Descendants("window").First();
			var className = (string)window.Attribute("customClass");
			var type = AppDomain.CurrentDomain.GetAssemblies()
				.Where(assembly => assembly.GetReferencedAssemblies().Any(reference => reference.Name == "Xamarin.Mac"))
				.SelectMany(assembly => assembly.GetTypes())
				.First(candidate => candidate.GetCustomAttribute<RegisterAttribute>(false)?.Name == className);
			Window = (NSWindow)Activator.CreateInstance(type, new NSCoder());
			Window.Title = (string)window.Attribute("title");
			Window.AwakeFromNib();
			AwakeFromNib();
		}

		public NSWindow Window { get; set; }

		public void ShowWindow(NSObject sender) { Window.MakeKeyAndOrderFront(sender); }
		public void Close() { Window.Close(); }
	}

	public enum NSAlertButtonReturn
	{
		First = 1000
	}

	/// <summary>RunModal shows the alert as one line and returns the first button.</summary>
	public class NSAlert : NSObject
	{
		public string MessageText { get; set; }
		public string InformativeText { get; set; }
		public NSView AccessoryView { get; set; }

		/// <summary>
		/// The button is not kept, so RunModal cannot tell buttons apart. AppKit adds the button to
		/// the alert.
		/// </summary>
		public NSButton AddButton(string title) { return new NSButton { Title = title }; }

		public nint RunModal()
		{
			Console.WriteLine("[alert] {0}: {1}", MessageText, InformativeText);
			return (int)NSAlertButtonReturn.First;
		}
	}

	public enum NSModalResponse
	{
		Cancel = 0,
		OK = 1
	}

	/// <summary>RunModal reads the chosen path as one line of standard input; an empty line cancels.</summary>
	public class NSOpenPanel : NSObject
	{
		public static NSOpenPanel OpenPanel { get { return new NSOpenPanel(); } }

		public bool CanChooseFiles { get; set; }
		public bool CanChooseDirectories { get; set; }
		public NSUrl DirectoryUrl { get; set; }
		public NSUrl Url { get; private set; }

		public nint RunModal()
		{
			Console.WriteLine("[window] NSOpenPanel shown");
			var path = Console.In.ReadLine();
			if (string.IsNullOrWhiteSpace(path))
				return (int)NSModalResponse.Cancel;
			Url = NSUrl.FromFilename(path.Trim());
			return (int)NSModalResponse.OK;
		}
	}

	public class NSWorkspace : NSObject
	{
		public static NSWorkspace SharedWorkspace { get; } = new NSWorkspace();

		/// <summary>
		/// This only prints the path and tells whether the file exists, unlike AppKit, which opens
		/// the file in its default application.
		/// </summary>
		public bool OpenFile(string fullPath)
		{
			Console.WriteLine("[open] {0}", fullPath);
			return File.Exists(fullPath);
		}
	}

	public class NSMenuItem : NSObject
	{
		public NSMenuItem(string title, EventHandler handler)
		{
			Title = title;
			Activated += handler;
		}

		public event EventHandler Activated;
		public string Title { get; set; }

		internal void OnActivated() { Activated?.Invoke(this, EventArgs.Empty); }
	}

	public class NSMenu : NSObject
	{
		private readonly List<NSMenuItem> items = new List<NSMenuItem>();

		public NSMenuItem[] Items { get { return items.ToArray(); } }

		public void AddItem(NSMenuItem newItem) { items.Add(newItem); }
		public void PerformActionForItem(nint index) { items[(int)index].OnActivated(); }
	}

	public enum NSStatusItemLength
	{
		Variable = -1
	}

	public class NSStatusItem : NSObject
	{
		public string Title { get; set; }
		public NSMenu Menu { get; set; }
	}

	public class NSStatusBar : NSObject
	{
		internal readonly List<NSStatusItem> Items = new List<NSStatusItem>();

		public static NSStatusBar SystemStatusBar { get; } = new NSStatusBar();

		/// <summary>
		/// The length is ignored here. AppKit uses it to size the item.
		/// </summary>
		public NSStatusItem CreateStatusItem(NSStatusItemLength length)
		{
			var item = new NSStatusItem();
			Items.Add(item);
			return item;
		}
	}
}
