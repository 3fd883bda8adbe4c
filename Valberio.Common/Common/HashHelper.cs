using System.Text;
using System.Security.Cryptography;

namespace Valberio.Common
{
    public static class HashHelper
	{
		/// <summary>
		/// Returns 32 lowercase hex characters. Input is read as ASCII, so any other character
		/// becomes '?' before hashing; null input throws.
		/// </summary>
		public static string GetMD5Hash(string str)
		{			
			MD5CryptoServiceProvider provider = new MD5CryptoServiceProvider();	// Instantiate MD5CryptoServiceProvider, get bytes for the input string and compute hash
			byte[] bytes = ASCIIEncoding.ASCII.GetBytes(str);			
			byte[] hash = provider.ComputeHash(bytes);
			StringBuilder stringBuilder = new StringBuilder();
			foreach (byte b in hash)
				stringBuilder.Append(b.ToString("x2")); // grab each byte of the hash
			return stringBuilder.ToString();
		}

		/// <summary>
		/// Same scheme as GetMD5Hash, giving 40 hex characters.
		/// </summary>
		public static string GetSHA1Hash(string str)
		{			
			SHA1CryptoServiceProvider provider = new SHA1CryptoServiceProvider();	// Instantiate SHA1CryptoServiceProvider, get bytes for the input string and compute hash
			byte[] bytes = ASCIIEncoding.ASCII.GetBytes(str);			
			byte[] hash = provider.ComputeHash(bytes);
			StringBuilder stringBuilder = new StringBuilder();
			foreach (byte b in hash)
				stringBuilder.Append(b.ToString("x2")); // grab each byte of the hash
			return stringBuilder.ToString();
		}
	}
}
