/*
 * Implements the platform provider for macOS. It shows a progress window with a Cancel button,
 * delivers notifications and alerts, opens files in their default application, and runs a timer
 * that uploads edited files. It also prints raw label data through the CUPS command-line tools and
 * creates the plugin folder watchers. UI work is passed to InvokeOnMainThread. The progress
 * window, its indicator and the cancellation source are fields shared by CreateProgressForm,
 * setProgress, closeProgressForm and getCancellationTokenSource. Because of this, the latest
 * progress form is the one those calls act on.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Handlers;
using System.Threading;
using AppKit;
using Connect.Bll;
using Connect.Dal;
using CoreGraphics;
using Foundation;
using NLog;

namespace Connect.App.Mac
{
	public class MacPlatformProvider : NSObject, IPlatformProvider
	{
		private static Logger _log = LogManager.GetCurrentClassLogger().WithProperty("unit", "App");

		// The interval in which the sync monitor looks for edited files
		private const int SYNC_INTERVAL = 3000;

		/// <summary>
		/// This initial source gives getCancellationTokenSource a value before any progress form
		/// has been created.
		/// </summary>
		private CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
		private NSWindow progressWindow;
		private NSProgressIndicator progressIndicator;
		// Held, so that the sync monitor's timer isn't collected
		private Timer syncTimer;
		// One sync pass at a time
		private static readonly object syncLock = new object();

		public void CreateProgressForm(string text, string message = null)
		{
			InvokeOnMainThread(() =>
			{
				// Each form gets a fresh source. The button captures its own local copy, so it
				// never cancels the source of a later form that has replaced the field.
				var cancellation = cancellationTokenSource = new CancellationTokenSource();
				progressWindow = new NSWindow(new CGRect(0, 0, 360, 110), NSWindowStyle.Titled, NSBackingStore.Buffered, false) { Title = text };
				progressIndicator = new NSProgressIndicator(new CGRect(20, 50, 320, 20)) { Indeterminate = false, MinValue = 0, MaxValue = 100 };
				var cancelButton = new NSButton(new CGRect(260, 12, 80, 30)) { Title = "Cancel" };
				cancelButton.Activated += (sender, e) => cancellation.Cancel();
				progressWindow.ContentView.AddSubview(NSTextField.CreateLabel(message ?? string.Empty));
				progressWindow.ContentView.AddSubview(progressIndicator);
				progressWindow.ContentView.AddSubview(cancelButton);
				progressWindow.MakeKeyAndOrderFront(this);
			});
		}

		public HttpClient CreateHttpProgressForm(string text, string message = null)
		{
			CreateProgressForm(text, message);
			// Send and receive progress both drive the same indicator. An upload followed by a
			// download therefore moves the bar 0–100 and then 0–100 again.
			var handler = new ProgressMessageHandler(new HttpClientHandler());
			handler.HttpSendProgress += (sender, e) => setProgress(e.ProgressPercentage);
			handler.HttpReceiveProgress += (sender, e) => setProgress(e.ProgressPercentage);
			return new HttpClient(handler);
		}

		public void setProgress(int progress)
		{
			InvokeOnMainThread(() => progressIndicator.DoubleValue = progress);
		}

		public void closeProgressForm()
		{
			// The null check makes closing a no-op when no form was ever created.
			InvokeOnMainThread(() => progressWindow?.Close());
		}

		public CancellationTokenSource getCancellationTokenSource()
		{
			return cancellationTokenSource;
		}

		public void ShowTooltip(string message)
		{
			ShowTooltip(null, message);
		}

		public void ShowTooltip(string header, string message)
		{
			// A null or empty header falls back to the product name.
			var notification = new NSUserNotification { Title = string.IsNullOrEmpty(header) ? Statics.PRODNAME : header, InformativeText = message };
			InvokeOnMainThread(() => NSUserNotificationCenter.DefaultUserNotificationCenter.DeliverNotification(notification));
		}

		public void MessageBoxShow(string text, string caption)
		{
			InvokeOnMainThread(() => new NSAlert { MessageText = caption, InformativeText = text }.RunModal());
		}

		public void startAndMonitor(string path)
		{
			InvokeOnMainThread(() => NSWorkspace.SharedWorkspace.OpenFile(path));
		}

		public void startSyncMonitor()
		{
			// The timer is kept in a field so it stays referenced while it fires every
			// SYNC_INTERVAL.
			syncTimer = new Timer(state => forceSyncMonitor(), null, SYNC_INTERVAL, SYNC_INTERVAL);
		}

		/// <summary>
		/// One pass at a time: every recorded file whose checksum changed is uploaded; a refused
		/// upload keeps the old checksum, so that the next pass tries again.
		/// </summary>
		public void forceSyncMonitor()
		{
			// The lock is static, so it holds across all instances. A timer callback that fires
			// while a pass is still running waits here instead of running alongside it.
			lock (syncLock)
			{
				foreach (var metaFile in MetaFileObject.FromEntities(MetaFileEntity.Get()))
				{
					var checksum = MetaFileObject.getFileChecksum(metaFile.getLocalFileLocation());
					// A null checksum, or one equal to the stored checksum, means there is nothing
					// to upload.
					if (checksum == null || checksum == metaFile.lastChecksum)
					{
						continue;
					}
					try
					{
						_log.Info("Uploading edited file '{0}'", metaFile.fileName);
						// Wait blocks this timer thread until the upload ends. Its exceptions
						// arrive wrapped in AggregateException, which is why the message below
						// uses GetBaseException.
						new APIClient(this).uploadFile(metaFile).Wait();
						// The checksum is stored only after a successful upload. A failure keeps
						// the old value, so the next pass tries again.
						metaFile.lastChecksum = checksum;
						MetaFileEntity.Update(metaFile.ToEntity());
						ShowTooltip("Saved file", metaFile.fileName);
					}
					catch (Exception ex)
					{
						_log.Error(ex, "Edited file '{0}' could not be uploaded", metaFile.fileName);
						ShowTooltip("Error saving file", string.Format("'{0}' could not be uploaded. Reason: {1}", metaFile.fileName, ex.GetBaseException().Message));
					}
				}
			}
		}

		public void Print(string zpl, string printerSearch, bool printerAutoSelection, bool disableActualPrint)
		{
			try
			{
				var printers = getPrinters();
				Printer printer;
				if (printerAutoSelection)
				{
					// printerSearch is a comma list. For example, " Zebra , ,GK420 " becomes
					// ["Zebra", "GK420"]. The first printer, in lpstat order, whose display name
					// or queue contains any of these names, ignoring case, is chosen. A null or
					// empty search yields no names, so no printer matches and the message below is
					// shown.
					var names = (printerSearch ?? string.Empty).Split(',').Select(name => name.Trim()).Where(name => name.Length > 0).ToList();
					printer = printers.FirstOrDefault(candidate => names.Any(name => contains(candidate.displayName, name) || contains(candidate.identifier, name)));
					if (printer == null)
					{
						MessageBoxShow(string.Format("No printer found for '{0}'.", printerSearch), "Error Printing");
						return;
					}
				}
				else
				{
					printer = choosePrinter(printers);
					// A null result means the user cancelled or chose nothing, so nothing is
					// printed and no message is shown.
					if (printer == null)
					{
						return;
					}
				}
				_log.Info("Printing on '{0}' ({1}); actual print disabled: {2}", printer.displayName, printer.identifier, disableActualPrint);
				// With disableActualPrint set, the printer is still chosen and logged, but no job
				// is sent.
				if (!disableActualPrint)
				{
					// The ZPL is fed to lpr on standard input. "-o raw" makes CUPS pass the bytes
					// to the queue without filtering them.
					runProcess("lpr", "-P " + printer.identifier + " -o raw", zpl);
				}
			}
			catch (Exception ex)
			{
				_log.Error(ex, "Error printing");
				MessageBoxShow("The label could not be printed. " + ex.Message, "Error Printing");
			}
		}

		private static bool contains(string value, string name)
		{
			return value != null && value.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0;
		}

		/// <summary>
		/// The CUPS queues, as `lpstat -l -p` lists them: "printer QUEUE ..." and its "Description: NAME".
		/// </summary>
		private static List<Printer> getPrinters()
		{
			var printers = new List<Printer>();
			// A line such as "printer Zebra_1 is idle." adds the queue "Zebra_1". A following
			// "Description: Zebra Label" line replaces that queue's display name with "Zebra
			// Label". A queue without a description keeps its queue name as its display name, and
			// a description before any printer line is skipped.
			foreach (var line in runProcess("lpstat", "-l -p").Split('\n'))
			{
				if (line.StartsWith("printer "))
				{
					var queue = line.Split(' ')[1];
					printers.Add(new Printer { identifier = queue, displayName = queue });
				}
				else if (line.Trim().StartsWith("Description:") && printers.Count > 0)
				{
					printers.Last().displayName = line.Trim().Substring("Description:".Length).Trim();
				}
			}
			return printers;
		}

		private Printer choosePrinter(List<Printer> printers)
		{
			Printer chosen = null;
			// InvokeOnMainThread waits for the block to finish, so chosen is already set when it
			// is returned below.
			InvokeOnMainThread(() =>
			{
				var popUp = new NSPopUpButton(new CGRect(0, 0, 260, 26), false);
				popUp.AddItems(printers.Select(printer => printer.displayName).ToArray());
				var alert = new NSAlert { MessageText = "Print", InformativeText = "Choose the printer for the labels.", AccessoryView = popUp };
				alert.AddButton("Print");
				alert.AddButton("Cancel");
				// The first button is "Print". A printer is chosen only when that button was
				// pressed and an item is selected.
				if (alert.RunModal() == (int)NSAlertButtonReturn.First && popUp.IndexOfSelectedItem >= 0)
				{
					chosen = printers[(int)popUp.IndexOfSelectedItem];
				}
			});
			return chosen;
		}

		private static string runProcess(string fileName, string arguments, string input = null)
		{
			var startInfo = new ProcessStartInfo(fileName, arguments) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
			using (var process = Process.Start(startInfo))
			{
				// Standard input is written and closed first, so the process sees its end.
				process.StandardInput.Write(input ?? string.Empty);
				process.StandardInput.Close();
				// Standard error is read asynchronously while standard output is read to its end.
				// If both were read one after the other, a full error pipe could block the
				// process.
				var error = process.StandardError.ReadToEndAsync();
				var output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				// A non-zero exit code throws with the trimmed error text. Print catches it and
				// shows it as the reason.
				if (process.ExitCode != 0)
				{
					throw new InvalidOperationException(fileName + ": " + error.Result.Trim());
				}
				return output;
			}
		}

		public IPluginFileSystemWatcher CreatePluginFileSystemWatcher(PluginItem pluginItem)
		{
			return new MacPluginFileSystemWatcher { PluginItem = pluginItem };
		}

		public string getPublicKeyPath()
		{
			return Path.Combine(NSBundle.MainBundle.ResourcePath, "obvodex.cer");
		}
	}
}
