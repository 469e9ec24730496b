/*
 * Runs the built program as a separate mono process with the protocol-test URL and reads its
 * standard output directly, not through Host.Output. One test times the splash window's lines, and
 * the other sends "Quit" on standard input and expects exit code 0.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Connect.Tests
{
	/// <summary>The program itself, started as README says.</summary>
	public class ProgramTests
	{
		private static Process Start()
		{
			var start = new ProcessStartInfo("mono", "Connect.App.Mac.exe obvodex:protocoltest")
			{
				UseShellExecute = false,
				RedirectStandardInput = true,
				RedirectStandardOutput = true,
				WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
			};
			// Each process gets its own settings folder under Host.Root.
			start.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(Host.Root, Guid.NewGuid().ToString("N"));
			return Process.Start(start);
		}

		[Fact]
		public void SplashWindowShowsAtStartAndClosesFiveSecondsLater()
		{
			using (var program = Start())
			{
				try
				{
					Assert.Equal("[window] SplashWindow shown", program.StandardOutput.ReadLine());
					var shown = Stopwatch.StartNew();
					Assert.Equal("[window] SplashWindow closed", program.StandardOutput.ReadLine());
					// About five seconds, with slack for start-up and timer delay.
					Assert.InRange(shown.Elapsed.TotalSeconds, 4.5, 7);
				}
				finally
				{
					// Ends the process whichever way the assertions went.
					program.Kill();
				}
			}
		}

		[Fact]
		public void QuitFromTheStatusMenuEndsTheProgram()
		{
			using (var program = Start())
			{
				program.StandardInput.WriteLine("Quit");
				var exited = program.WaitForExit(10000);
				if (!exited)
					program.Kill();
				Assert.True(exited);
				Assert.Equal(0, program.ExitCode);
			}
		}
	}
}
