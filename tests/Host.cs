using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using AppKit;
using Connect.App.Mac;
using Foundation;
using WebEditServer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Connect.Tests
{
	/// <summary>
	/// Starts the program as AppDelegate joins it, each time with its own user folder, beside one
	/// stand-in server, and reads what it shows on standard output.
	/// </summary>
	public static class Host
	{
		/// <summary>
		/// A GUID-named folder per run, so runs on one machine don't write into each other's files.
		/// </summary>
		public static readonly string Root = Path.Combine(Path.GetTempPath(), "connect-tests-" + Guid.NewGuid().ToString("N"));
		public static readonly string ServerFolder = Path.Combine(Root, "server");
		public static readonly Output Output = new Output();
		public static readonly string ServerUrl;

		static Host()
		{
			Directory.CreateDirectory(ServerFolder);
			// Done before any app or server starts, so their lines all land in Output.
			Console.SetOut(Output);
			var port = FreePort();
			new Server(port, ServerFolder);
			ServerUrl = "http://127.0.0.1:" + port + "/";
		}

		/// <summary>
		/// Binds port 0 so the OS picks an unused port, reads which one it chose, and releases it
		/// for the server to bind.
		/// </summary>
		public static int FreePort()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			var port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		public static AppDelegate Start(string settingsJson = null)
		{
			var config = Path.Combine(Root, Guid.NewGuid().ToString("N"));
			// The variable is process-wide, so SettingsJson, FileEdits and the app all refer to
			// the most recent Start from here on.
			Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
			// With null, no settings file is written, and the app starts without a saved
			// configuration.
			if (settingsJson != null)
			{
				Directory.CreateDirectory(Path.Combine(config, "obvoDexConnect"));
				File.WriteAllText(Path.Combine(config, "obvoDexConnect", "settings.json"), settingsJson);
			}
			var app = new AppDelegate();
			app.DidFinishLaunching(new NSNotification());
			return app;
		}

		public static void Open(this AppDelegate app, string url)
		{
			// Hands the URL to the app the same way macOS would when it opens a URL.
			app.OpenUrls(NSApplication.SharedApplication, new[] { new NSUrl(url) });
		}

		public static string Get(string path)
		{
			using (var client = new WebClient())
				return client.DownloadString(ServerUrl + path);
		}

		/// <summary>Puts a file on the server and asks it for its web-edit URL.</summary>
		public static string EditUrl(string name, string content, string storage = "cloud")
		{
			File.WriteAllText(Path.Combine(ServerFolder, name), content);
			// The server answers with the edit URL for the stored file; storage picks between
			// cloud and local storage.
			return Get("edit/" + name + "?storage=" + storage);
		}

		public static string FileEdits()
		{
			// The folder that downloaded edit copies go to; the tests expect every opened path to
			// start with it.
			return Path.Combine(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME"), "obvoDexConnect", ".fileEdits");
		}
	}

	/// <summary>Standard output, line by line.</summary>
	public class Output : TextWriter
	{
		private readonly List<string> lines = new List<string>();
		private readonly StringBuilder current = new StringBuilder();

		public override Encoding Encoding { get { return Encoding.UTF8; } }

		/// <summary>
		/// Only Write(char) is overridden, and TextWriter's base methods route string writes
		/// through it one char at a time. A line counts only once its '\n' arrives, and '\r' is
		/// dropped so CRLF gives one line; the unfinished line in current is invisible to Mark,
		/// Since and WaitFor.
		/// </summary>
		public override void Write(char value)
		{
			lock (lines)
			{
				if (value == '\n')
				{
					lines.Add(current.ToString());
					current.Clear();
					// Wakes any WaitFor that is blocked on the lock, so it can recheck for its
					// line.
					Monitor.PulseAll(lines);
				}
				else if (value != '\r')
				{
					current.Append(value);
				}
			}
		}

		public int Mark
		{
			// The number of finished lines; for example, with 5 lines so far, Since(5) returns the
			// sixth line onward.
			get { lock (lines) return lines.Count; }
		}

		public List<string> Since(int mark)
		{
			lock (lines)
				return lines.Skip(mark).ToList();
		}

		/// <summary>The first line from mark on that starts with start.</summary>
		public string WaitFor(string start, int mark, int seconds = 10)
		{
			// The deadline is fixed once, so the total wait stays within seconds however often a
			// pulse wakes the loop.
			var until = DateTime.UtcNow.AddSeconds(seconds);
			lock (lines)
			{
				while (true)
				{
					var line = lines.Skip(mark).FirstOrDefault(candidate => candidate.StartsWith(start));
					if (line != null)
						return line;
					var left = until - DateTime.UtcNow;
					if (left <= TimeSpan.Zero)
						throw new TimeoutException("No line '" + start + "' in:\n" + string.Join("\n", lines.Skip(mark)));
					// Wait releases the lock so Write can add lines, and returns on a pulse or
					// when the time left runs out; the loop then checks again.
					Monitor.Wait(lines, left);
				}
			}
		}
	}
}
