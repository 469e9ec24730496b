/*
 * Checks RSA signatures over SHA-1 hashes against the public key of a certificate file, for
 * file-explorer requests and web-edit meta files.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System;

namespace Connect.Bll
{
	public class Signature
	{
		public Signature()
		{

		}

		/// <summary>
		/// Hashes the UTF-8 bytes of text with SHA-1 and checks them against the base64 signature.
		/// Malformed base64 or an unreadable certificate throws rather than returning false, and
		/// the cast requires an RSA key.
		/// </summary>
		public static bool Verify(string text,string base64Signature, string pubkeyPath) {
			X509Certificate2 cert = new X509Certificate2(pubkeyPath);
      		RSACryptoServiceProvider rsa     = (RSACryptoServiceProvider)cert.PublicKey.Key;

			var sha1 = new SHA1Managed();
			UTF8Encoding objUtf8    = new UTF8Encoding();
			byte[] msgData = objUtf8.GetBytes(text);
			byte[] hashedData = sha1.ComputeHash(msgData);
			byte[] sig=Convert.FromBase64String(base64Signature);
			return rsa.VerifyHash(hashedData, CryptoConfig.MapNameToOID("SHA1"), sig);
		}

		/// <summary>
		/// The signed text is the request type name, then path for OPEN or callBackURL otherwise,
		/// then the timestamp in decimal; OPEN with path C:/a and timestamp 5 gives 'OPENC:/a5'.
		/// </summary>
		public static bool Verify(FileExplorerConfigObject param, string pubkeyPath) {
			if (param.requestType==FileExplorerConfigObject.RequestType.OPEN) {
				return Verify(param.requestType.ToString() + param.path + param.timeStamp.ToString(),param.signature,pubkeyPath);
			} else {
				return Verify(param.requestType.ToString() + param.callBackURL + param.timeStamp.ToString(),param.signature,pubkeyPath);
			}
		}

		/// <summary>
		/// An empty signature fails without reading the key file; otherwise fileName and apiURL are
		/// concatenated as the signed text.
		/// </summary>
		public static bool VerifyWebEditFile(MetaFileObject param, string pubkeyPath) {
			if (string.IsNullOrEmpty(param.signature)) {
				return false;
			}
			return Verify(param.fileName + param.apiURL,param.signature,pubkeyPath);
		}
		
	}
}
