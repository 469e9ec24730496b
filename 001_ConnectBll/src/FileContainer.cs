/*
 * Opens a file described by a meta-file request for local editing. The request is a JSON file path
 * or an obvodex: URI carrying the JSON, and it is parsed into a MetaFileObject. The file is then
 * downloaded into a per-user folder, recorded through MetaFileEntity and launched under the
 * platform provider's monitor. A static set of containers lets a repeated request reuse an open
 * container, and getFileContainer finds one by access token. clean later moves the working copy
 * into a timestamped backup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.IO;
using System.Threading.Tasks;
using Connect.Dal;
using Newtonsoft.Json;
using NLog;

namespace Connect.Bll
{
	public class FileContainer
	{
		public string identifier;

		private static Logger _log = LogManager.GetCurrentClassLogger().WithProperty("unit", "WebEdit");

		private bool _hasFile = false;
		public bool isValid = false;

		/// <summary>
		/// Shared by all instances; containers are added only by LoadMetaFile when valid and
		/// removed by _clean.
		/// </summary>
		private static ISet<FileContainer> fileContainers = new HashSet<FileContainer>();

		public MetaFileObject metaFile = new MetaFileObject();

		private IPlatformProvider userInterfaceProvider;

		public FileContainer(IPlatformProvider userInterfaceProvider)
		{
			this.userInterfaceProvider = userInterfaceProvider;
		}

		/// <summary>
		/// Parses before the duplicate check because the comparison needs the parsed fileName and
		/// lastChecksum; a match relaunches the existing container instead of downloading again.
		/// </summary>
		public static void LoadMetaFile(string argument, IPlatformProvider userInterfaceProvider)
		{
			FileContainer container = new FileContainer(userInterfaceProvider);
			container.loadMetaFile(argument);
			bool exists = false;
			// check if equal request was existing already (e.g. application might execute command earlier than invoked with mouse click)
			foreach (FileContainer f in fileContainers) {
				if (f.metaFile.fileName == container.metaFile.fileName && f.metaFile.lastChecksum == container.metaFile.lastChecksum) {
					exists = true;
					container = f;
					break;
				}
			}
			if (exists) {
                _log.Debug("Cancelled opening file: already opened " + container.metaFile.fileName);
                container.show();
                return;
			}
			// Invalid requests are not kept but still reach startDownload, whose error branch
			// tells the user.
			if (container.isValid) {
				fileContainers.Add(container);
			}
			container.startDownload();
		}

		/// <summary>
		/// SingleOrDefault throws when several containers share a token; that case is logged with
		/// the token masked and returns null, like no match.
		/// </summary>
		public static FileContainer getFileContainer(string accessToken)
		{
			try
			{
				return fileContainers.Where(f => f.identifier == accessToken).SingleOrDefault();
			}
			catch (InvalidOperationException ex)
			{
				_log.Error(ex, "Could not retrieve file container with accesstoken " + TokenHelper.obfusicateToken(accessToken) + "; probably multiple containers with same token");
			}
			return null;
		}

		/// <summary>
		/// A value starting with obvodex: in any case is parsed as a URI whose LocalPath is the
		/// JSON; anything else is read as a file, with its lines joined without separators. A read
		/// or parse failure shows an error dialog and leaves isValid false and identifier unset.
		/// </summary>
		public void loadMetaFile(string metaFilePath)
		{
            _log.Info("Opening file: {0}", WebUtility.UrlDecode(metaFilePath));
            try {
				string metaFile = string.Empty;

				if (metaFilePath.StartsWith("obvodex:", StringComparison.InvariantCultureIgnoreCase))
				{
					var uri = new Uri(metaFilePath);
					metaFile = uri.LocalPath;
				}
				else
				{
				     metaFile = string.Join(string.Empty, File.ReadAllLines(metaFilePath));
				}

				this.metaFile = ReadResponseJson(metaFile);

				_hasFile = true;
			}
			catch {
				_showErrorFile("File could not be parsed.");
				_hasFile = false;
			}
			if (_hasFile) {
				isValid = true;
				identifier = this.metaFile.accessToken;
            }
            _log.Debug("Metafile loaded for '{0}': {1}", WebUtility.UrlDecode(metaFilePath), metaFile?.fileName);

		}

		public void loadMetaFile(MetaFileObject metaFile)
		{
			this.metaFile = metaFile;
			identifier = metaFile.accessToken;
		}

		/// <summary>
		/// This is async void, so LoadMetaFile returns before the download finishes.
		/// </summary>
		public async void startDownload()
		{
			if (isValid)
			{
				// A failed download removes the container from the shared set, so a later
				// identical request downloads again.
				if (await _downloadFileIntoContainer())
				{
					_openFileForEditingAndMonitorProgram();
					_showNotificationFileEdit();
				}
				else
				{
					_clean();
				}
            }
			else
			{
				_clean();
				_log.Error("File request for '{0}' is too old or the metaFile was not valid. Expires: {1}", this.metaFile.fileName, this.metaFile.expires);
				this.userInterfaceProvider.ShowTooltip("Error: This file request is too old or the command was not correct. Please try again.");
			}
		}

		public void show()
		{
			_openFileForEditingAndMonitorProgram();
			_showNotificationFileEdit();
		}

		/// <summary>
		/// Cloud files need a valid signature over fileName and apiURL before downloading;
		/// local-storage files must first pass the request call, and only then is the file fetched.
		/// </summary>
		private async Task<bool> _downloadFileIntoContainer()
		{
			var downloadSuccess = true;

			var api = new APIClient(userInterfaceProvider);

			if (metaFile.storageType == MetaFileObject.StorageType.cloud)
			{
				if (!Signature.VerifyWebEditFile(metaFile, userInterfaceProvider.getPublicKeyPath()))
				{
					_showErrorFile("Invalid signature");
					_log.Debug("Invalid signature");
					_hasFile = false;
					return false;
				}
				downloadSuccess = await api.downloadCloudFile(metaFile);
			}
			else if (metaFile.storageType == MetaFileObject.StorageType.local)
			{
				downloadSuccess = await api.requestLocalStorageDownload(metaFile);
				if (downloadSuccess)
				{
					downloadSuccess = await api.downloadLocalStorageFile(metaFile);
				}
			}
			return downloadSuccess;
		}

		private void _showErrorFile(string details)
		{
			_log.Error("Could not open file for editing: {0}", details);
			userInterfaceProvider.MessageBoxShow("Could not open file for editing. " + details, "Error opening file");
		}

		private void _showNotificationFileEdit()
		{
            userInterfaceProvider.ShowTooltip("Started editing file", metaFile.fileName);
        }

		/// <summary>
		/// The checksum is taken before the entity is serialized, so the stored record holds the
		/// hash of the file as opened; this replaces the lastChecksum from the meta file, which
		/// LoadMetaFile compares.
		/// </summary>
		private void _openFileForEditingAndMonitorProgram()
		{
			metaFile.setFileChecksum();
            MetaFileEntity.Insert(metaFile.ToEntity());
            userInterfaceProvider.startAndMonitor(metaFile.getLocalFileLocation());
        }

		private void _triggerSyncAndClean(object sender, ProgramMonitorEventArgs e)
		{
            _log.Debug("Trigger Sync And Clean");
            _clean();
			userInterfaceProvider.forceSyncMonitor();
		}

		/// <summary>
		/// Membership is checked by identifier, but Remove drops only this instance, since
		/// FileContainer compares by reference.
		/// </summary>
		private void _clean()
		{
			if (fileContainers.Where(f => f.identifier == this.identifier).SingleOrDefault() != null)
			{
				fileContainers.Remove(this);
			}
		}

		private string _getDateString()
		{
			return string.Format("{0:yyyy-MM-dd_hh-mm-ss-tt}", DateTime.Now);
		}

		/// <summary>
		/// Moves the working copy to backupEdits under a timestamp-and-checksum prefix, then
		/// deletes the stored record; if the move throws, for example while the file is still open,
		/// the record stays.
		/// </summary>
		public void clean()
		{
			var fileName = metaFile.getLocalFileLocation();

			var backupFileName = metaFile.getLocalFileLocation(StaticEnums.PrivateFolders.backupEdits, _getDateString());
			_log.Debug("Cleanup: moving file '{0}' to '{1}'", fileName, backupFileName);
			try
			{
				File.Move(fileName, backupFileName);
				MetaFileEntity.Remove(metaFile.ToEntity());
			}
			catch (Exception ex)
			{
				_log.Error(ex, "File '{0}' still open. Ignoring...", fileName);
			}
		}

		private MetaFileObject ReadResponseJson(string str)
		{
			return JsonConvert.DeserializeObject(str, typeof(MetaFileObject)) as MetaFileObject;
		}

		public static string userFolderPath()
		{
			return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "obvoDexConnect");
		}

		/// <summary>
		/// Private folders are dot-prefixed subfolders named after the enum member; backupEdits
		/// gives &lt;user folder&gt;/.backupEdits.
		/// </summary>
		public static string userFolderPath(StaticEnums.PrivateFolders folder)
		{
			var uf = userFolderPath();
			var fn = Enum.GetName(typeof(StaticEnums.PrivateFolders), folder);
			return uf + "/." + fn;
		}

		/// <summary>
		/// Never overwrites: while the name exists, a one-digit '(n) ' prefix is stripped and '(i)
		/// ' is added with i counting up, so report.txt becomes (1) report.txt, then (2)
		/// report.txt.
		/// </summary>
		public void saveCopyToDesktop()
		{
			string desktopFolder = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
			var fileName = metaFile.fileName;
			int i = 1;
			while (File.Exists(Path.Combine(desktopFolder, fileName)))
			{
				var r = new Regex(@"\(\d\)\s");
				if (r.IsMatch(fileName))
				{
					fileName = r.Replace(fileName, string.Empty);
				}
				fileName = "(" + i++.ToString() + ") " + fileName;
			}
			var desktopPath = Path.Combine(desktopFolder, fileName);
			File.Copy(metaFile.getLocalFileLocation(), desktopPath);
		}
	}
}
