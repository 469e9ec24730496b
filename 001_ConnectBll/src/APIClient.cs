/*
 * Downloads and uploads files of the web platform over HTTP, for a MetaFileObject or a PluginItem.
 * A download shows the platform provider's progress client and uses its cancellation token, then
 * writes the response body to the file's local location. If a download or the local-storage
 * request fails, the error is reported in a message box and the method returns false. The two
 * uploads use a fresh HttpClient without progress and let every error reach the caller. Every
 * request goes through the same private _send, which sets the bearer token and throws on any
 * status that is not a success.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using NLog;

namespace Connect.Bll
{
	/// <summary>
	/// Talks to the web platform: every request carries its token as "Authorization: Bearer",
	/// and any status but 2xx is a refusal.
	/// </summary>
	public class APIClient
	{
		private static Logger _log = LogManager.GetCurrentClassLogger().WithProperty("unit", "WebEdit");

		private IPlatformProvider platformProvider;

		public APIClient(IPlatformProvider platformProvider)
		{
			this.platformProvider = platformProvider;
		}

		public Task<bool> downloadCloudFile(MetaFileObject metaFile)
		{
			return _download(metaFile, metaFile.apiURL);
		}

		public Task<bool> downloadLocalStorageFile(MetaFileObject metaFile)
		{
			return _download(metaFile, metaFile.localStorageURL);
		}

		public async Task<bool> requestLocalStorageDownload(MetaFileObject metaFile)
		{
			try
			{
				// A null localStorageRequest is sent as an empty body. The method returns true
				// only when _send did not throw, which means the status was 2xx.
				await _send(HttpMethod.Post, metaFile.apiURL, metaFile.accessToken, new StringContent(metaFile.localStorageRequest ?? string.Empty));
				return true;
			}
			catch (Exception ex)
			{
				_showError(ex, "The local storage did not provide the file '" + metaFile.fileName + "'.");
				return false;
			}
		}

		public async Task uploadPluginFile(PluginItem item, string fileName, DateTime lastModified, Stream stream)
		{
			using (var content = new MultipartFormDataContent())
			{
				content.Add(new StreamContent(stream), "file", fileName);
				// The time is converted to UTC and written in the round-trip "o" form, which ends
				// in Z. This lets the receiver restore the exact instant.
				content.Add(new StringContent(lastModified.ToUniversalTime().ToString("o")), "lastModified");
				await _send(HttpMethod.Post, item.Endpoint, item.ApiToken, content);
			}
		}

		public async Task uploadFile(MetaFileObject metaFile)
		{
			// A cloud file goes back to apiURL and any other storage type goes to localStorageURL.
			// Both are sent with uploadToken, not accessToken. The whole file is read into memory
			// first.
			var url = metaFile.storageType == MetaFileObject.StorageType.cloud ? metaFile.apiURL : metaFile.localStorageURL;
			await _send(HttpMethod.Put, url, metaFile.uploadToken, new ByteArrayContent(File.ReadAllBytes(metaFile.getLocalFileLocation())));
		}

		private async Task<bool> _download(MetaFileObject metaFile, string url)
		{
			// This call shows the progress form before the request starts. The finally block
			// closes the form and disposes the client on success, failure and cancel alike.
			var client = platformProvider.CreateHttpProgressForm("Downloading file", metaFile.fileName);
			try
			{
				// If the user cancels through the provider's token, the cancellation lands in the
				// catch below and gives false with a message box.
				using (var response = await _send(client, HttpMethod.Get, url, metaFile.accessToken, null, platformProvider.getCancellationTokenSource().Token))
				{
					// The file is written only after the whole body has been read. A failed read
					// leaves the existing local file as it was.
					File.WriteAllBytes(metaFile.getLocalFileLocation(), await response.Content.ReadAsByteArrayAsync());
				}
				return true;
			}
			catch (Exception ex)
			{
				_showError(ex, "The file '" + metaFile.fileName + "' could not be downloaded.");
				return false;
			}
			finally
			{
				platformProvider.closeProgressForm();
				client.Dispose();
			}
		}

		/// <summary>A request without progress, whose answer is only its status.</summary>
		private static async Task _send(HttpMethod method, string url, string token, HttpContent content)
		{
			// Each call makes its own client and disposes it together with the response. No
			// connection is kept between calls.
			using (var client = new HttpClient())
			{
				(await _send(client, method, url, token, content, CancellationToken.None)).Dispose();
			}
		}

		private static async Task<HttpResponseMessage> _send(HttpClient client, HttpMethod method, string url, string token, HttpContent content, CancellationToken cancellationToken)
		{
			_log.Debug("{0} {1} with token {2}", method, url, TokenHelper.obfusicateToken(token ?? string.Empty));
			var request = new HttpRequestMessage(method, url) { Content = content };
			request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
			var response = await client.SendAsync(request, cancellationToken);
			// Any status outside 2xx throws HttpRequestException, so callers see either a success
			// or an exception. The response is returned undisposed, and the caller owns it.
			response.EnsureSuccessStatusCode();
			return response;
		}

		/// <summary>
		/// The log gets the whole exception, while the user sees the given text followed by the
		/// exception's message.
		/// </summary>
		private void _showError(Exception ex, string text)
		{
			_log.Error(ex, text);
			platformProvider.MessageBoxShow(text + " " + ex.Message, "Error opening file");
		}
	}
}
