/*
 * Request parameters for file-explorer actions, read from JSON; Signature.Verify checks signature
 * over the request type, path or callBackURL, and timeStamp.
 */
using Newtonsoft.Json;
using Connect.Bll;

namespace Connect.Bll
{
	public class FileExplorerConfigObject
	{
		public RequestType requestType;
		public string callBackURL = "";
		public string path = "";
		public string method = "POST";
		public string responseParameter = "";
		public string signature;
		public int timeStamp;

		public static FileExplorerConfigObject ReadConfigJson(string str)
		{
			FileExplorerConfigObject configObject = JsonConvert.DeserializeObject(str, typeof(FileExplorerConfigObject)) as FileExplorerConfigObject;
			// The initializer covers a missing field, but an explicit null or empty method in the
			// JSON would override it, so it is reset to POST here.
			if (string.IsNullOrEmpty(configObject.method))
			{
				configObject.method = "POST";
			}
			return configObject;
		}

		public enum RequestType
		{
			FILE,
			FOLDER,
			OPEN
		}
	}
}
