using System.IO;
using System.Linq;
using Connect.Bll;
using Connect.Dal;
using Xunit;

namespace Connect.Tests
{
	public class WebEditTests
	{
		[Fact]
		public void CloudFileIsDownloadedRecordedAndOpenedOnce()
		{
			var app = Host.Start();
			var url = Host.EditUrl("cloud.txt", "cloud content");
			var mark = Host.Output.Mark;
			app.Open(url);
			Host.Output.WaitFor("[notification] Started editing file: cloud.txt", mark);
			var path = Host.Output.WaitFor("[open] ", mark).Substring("[open] ".Length);
			Assert.StartsWith(Host.FileEdits(), path);
			Assert.Equal("cloud content", File.ReadAllText(path));
			Assert.Contains(MetaFileEntity.Get(), entity => entity.filePath == path);

			mark = Host.Output.Mark;
			app.Open(url);
			// A second open must show exactly these two lines and no server lines, so the file is
			// not downloaded again.
			Assert.Equal(new[] { "[open] " + path, "[notification] Started editing file: cloud.txt" }, Host.Output.Since(mark));
		}

		[Fact]
		public void LocalStorageFileIsRequestedThenDownloaded()
		{
			var app = Host.Start();
			var mark = Host.Output.Mark;
			app.Open(Host.EditUrl("local.txt", "local content", "local"));
			var path = Host.Output.WaitFor("[open] ", mark).Substring("[open] ".Length);
			Assert.Equal("local content", File.ReadAllText(path));
			Assert.Contains("[server] POST /api/local.txt 200", Host.Output.Since(mark));
			Assert.Contains("[server] GET /local/local.txt 200", Host.Output.Since(mark));
		}

		[Fact]
		public void RefusedOrUnreadableRequestsDownloadNothing()
		{
			var app = Host.Start();
			var url = Host.EditUrl("refused.txt", "secret", "local");
			var mark = Host.Output.Mark;
			// Prefixing the access token with x makes the local storage refuse the file.
			app.Open(Tamper(url, "\"accessToken\":\"", "\"accessToken\":\"x"));
			Host.Output.WaitFor("[alert] Error opening file: The local storage did not provide the file 'refused.txt'.", mark);

			// Renaming the file inside the signed payload must fail the signature check before
			// anything is fetched.
			app.Open(Tamper(Host.EditUrl("forged.txt", "secret"), "\"fileName\":\"forged.txt", "\"fileName\":\"renamed.txt"));
			Host.Output.WaitFor("[alert] Error opening file: Could not open file for editing. Invalid signature", mark);

			app.Open("obvodex:notjson");
			Host.Output.WaitFor("[alert] Error opening file: Could not open file for editing. File could not be parsed.", mark);

			// None of the three failed requests may leave a file in the edit folder.
			Assert.Empty(Directory.GetFiles(Host.FileEdits()));
			Assert.DoesNotContain(Host.Output.Since(mark), line => line.StartsWith("[server] GET /api/forged.txt"));
		}

		private static string Tamper(string url, string from, string to)
		{
			// Strips the scheme prefix, unescapes the JSON, replaces the text and escapes it
			// again; for example, an accessToken of "abc" becomes "xabc".
			return "obvodex:" + System.Uri.EscapeDataString(System.Uri.UnescapeDataString(url.Substring("obvodex:".Length)).Replace(from, to));
		}

		[Fact]
		public void ProtocolTestIsAcceptedSilently()
		{
			var app = Host.Start();
			var mark = Host.Output.Mark;
			app.Open(Statics.PROTOCOL_TEST_STRING);
			// The protocol test string must produce no output and no files.
			Assert.Empty(Host.Output.Since(mark));
			Assert.Empty(Directory.GetFiles(Host.FileEdits()));
		}
	}
}
