// Stand-in for the web platform's server, which can't be had here. It speaks the plain wire
// protocol of DESIGN.md on 127.0.0.1 only and keeps its files in one folder:
//   GET /edit/NAME?storage=cloud|local   a web-edit URL for NAME, with fresh tokens, signed
//   GET /addon/ID                        a fresh API token for the add-on ID
//   GET|POST|PUT /api/NAME, GET|PUT /local/NAME, POST /plugins/ID   as the protocol says
//   GET /PATH                            a plain file of the folder
// server.pfx beside it is its own key pair, made once with openssl; server.cer is its certificate.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace WebEditServer
{
	public class Server
	{
		private readonly HttpListener listener = new HttpListener();
		private readonly string folder;
		private readonly string baseUrl;
		private readonly RSA key;
		// token -> the file name or add-on ID that it opens
		private readonly Dictionary<string, string> accessTokens = new Dictionary<string, string>();
		private readonly Dictionary<string, string> uploadTokens = new Dictionary<string, string>();
		private readonly Dictionary<string, string> addOnTokens = new Dictionary<string, string>();

		public static void Main(string[] args)
		{
			var server = new Server(int.Parse(args[0]), args[1]);
			Console.WriteLine("[server] listening on {0}, files in {1}", server.baseUrl, server.folder);
			Thread.Sleep(Timeout.Infinite);
		}

		public Server(int port, string folder)
		{
			this.folder = Path.GetFullPath(folder);
			baseUrl = "http://127.0.0.1:" + port + "/";
			key = (RSA)new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "server.pfx"), string.Empty, X509KeyStorageFlags.Exportable).PrivateKey;
			listener.Prefixes.Add(baseUrl);
			listener.Start();
			new Thread(() =>
			{
				while (true)
				{
					var context = listener.GetContext();
					Task.Run(() => handle(context));
				}
			}) { IsBackground = true }.Start();
		}

		private void handle(HttpListenerContext context)
		{
			var request = context.Request;
			var parts = request.Url.AbsolutePath.Trim('/').Split(new[] { '/' }, 2);
			var name = parts.Length > 1 ? Path.GetFileName(Uri.UnescapeDataString(parts[1])) : string.Empty;
			var token = (request.Headers["Authorization"] ?? string.Empty).Replace("Bearer ", string.Empty);
			var local = Path.Combine(folder, "local", name);
			var status = 200;
			byte[] body = null;
			try
			{
				switch (request.HttpMethod + " " + parts[0])
				{
					case "GET edit":
						body = Encoding.UTF8.GetBytes(editUrl(name, request.QueryString["storage"] ?? "cloud"));
						break;
					case "GET addon":
						body = Encoding.UTF8.GetBytes(newToken(addOnTokens, name));
						break;
					case "GET api":
						body = allowed(accessTokens, token, name) ? File.ReadAllBytes(Path.Combine(folder, name)) : null;
						break;
					case "POST api":
						// The local storage request: the local storage gets the file
						if (allowed(accessTokens, token, name))
						{
							Directory.CreateDirectory(Path.GetDirectoryName(local));
							File.Copy(Path.Combine(folder, name), local, true);
							body = new byte[0];
						}
						break;
					case "GET local":
						body = allowed(accessTokens, token, name) ? File.ReadAllBytes(local) : null;
						break;
					case "PUT api":
					case "PUT local":
						if (allowed(uploadTokens, token, name))
						{
							body = new byte[0];
							File.WriteAllBytes(parts[0] == "api" ? Path.Combine(folder, name) : local, read(request.InputStream));
						}
						break;
					case "POST plugins":
						if (allowed(addOnTokens, token, name))
						{
							body = new byte[0];
							storeAddOnFile(request, Path.Combine(folder, "plugins", name));
						}
						break;
					default:
						body = File.ReadAllBytes(Path.Combine(folder, request.Url.AbsolutePath.TrimStart('/')));
						break;
				}
				status = body == null ? 401 : 200;
			}
			catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
			{
				status = 404;
			}
			Console.WriteLine("[server] {0} {1} {2}", request.HttpMethod, request.Url.AbsolutePath, status);
			context.Response.StatusCode = status;
			context.Response.ContentLength64 = body?.Length ?? 0;
			context.Response.OutputStream.Write(body ?? new byte[0], 0, body?.Length ?? 0);
			context.Response.Close();
		}

		private bool allowed(Dictionary<string, string> tokens, string token, string name)
		{
			lock (tokens)
				return tokens.TryGetValue(token, out var owner) && owner == name;
		}

		private static string newToken(Dictionary<string, string> tokens, string name)
		{
			var token = Guid.NewGuid().ToString("N");
			lock (tokens)
				tokens[token] = name;
			return token;
		}

		private static byte[] read(Stream stream)
		{
			using (var memory = new MemoryStream())
			{
				stream.CopyTo(memory);
				return memory.ToArray();
			}
		}

		private string editUrl(string name, string storage)
		{
			byte[] checksum;
			using (var sha256 = SHA256.Create())
				checksum = sha256.ComputeHash(File.ReadAllBytes(Path.Combine(folder, name)));
			var apiURL = baseUrl + "api/" + Uri.EscapeDataString(name);
			var meta = new
			{
				fileName = name,
				storageType = storage,
				accessToken = newToken(accessTokens, name),
				uploadToken = newToken(uploadTokens, name),
				lastChecksum = BitConverter.ToString(checksum).Replace("-", string.Empty),
				apiURL,
				localStorageURL = baseUrl + "local/" + Uri.EscapeDataString(name),
				localStorageRequest = JsonConvert.SerializeObject(new { fileName = name }),
				expires = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds(),
				signature = Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(name + apiURL), HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1))
			};
			return "obvodex:" + Uri.EscapeDataString(JsonConvert.SerializeObject(meta, Formatting.None));
		}

		/// <summary>multipart/form-data: the part "file" and its "lastModified" (UTC, ISO 8601).</summary>
		private static void storeAddOnFile(HttpListenerRequest request, string addOnFolder)
		{
			var content = new StreamContent(request.InputStream);
			content.Headers.ContentType = MediaTypeHeaderValue.Parse(request.ContentType);
			var parts = content.ReadAsMultipartAsync().Result.Contents;
			var file = parts.First(part => part.Headers.ContentDisposition.Name.Trim('"') == "file");
			var lastModified = parts.First(part => part.Headers.ContentDisposition.Name.Trim('"') == "lastModified").ReadAsStringAsync().Result;
			var path = Path.Combine(addOnFolder, Path.GetFileName(file.Headers.ContentDisposition.FileName.Trim('"')));
			Directory.CreateDirectory(addOnFolder);
			File.WriteAllBytes(path, file.ReadAsByteArrayAsync().Result);
			File.SetLastWriteTimeUtc(path, DateTime.Parse(lastModified, null, System.Globalization.DateTimeStyles.RoundtripKind).ToUniversalTime());
		}
	}
}
