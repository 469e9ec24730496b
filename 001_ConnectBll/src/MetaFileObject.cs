/*
 * Describes one editable file request as delivered in the meta-file JSON and derives where its
 * local copy lives. Working copies are prefixed with a SHA-256 hex of the access token, and
 * backups with the content checksum. The object round-trips through JSON for storage in
 * MetaFileEntity records.
 */
using Connect.Dal;
using Newtonsoft.Json;
using NLog;
using System.Security.Cryptography;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Connect.Bll
{
	public class MetaFileObject
	{
		static Logger _log = LogManager.GetCurrentClassLogger().WithProperty("unit", "WebEdit");

		public MetaFileObject()
		{
			this.expires = 0;
		}

		public string contentType { get; set; }

		public string fileName { get; set; }

		public int groupID { get; set; }

		public string accessToken { get; set; }

		public string lastChecksum { get; set; }

		public string reqUploadToken { get; set; }

		public string uploadToken { get; set; }

		public StorageType storageType { get; set; }

		public string apiURL { get; set; }

		public long expires { get; set; }

		public string signature { get; set; }

		public string localStorageURL { get; set; }

		public string localStorageRequest { get; set; }

		public string getFileName(string explicitFileName = null)
		{
			if (explicitFileName != null)
			{
				return new FileInfo(explicitFileName).Name;
			}
			if (string.IsNullOrEmpty(fileName))
			{
				return string.Empty;
			}
			return new FileInfo(this.fileName).Name;
		}

		/// <summary>
		/// For fileEdits the path is &lt;user folder&gt;/.fileEdits/ + fileAddition + token hash +
		/// '_' + fileName. For backupEdits, lastChecksum replaces the hash, so backup names depend
		/// on the checksum taken when the file was opened.
		/// </summary>
		public string getLocalFileLocation(StaticEnums.PrivateFolders privateFolder = StaticEnums.PrivateFolders.fileEdits, string fileAddition = "") {
			var folder = FileContainer.userFolderPath(privateFolder);
			return folder + "/" + fileAddition + (privateFolder == StaticEnums.PrivateFolders.backupEdits ? lastChecksum : _getFileSpecificHashBasedOnAccessToken()) + "_" + fileName;
		}

		/// <summary>
		/// Throws when accessToken is null, since GetBytes rejects null; otherwise yields 64
		/// upper-case hex characters.
		/// </summary>
		private string _getFileSpecificHashBasedOnAccessToken() {
			byte[] s = Encoding.UTF8.GetBytes(accessToken);
			var sha256Hash = new SHA256Managed();
			return BitConverter.ToString(sha256Hash.ComputeHash(s)).Replace("-", "");
		}

		public void setFileChecksum()
		{
			lastChecksum = getFileChecksum(this.getLocalFileLocation(StaticEnums.PrivateFolders.fileEdits));
		}

		/// <summary>
		/// Opens with FileShare.ReadWrite so the hash can be taken while an editor holds the file;
		/// any failure, not only a missing file, returns null.
		/// </summary>
		public static string getFileChecksum(string path)
		{
			try
			{
				byte[] hash;

				using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 4096 * 10))
				{
					var sha256Hash = new SHA256Managed();
					hash = sha256Hash.ComputeHash(stream);
				}

				return BitConverter.ToString(hash).Replace("-", "");
			}
			catch
			{
				_log.Warn("File not found while getting checksum: {0}", path);
				return null;
			}
		}

		public override string ToString()
		{
			return JsonConvert.SerializeObject(this, Formatting.Indented);
		}

		public MetaFileEntity ToEntity()
		{
			return new MetaFileEntity()
			{
				filePath = this.getLocalFileLocation(),
				metaFileSerialized = this.ToString()
			};
		}

		public static IList<MetaFileObject> FromEntities(IList<MetaFileEntity> entities) {
			IList<MetaFileObject> data = new List<MetaFileObject>();

			foreach (var entity in entities) {
				data.Add(JsonConvert.DeserializeObject<MetaFileObject>(entity.metaFileSerialized));
			}

			return data;
		}

		public enum StorageType
		{
			cloud,
			local
		}
}
}
