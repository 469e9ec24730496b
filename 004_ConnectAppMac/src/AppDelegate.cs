/*
 * Starts the menu-bar app and handles the URLs it is asked to open. Launch runs in a fixed order:
 * JSON settings, the private folders, the SQLite database, then the settings. Next the platform
 * provider is handed to FolderMonitor before any watcher is added, and the sync monitor starts.
 * Last come the status item with its menu and the splash window. An opened URL is ignored if it is
 * the protocol test string, sent to ZPLHelper if it starts with "zplprint:", and loaded as a meta
 * file otherwise.
 */
using System;
using System.IO;
using AppKit;
using Connect.Bll;
using Connect.Dal.Mac;
using Foundation;

namespace Connect.App.Mac
{
	[Register("AppDelegate")]
	public class AppDelegate : NSApplicationDelegate
	{
		public MacPlatformProvider PlatformProvider { get; private set; }
		public NSStatusItem StatusItem { get; private set; }
		public AddOnsWindowController AddOnsWindow { get; private set; }

		public override void DidFinishLaunching(NSNotification notification)
		{
			CustomJsonSettings.InitJsonSettings();
			// Every value of PrivateFolders gets its folder. CreateDirectory does nothing for
			// folders that already exist, so this is safe to repeat at every launch.
			foreach (StaticEnums.PrivateFolders folder in Enum.GetValues(typeof(StaticEnums.PrivateFolders)))
			{
				Directory.CreateDirectory(FileContainer.userFolderPath(folder));
			}
			MonoSQLiteDB.Create(Path.Combine(FileContainer.userFolderPath(), "obvoDexConnect.sqlite"));
			Settings.Load();
			PlatformProvider = new MacPlatformProvider();
			// The provider must be set before AddWatchers, because the watchers are created
			// through it.
			FolderMonitor.PlatformProvider = PlatformProvider;
			FolderMonitor.AddWatchers(Settings.Root.Plugins);
			PlatformProvider.startSyncMonitor();
			StatusItem = NSStatusBar.SystemStatusBar.CreateStatusItem(NSStatusItemLength.Variable);
			StatusItem.Title = Statics.PRODNAME;
			StatusItem.Menu = new NSMenu();
			StatusItem.Menu.AddItem(new NSMenuItem("Add-ons…", (sender, e) => showAddOns()));
			StatusItem.Menu.AddItem(new NSMenuItem("Quit", (sender, e) => NSApplication.SharedApplication.Terminate(this)));
			new SplashWindowController().Show();
		}

		private void showAddOns()
		{
			// The window is built once and then reused. ReloadData makes it show plugins added or
			// removed since it was last open.
			AddOnsWindow = AddOnsWindow ?? new AddOnsWindowController();
			AddOnsWindow.TableView.ReloadData();
			AddOnsWindow.ShowWindow(this);
		}

		public override void OpenUrls(NSApplication application, NSUrl[] urls)
		{
			foreach (var url in urls)
			{
				var argument = url.AbsoluteString;
				// The test string is compared without regard to case and is skipped without being
				// handled.
				if (argument.Equals(Statics.PROTOCOL_TEST_STRING, StringComparison.InvariantCultureIgnoreCase))
				{
					continue;
				}
				if (argument.StartsWith("zplprint:", StringComparison.InvariantCultureIgnoreCase))
				{
					new ZPLHelper(PlatformProvider).handlePrint(argument);
				}
				else
				{
					FileContainer.LoadMetaFile(argument, PlatformProvider);
				}
			}
		}
	}
}
