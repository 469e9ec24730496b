/*
 * Shows a window with one table row for each plugin in Settings.Root.Plugins. The delegate builds
 * each cell as a label or as a button. A button click goes back to handleTableDataAction through
 * IAddOnTableDataActionHandler, carrying the plugin's ID. Delete drops the plugin's folder watcher
 * and the plugin itself. Edit asks for a new folder and adds a watcher for it. Both actions then
 * save the settings and reload the table. The data source and the delegate read the live settings
 * list each time, so the table shows whatever that list holds when it is reloaded.
 */
using System;
using AppKit;
using Connect.Bll;
using CoreGraphics;
using Foundation;

namespace Connect.App.Mac
{
	/// <summary>
	/// The add-ons window: a row for each of Settings.Root.Plugins with its name, its folder, an
	/// Edit and a Delete button.
	/// </summary>
	public class AddOnsWindowController : NSWindowController, IAddOnTableDataActionHandler
	{
		/// <summary>
		/// Each identifier is used as the column title and as the key that GetViewForItem switches
		/// on. "Name" and "Folder" give labels, "Edit" gives an Edit button, and any other
		/// identifier gives a Delete button.
		/// </summary>
		private static readonly string[] columns = { "Name", "Folder", "Edit", "Delete" };

		public NSTableView TableView { get; }

		public AddOnsWindowController() : base(new NSWindow(new CGRect(0, 0, 640, 300), NSWindowStyle.Titled | NSWindowStyle.Closable, NSBackingStore.Buffered, false) { Title = "Add-ons" })
		{
			TableView = new NSTableView(new CGRect(0, 0, 640, 300)) { DataSource = new AddOnsDataSource(), Delegate = new AddOnsDelegate(this) };
			foreach (var column in columns)
			{
				TableView.AddColumn(new NSTableColumn(column) { Title = column });
			}
			Window.ContentView.AddSubview(new NSScrollView(new CGRect(0, 0, 640, 300)) { DocumentView = TableView });
		}

		public void handleTableDataAction(DataAction dataAction, int pluginId)
		{
			// The button captured the PluginID, not the row number, so the plugin is looked up by
			// ID when it is clicked.
			var plugin = Settings.Root.GetPluginByID(pluginId);
			if (dataAction == DataAction.Delete)
			{
				// The watcher is removed before the plugin leaves the list.
				FolderMonitor.RemoveWatcher(pluginId);
				Settings.Root.Plugins.Remove(plugin);
			}
			else
			{
				var panel = NSOpenPanel.OpenPanel;
				panel.CanChooseFiles = false;
				panel.CanChooseDirectories = true;
				panel.DirectoryUrl = NSUrl.FromFilename(plugin.MonitorFolder);
				// A cancelled panel returns before the save and the reload, so the folder and the
				// watcher stay unchanged.
				if (panel.RunModal() != (int)NSModalResponse.OK)
				{
					return;
				}
				plugin.MonitorFolder = panel.Url.Path;
				// MonitorFolder is set first, so the watcher is created for the folder the user
				// just chose.
				FolderMonitor.AddWatcher(plugin);
			}
			Settings.Save();
			TableView.ReloadData();
		}

		private class AddOnsDataSource : NSTableViewDataSource
		{
			public override nint GetRowCount(NSTableView tableView)
			{
				return Settings.Root.Plugins.Count;
			}
		}

		private class AddOnsDelegate : NSTableViewDelegate
		{
			private readonly IAddOnTableDataActionHandler handler;

			public AddOnsDelegate(IAddOnTableDataActionHandler handler)
			{
				this.handler = handler;
			}

			public override NSView GetViewForItem(NSTableView tableView, NSTableColumn tableColumn, nint row)
			{
				// The row indexes the same list whose Count GetRowCount reports.
				var plugin = Settings.Root.Plugins[(int)row];
				if (tableColumn.Identifier == "Name" || tableColumn.Identifier == "Folder")
				{
					return NSTextField.CreateLabel(tableColumn.Identifier == "Name" ? plugin.Name : plugin.MonitorFolder);
				}
				var dataAction = tableColumn.Identifier == "Edit" ? DataAction.Edit : DataAction.Delete;
				var button = new NSButton(new CGRect(0, 0, 80, 24)) { Title = tableColumn.Identifier };
				// The action and the plugin's ID are captured when the cell is built. A click then
				// acts on that plugin even if the list has changed since.
				button.Activated += (sender, e) => handler.handleTableDataAction(dataAction, plugin.PluginID);
				return button;
			}
		}
	}
}
