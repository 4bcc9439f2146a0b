using System;
using System.Text;
using DRARITEC;

namespace SyreRia.Common
{
	/// <summary>
	/// A static class for encryption and decryption
	/// </summary>
	public static class CryptoUtils
	{
		#region Properties
		#endregion

		#region Methods

		/// <summary>
		/// Decrypts a previously encrypted string
		/// The string is decrypted using AES (managed) encryption, and converted to Unicode chars
		/// </summary>
		public static string DecryptString(string s)
		{
			// Exact reverse of EncryptString: Base64 to bytes, bytes to a UTF-16 string, then AES.
			// Every other argument must match EncryptString. Input that is not Base64 throws.
			return DRARITEC.CryptoUtils.AESDecrypt(Encoding.Unicode.GetString(Convert.FromBase64String(s)), CryptoUtils.MasterKey, "SALT_PLACEHOLDER", "SHA1", 2, "INIT_VECTOR_HERE", 256);
		}

		/// <summary>
		/// Encrypts a string
		/// The string is encrypted using AES (managed) encryption
		/// </summary>
		public static string EncryptString(string s)
		{
			// The AES output is stored as UTF-16 bytes in Base64, so the result is ASCII text.
			return Convert.ToBase64String(Encoding.Unicode.GetBytes(DRARITEC.CryptoUtils.AESEncrypt(s, CryptoUtils.MasterKey, "SALT_PLACEHOLDER", "SHA1", 2, "INIT_VECTOR_HERE", 256)));
		}

		#endregion

		#region Utility methods
		#endregion

		#region Members
		private static string MasterKey = "MASTER_KEY_PLACEHOLDER";
		#endregion
	}
}
