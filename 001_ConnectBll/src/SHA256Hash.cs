using System.IO;

namespace Security.Cryptography
{
	/// <summary>
	/// SHA-256 over bytes or a stream.
	/// </summary>
	public class SHA256Hash
	{
		public byte[] ComputeHash(byte[] buffer)
		{
			using (var sha256 = System.Security.Cryptography.SHA256.Create())
			{
				return sha256.ComputeHash(buffer);
			}
		}

		public byte[] ComputeHash(Stream stream)
		{
			using (var sha256 = System.Security.Cryptography.SHA256.Create())
			{
				return sha256.ComputeHash(stream);
			}
		}
	}
}
