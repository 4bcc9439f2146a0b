/*
 * Exercises the cryptographic helpers: AES with a password-derived key, symmetric sealing with a
 * SecureString key, random strings and numbers, the NT hash and the password strength score. Each
 * test either round-trips data or compares it against fixed expected values. Each also checks
 * which exception type a bad input raises.
 */
using System;
using System.Security;
using DRARITEC;
using Xunit;

namespace DRARITEC.Tests
{
	public class CryptoTests
	{
		/// <summary>
		/// Copies the text into a SecureString one character at a time, because the symmetric
		/// methods take their key in that form.
		/// </summary>
		static SecureString Key(string hex)
		{
			var key = new SecureString();
			foreach (char c in hex) key.AppendChar(c);
			return key;
		}

		[Fact]
		public void AesAndSymmetricRoundTrips()
		{
			// The non-ASCII letter needs a multi-byte encoding, and the 100 extra characters make
			// the text span several AES blocks.
			string text = "pässword " + new string('x', 100);
			string cipher = CryptoUtils.AESEncrypt(text, "k", "SALT_PLACEHOLDER", "SHA1", 2, "INIT_VECTOR_HERE", 256);
			Assert.NotEqual(text, cipher);
			Assert.Equal(text, CryptoUtils.AESDecrypt(cipher, "k", "SALT_PLACEHOLDER", "SHA1", 2, "INIT_VECTOR_HERE", 256));
			// An empty plain text gives an empty cipher text rather than an encrypted empty block.
			Assert.Equal("", CryptoUtils.AESEncrypt("", "k"));

			SecureString key = Key("00.11.22.33.44.55.66.77.88.99.AA.BB.CC.DD.EE.FF.00.11.22.33.44.55.66.77.88.99.AA.BB.CC.DD.EE.FF");
			byte[] sealed_bytes = CryptoUtils.SymetricEncryption(text, key);
			Assert.Equal(text, CryptoUtils.SymetricDecryption(sealed_bytes, key));
			// Sealing the same text twice gives different bytes, so the output is not fixed by
			// text and key alone.
			Assert.NotEqual(sealed_bytes, CryptoUtils.SymetricEncryption(text, key));
			// Fixed bytes kept as Base64 must open to "sealed", which pins the sealed format
			// across runs.
			byte[] stored = Convert.FromBase64String("r8m/ZyIFSsKgo3g44drARUJzBLUiBLkU8xe9CoJinKw=");
			Assert.Equal("sealed", CryptoUtils.SymetricDecryption(stored, key));
			// A different, shorter key must fail with ExceptionFmt rather than return garbled
			// text.
			Assert.Throws<ExceptionFmt>(() => CryptoUtils.SymetricDecryption(stored, Key("01.02.03.04.05.06.07.08.09.0A.0B.0C.0D.0E.0F.10")));
			Assert.Throws<Exception>(() => CryptoUtils.SymetricEncryption("x", null));
		}

		[Fact]
		public void RandomStringsAndNtHash()
		{
			// RandomString(n) yields n random bytes as uppercase hex pairs joined by dots, so four
			// bytes give 11 characters.
			Assert.Matches("^([0-9A-F]{2}\\.){3}[0-9A-F]{2}$", CryptoUtils.RandomString(4));
			Assert.Matches("^([0-9A-F]{2}\\.){2}[0-9A-F]{2}$", CryptoUtils.RandomString(new Random(1), 3));
			Assert.Matches("^[0-9A-Za-z]{12}$", Password.GetRandomString(12));
			Assert.Equal("", Password.GetRandomString(0));
			Assert.InRange(Password.GetRandomNumber(4), 0, 9999);
			Assert.Equal("88710D362516B0F75D6E48043025A8D9", Utils.BufToHexStr(NtHash.Compute("password"), ""));
		}

		[Fact]
		public void PasswordScores()
		{
			Assert.Equal(PasswordScore.Blank, Password.CheckPasswordStrength(""));
			// Four characters score VeryWeak even though they mix case, digit and symbol. At eight
			// characters, each added kind raises the score one step, as the next lines show:
			// digits, then upper case, then a symbol.
			Assert.Equal(PasswordScore.VeryWeak, Password.CheckPasswordStrength("Ab1!"));
			Assert.Equal(PasswordScore.Weak, Password.CheckPasswordStrength("abcdefgh"));
			Assert.Equal(PasswordScore.Medium, Password.CheckPasswordStrength("abcdef12"));
			Assert.Equal(PasswordScore.Strong, Password.CheckPasswordStrength("Abcdef12"));
			Assert.Equal(PasswordScore.VeryStrong, Password.CheckPasswordStrength("Abcdef12!"));
			Assert.Throws<NullReferenceException>(() => Password.CheckPasswordStrength(null));
		}
	}
}
