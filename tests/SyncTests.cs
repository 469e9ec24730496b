/*
 * Tests that edited copies of web-edit files go back to their storage. Edit opens an edit URL and
 * returns the local path from the "[open] " line. The tests then change that file and either call
 * forceSyncMonitor to run a sync pass at once or wait for the monitor's notification. Recorded
 * reads the stored metadata for one file name, including its last checksum and upload token.
 */
using System.IO;
using System.Linq;
using Connect.App.Mac;
using Connect.Bll;
using Connect.Dal;
using Xunit;

namespace Connect.Tests
{
	public class SyncTests
	{
		private static string Edit(AppDelegate app, string name, string storage)
		{
			var mark = Host.Output.Mark;
			app.Open(Host.EditUrl(name, "first", storage));
			return Host.Output.WaitFor("[open] ", mark).Substring("[open] ".Length);
		}

		private static MetaFileObject Recorded(string name)
		{
			// Single throws unless exactly one recorded file has this name.
			return MetaFileObject.FromEntities(MetaFileEntity.Get()).Single(metaFile => metaFile.fileName == name);
		}

		[Fact]
		public void EditedCloudFileIsSentBackAtOnceAndByTheMonitor()
		{
			var app = Host.Start();
			var path = Edit(app, "sync.txt", "cloud");
			File.WriteAllText(path, "edited");
			// The assertions right after this call rely on the forced pass finishing the upload
			// before it returns.
			app.PlatformProvider.forceSyncMonitor();
			Assert.Equal("edited", File.ReadAllText(Path.Combine(Host.ServerFolder, "sync.txt")));
			Assert.Equal(MetaFileObject.getFileChecksum(path), Recorded("sync.txt").lastChecksum);

			var mark = Host.Output.Mark;
			// Nothing forces a pass this time, so the file monitor has to notice the change by
			// itself.
			File.WriteAllText(path, "edited again");
			Host.Output.WaitFor("[notification] Saved file: sync.txt", mark);
			Assert.Equal("edited again", File.ReadAllText(Path.Combine(Host.ServerFolder, "sync.txt")));
		}

		[Fact]
		public void EditedLocalStorageFileIsSentToTheLocalStorage()
		{
			var app = Host.Start();
			File.WriteAllText(Edit(app, "sync-local.txt", "local"), "edited");
			app.PlatformProvider.forceSyncMonitor();
			Assert.Equal("edited", File.ReadAllText(Path.Combine(Host.ServerFolder, "local", "sync-local.txt")));
		}

		[Fact]
		public void RefusedUploadKeepsTheOldChecksumAndIsTriedAgain()
		{
			var app = Host.Start();
			var path = Edit(app, "sync-refused.txt", "cloud");
			var recorded = Recorded("sync-refused.txt");
			var uploadToken = recorded.uploadToken;
			// Stores a wrong token so the server refuses the next upload; recorded still holds the
			// original checksum for the check below.
			recorded.uploadToken = "wrong";
			MetaFileEntity.Update(recorded.ToEntity());
			File.WriteAllText(path, "edited");
			var mark = Host.Output.Mark;
			app.PlatformProvider.forceSyncMonitor();
			Host.Output.WaitFor("[notification] Error saving file: 'sync-refused.txt' could not be uploaded.", mark);
			// The failed upload must leave the checksum as it was, so the change still counts as
			// unsent and the next pass tries again.
			Assert.Equal(recorded.lastChecksum, Recorded("sync-refused.txt").lastChecksum);

			// Puts the real token back; the next forced pass must then send the edit.
			recorded.uploadToken = uploadToken;
			MetaFileEntity.Update(recorded.ToEntity());
			app.PlatformProvider.forceSyncMonitor();
			Assert.Equal("edited", File.ReadAllText(Path.Combine(Host.ServerFolder, "sync-refused.txt")));
		}
	}
}
