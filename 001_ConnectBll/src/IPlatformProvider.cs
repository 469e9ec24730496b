/*
 * Declares the services that the business layer asks of its host platform: progress forms (one of
 * which also supplies an HttpClient), cancellation and progress reporting, tooltips and message
 * boxes, file start-and-monitor, ZPL label printing, the public key path, and per-plugin file
 * watchers.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;

namespace Connect.Bll
{
    public interface IPlatformProvider
    {
        void CreateProgressForm(string text, string message = null);
        HttpClient CreateHttpProgressForm(string text, string message = null);
        void closeProgressForm();
        void ShowTooltip(string message);
        void ShowTooltip(string header, string message);
        void MessageBoxShow(string text, string caption);
        CancellationTokenSource getCancellationTokenSource();
        void setProgress(int progress);

        void startAndMonitor(string path);
        void forceSyncMonitor();
        void Print(string zpl, string printerSearch, bool printerAutoSelection, bool disableActualPrint);
        IPluginFileSystemWatcher CreatePluginFileSystemWatcher(PluginItem pluginItem);
        string getPublicKeyPath();
    }

    public interface IPluginFileSystemWatcher
    {
        PluginItem PluginItem { get; set; }
        /// <summary>
        /// Called with the sender and the FileInfo of the changed file.
        /// </summary>
        Action<object, FileInfo> Changed { get; set; }

        void Start();
        void Stop();

    }
}
