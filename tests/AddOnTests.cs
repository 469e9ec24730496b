using System;
using System.IO;
using System.Threading;
using AppKit;
using Connect.App.Mac;
using Xunit;

namespace Connect.Tests
{
	public class AddOnTests
	{
		/// <summary>Starts the program with one add-on whose folder is addonID.</summary>
		private static AppDelegate StartWithAddOn(int pluginID, string token, out string folder)
		{
			// The folder path and the token are pasted into the JSON unescaped, so they must not
			// contain quotes or backslashes. The first test expects a file of 1024 * 1024 + 1
			// bytes to be skipped under maxFileSize 1.
			folder = Path.Combine(Host.Root, "addon" + pluginID);
			Directory.CreateDirectory(folder);
			return Host.Start("{\"plugins\":[{\"pluginID\":" + pluginID + ",\"name\":\"Docs\",\"monitorFolder\":\"" + folder + "\",\"endpoint\":\"" + Host.ServerUrl + "plugins/" + pluginID + "\",\"apiToken\":\"" + token + "\"}],\"maxFileSize\":1}");
		}

		private static string SettingsJson()
		{
			// XDG_CONFIG_HOME is the folder set by the latest Host.Start, so this reads the
			// settings of the app started last in the test.
			return File.ReadAllText(Path.Combine(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME"), "obvoDexConnect", "settings.json"));
		}

		/// <summary>Opens the add-ons window from the status menu and clicks a button of its first row.</summary>
		private static void Click(AppDelegate app, string column)
		{
			// The tests expect the first status-menu item to open the add-ons window.
			app.StatusItem.Menu.PerformActionForItem(0);
			var table = app.AddOnsWindow.TableView;
			// The column is picked by its header title, and row 0 is the only add-on. The view
			// must be an NSButton, or the cast throws.
			var button = (NSButton)table.Delegate.GetViewForItem(table, Array.Find(table.TableColumns(), tableColumn => tableColumn.Title == column), 0);
			button.PerformClick(null);
		}

		[Fact]
		public void FilesInAnAddOnFolderAreUploadedWithinMaxFileSize()
		{
			StartWithAddOn(7, Host.Get("addon/7"), out var folder);
			var mark = Host.Output.Mark;
			File.WriteAllBytes(Path.Combine(folder, "big.bin"), new byte[1024 * 1024 + 1]);
			// Gives the big file's events time to be handled first, so the later check that
			// big.bin is absent means something once notes.txt has arrived.
			Thread.Sleep(300);
			File.WriteAllText(Path.Combine(folder, "notes.txt"), "notes");
			Host.Output.WaitFor("[server] POST /plugins/7 200", mark);

			var uploaded = Path.Combine(Host.ServerFolder, "plugins", "7", "notes.txt");
			Assert.Equal("notes", File.ReadAllText(uploaded));
			// The upload must keep the local last-write time to within a millisecond.
			Assert.Equal(File.GetLastWriteTimeUtc(Path.Combine(folder, "notes.txt")), File.GetLastWriteTimeUtc(uploaded), TimeSpan.FromMilliseconds(1));
			Assert.False(File.Exists(Path.Combine(Host.ServerFolder, "plugins", "7", "big.bin")));

			// Lets late events from the first half settle before the new mark is taken, so the
			// awaited POST belongs to the rewrite of big.bin.
			Thread.Sleep(1000);
			mark = Host.Output.Mark;
			File.WriteAllText(Path.Combine(folder, "big.bin"), "small now");
			Host.Output.WaitFor("[server] POST /plugins/7 200", mark);
			Assert.Equal("small now", File.ReadAllText(Path.Combine(Host.ServerFolder, "plugins", "7", "big.bin")));
		}

		[Fact]
		public void RefusedTokenIsReported()
		{
			StartWithAddOn(8, "wrong", out var folder);
			var mark = Host.Output.Mark;
			File.WriteAllText(Path.Combine(folder, "refused.txt"), "x");
			// A refused upload shows only as a notification line, so the test waits on that line.
			Host.Output.WaitFor("[notification] obvoDexConnect: File 'refused.txt' could not be uploaded.", mark);
		}

		[Fact]
		public void DeletedAddOnIsNoLongerSavedOrWatched()
		{
			var app = StartWithAddOn(9, Host.Get("addon/9"), out var folder);
			Click(app, "Delete");
			// The add-on's folder name no longer appears anywhere in the saved settings.
			Assert.DoesNotContain("addon9", SettingsJson());

			var mark = Host.Output.Mark;
			File.WriteAllText(Path.Combine(folder, "deleted.txt"), "x");
			// There is no line to wait for when nothing should happen, so a fixed pause stands in
			// for the watcher's reaction time.
			Thread.Sleep(1500);
			Assert.DoesNotContain("[server] POST /plugins/9 200", Host.Output.Since(mark));
		}

		[Fact]
		public void EditedAddOnWatchesTheChosenFolder()
		{
			var app = StartWithAddOn(10, Host.Get("addon/10"), out var folder);
			var settings = SettingsJson();
			// An empty line cancels the edit; the settings must stay the same byte for byte.
			Console.SetIn(new StringReader("\n"));
			Click(app, "Edit");
			Assert.Equal(settings, SettingsJson());

			var chosen = Directory.CreateDirectory(Path.Combine(Host.Root, "chosen")).FullName;
			Console.SetIn(new StringReader(chosen + "\n"));
			Click(app, "Edit");
			Assert.Contains(chosen, SettingsJson());
			var mark = Host.Output.Mark;
			// The file is written in the new folder but must go to the same plugin endpoint.
			File.WriteAllText(Path.Combine(chosen, "moved.txt"), "moved");
			Host.Output.WaitFor("[server] POST /plugins/10 200", mark);
			Assert.Equal("moved", File.ReadAllText(Path.Combine(Host.ServerFolder, "plugins", "10", "moved.txt")));
		}
	}
}
