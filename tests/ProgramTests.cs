using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Connect.Tests
{
	/// <summary>The program itself, started as README says.</summary>
	public class ProgramTests
	{
		[Fact]
		public void SplashWindowShowsAtStartAndClosesFiveSecondsLater()
		{
			var start = new ProcessStartInfo("mono", "Connect.App.Mac.exe obvodex:protocoltest")
			{
				UseShellExecute = false,
				RedirectStandardInput = true,
				RedirectStandardOutput = true,
				WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
			};
			start.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(Host.Root, Guid.NewGuid().ToString("N"));
			using (var program = Process.Start(start))
			{
				try
				{
					Assert.Equal("[window] SplashWindow shown", program.StandardOutput.ReadLine());
					var shown = Stopwatch.StartNew();
					Assert.Equal("[window] SplashWindow closed", program.StandardOutput.ReadLine());
					Assert.InRange(shown.Elapsed.TotalSeconds, 4.5, 7);
				}
				finally
				{
					program.Kill();
				}
			}
		}
	}
}
