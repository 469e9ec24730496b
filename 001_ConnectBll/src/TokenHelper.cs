/*
 * Masks a token for logs by keeping only its last four characters.
 */
namespace Connect.Bll
{
	public static class TokenHelper
	{
		/// <summary>
		/// Remove secret value for token
		/// </summary>
		public static string obfusicateToken(string token)
		{
			var originalTokenLength = token.Length;
			var hits = 4;
			// Tokens of four characters or fewer become empty; 'abcdefgh' gives '****efgh'.
			if(originalTokenLength > hits)
			{
				return token.Substring(token.Length - hits, hits).PadLeft(originalTokenLength, '*');
			}
			return "";
        }
	}
}
