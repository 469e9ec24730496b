using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Connect.Tests
{
	public class AddOnTests
	{
		[Fact]
		public void FilesInAnAddOnFolderAreUploadedWithinMaxFileSize()
		{
			var folder = Path.Combine(Host.Root, "addon7");
			Directory.CreateDirectory(folder);
			var token = Host.Get("addon/7");
			Host.Start("{\"plugins\":[{\"pluginID\":7,\"name\":\"Docs\",\"monitorFolder\":\"" + folder + "\",\"endpoint\":\"" + Host.ServerUrl + "plugins/7\",\"apiToken\":\"" + token + "\"}],\"maxFileSize\":1}");
			var mark = Host.Output.Mark;
			File.WriteAllBytes(Path.Combine(folder, "big.bin"), new byte[1024 * 1024 + 1]);
			System.Threading.Thread.Sleep(300);
			File.WriteAllText(Path.Combine(folder, "notes.txt"), "notes");
			Host.Output.WaitFor("[server] POST /plugins/7 200", mark);

			var uploaded = Path.Combine(Host.ServerFolder, "plugins", "7", "notes.txt");
			Assert.Equal("notes", File.ReadAllText(uploaded));
			Assert.Equal(File.GetLastWriteTimeUtc(Path.Combine(folder, "notes.txt")), File.GetLastWriteTimeUtc(uploaded), TimeSpan.FromMilliseconds(1));
			Assert.False(File.Exists(Path.Combine(Host.ServerFolder, "plugins", "7", "big.bin")));
		}

		[Fact]
		public void RefusedTokenIsReported()
		{
			var folder = Path.Combine(Host.Root, "addon8");
			Directory.CreateDirectory(folder);
			Host.Start("{\"plugins\":[{\"pluginID\":8,\"name\":\"Refused\",\"monitorFolder\":\"" + folder + "\",\"endpoint\":\"" + Host.ServerUrl + "plugins/8\",\"apiToken\":\"wrong\"}],\"maxFileSize\":1}");
			var mark = Host.Output.Mark;
			File.WriteAllText(Path.Combine(folder, "refused.txt"), "x");
			Host.Output.WaitFor("[notification] obvoDexConnect: File 'refused.txt' could not be uploaded.", mark);
		}
	}
}
