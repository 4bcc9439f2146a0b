using System;
using System.Collections.Generic;
using System.Text;
using System.Security;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

using System.IO;

namespace DRARITEC
{
    public class CryptoUtils
    {
        /// <summary>
        /// Unsecurise the <see cref="SecureString"/> to a string
        /// </summary>
        /// <param name="secure_string">The string to unsecure</param>
        /// <returns>The <see cref="string"/> containing unsecured content of the given secure string</returns>
        public static string ConvertToUnsecureString(SecureString secure_string)
        {
            if (secure_string == null)
                throw new ArgumentNullException("secure_string");

            IntPtr unmanagedString = IntPtr.Zero;
            try
            {
                unmanagedString = Marshal.SecureStringToGlobalAllocUnicode(secure_string);
                return Marshal.PtrToStringUni(unmanagedString);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(unmanagedString);
            }
        }

        /// <summary>
        /// A random password generator that generates a sequence of a given number of character.
        /// </summary>
        public static string RandomString(int size)
        {            
            List<byte> byteList = new List<byte>();
            byte[] random_byte = new byte[1];

            using (RandomNumberGenerator randomizer = RandomNumberGenerator.Create())
            {
                for (int i = 0; i < size; i++)
                {
                    randomizer.GetBytes(random_byte);
                    byteList.Add(random_byte[0]);
                }
            }
            return Utils.BufToHexStr(byteList.ToArray());
        }

        public static string RandomString(Random random, int size)
        {
            List<byte> byteList = new List<byte>();

            for (int i = 0; i < size; i++)
                byteList.Add(Convert.ToByte(random.Next(0, 255)));
            return Utils.BufToHexStr(byteList.ToArray());
        }

        /// <summary>
        /// Copy the source stream to the destination stream.
        /// </summary>
        /// 
        public static void StreamCopy(Stream source, Stream destination, byte[] buffer)
        {
            if (source == null)
                throw new ArgumentNullException("source");
            if (destination == null)
                throw new ArgumentNullException("destination");
            if (buffer == null)
                throw new ArgumentNullException("buffer");
            if (buffer.Length < 128)
                throw new ArgumentException("Buffer is too small", "buffer");
            bool copying = true;
            while (copying)
            {
                int bytesRead = source.Read(buffer, 0, buffer.Length);
                if (bytesRead > 0)
                {
                    destination.Write(buffer, 0, bytesRead);
                }
                else
                {
                    destination.Flush();
                    copying = false;
                }
            }
        }
        /// <summary>
        /// Symetric encryption of a string using the given master key. 
        /// </summary>
        /// 
        public static byte[] SymetricEncryption(string string_to_crypt, SecureString master_key)
        {            
            byte[] encrypted;
            using (MemoryStream mem_stream = new MemoryStream())
            {
                byte[] string_to_crypt_as_bytes = Encoding.Unicode.GetBytes(string_to_crypt);
                mem_stream.Write(string_to_crypt_as_bytes, 0, string_to_crypt_as_bytes.Length);

                MemoryStream encrypted_stream = SymetricEncryption(mem_stream, master_key);
                encrypted = encrypted_stream.ToArray();
                encrypted_stream.Dispose();
            }

            return encrypted;
        }

        /// <summary>
        /// Symetric encryption of the input stream using the given master key. 
        /// </summary>
        /// 
        public static MemoryStream SymetricEncryption(Stream stream_to_crypt, SecureString master_key)
        {
            if(master_key==null)
                throw new Exception("Key not available");

            stream_to_crypt.Position = 0;

            try
            {
                byte[] CryptKey = HexEncoding.GetBytes(ConvertToUnsecureString(master_key));
                // A fresh IV for each encryption, written ahead of the encrypted content
                byte[] CryptIV = new byte[16];
                using (RandomNumberGenerator randomizer = RandomNumberGenerator.Create())
                    randomizer.GetBytes(CryptIV);

                MemoryStream encrypted = new MemoryStream();
                encrypted.Write(CryptIV, 0, CryptIV.Length);
                SymetricEncryption(stream_to_crypt, CryptKey, CryptIV, encrypted);
                return encrypted;
            }
            catch (Exception e) { Log.Error("[CR#1 Error] {0}", e); throw new ExceptionFmt("Error writing content: {0}", e); }
        }

        /// <summary>
        /// Convenient method to encrypt symetrically some content into the destination stream.
        /// </summary>
        public static void SymetricEncryption(
            Stream str_to_crypt, byte[] key, byte[] iv, Stream destination)
        {
            // 4 KB copy buffer
            byte[] buffer = new byte[4096];
            using (SymmetricAlgorithm alg = Rijndael.Create())
            {
                using (var transform = alg.CreateEncryptor(key, iv))
                {
                    using (var stage1 = new MemoryStream())
                    {
                        using (var stage2 = new CryptoStream(
                            stage1, transform, CryptoStreamMode.Write))
                        {
                            StreamCopy(str_to_crypt, stage2, buffer);
                            stage2.FlushFinalBlock();
                            stage1.Position = 0;
                            StreamCopy(stage1, destination, buffer);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Symetricaly decrypt the given bytes using the given master key. 
        /// </summary>
        public static string SymetricDecryption(byte[] crypted_bytes, SecureString master_key)
        {
            byte[] decrypted;
            using (MemoryStream mem_stream = new MemoryStream())
            {
                mem_stream.Write(crypted_bytes, 0, crypted_bytes.Length);

                MemoryStream decrypted_stream = SymetricDecryption(mem_stream, master_key);
                decrypted = decrypted_stream.ToArray();
                decrypted_stream.Dispose();
            }

            return (Encoding.Unicode.GetString(decrypted));
        }

                /// <summary>
        /// Symetric decryption of a stream using the given master key. 
        /// </summary>
        /// 
        public static MemoryStream SymetricDecryption(Stream crypted_stream, SecureString master_key)
        {
            if (crypted_stream.CanSeek)
                crypted_stream.Position = 0;

            try
            {                
                byte[] CryptKey = HexEncoding.GetBytes(ConvertToUnsecureString(master_key));
                // The IV written by SymetricEncryption ahead of the encrypted content
                byte[] CryptIV = new BinaryReader(crypted_stream).ReadBytes(16);

                return SymetricDecryption(crypted_stream, CryptKey, CryptIV);                
            }
            catch (Exception e)
            {
                Log.Error("[CR#2 Error] {0}", e);
                throw new ExceptionFmt("Error reading content: {0}",e.Message);
            }
        }

        /// <summary>
        /// Convenient method to decrypt some content using thekey and IV given as parameter.
        /// </summary>
        public static MemoryStream SymetricDecryption(
            Stream crypted_stream, byte[] key, byte[] iv)
        {
            byte[] buffer = new byte[4096];            
            MemoryStream decrypted = new MemoryStream();
            using (SymmetricAlgorithm alg = Rijndael.Create())
            {
                using (var transform = alg.CreateDecryptor(key, iv))
                {
                    using (var stage1 = new CryptoStream(
                        crypted_stream, transform, CryptoStreamMode.Read))
                    {
                        StreamCopy(stage1, decrypted, buffer);
                    }
                }
            }
            return decrypted;
        }

        /// <summary>
        /// Encrypt a string in AES format.
        /// Source code from :
        /// http://stackoverflow.com/questions/165808/simple-two-way-encryption-for-c-sharp
        /// </summary>
        /// <param name="PlainText">text to be encrypted</param>
        /// <param name="Password">encryption key</param>
        /// <param name="Salt">Salt for the password too prevent dictionary attack</param>
        /// <param name="HashAlgorithm">method to use to create the hash. Must be valid for Cryptography.HashAlgorithm</param>
        /// <param name="PasswordIterations">Number of iteration used to generate the password</param>
        /// <param name="InitialVector">IV for the decription of the encrypted string. Reduces vector attack but must match between encrypt and decrypt</param>
        /// <param name="KeySize">Number of bits used to buildid the encrypted string.</param>
        /// <returns>A base64 formatted string representing the encrypted input string.</returns>
        public static string AESEncrypt(string PlainText, string Password,
            string Salt = "Torritec", string HashAlgorithm = "SHA1",
            int PasswordIterations = 2, string InitialVector = "Klw7cu866ymz81FY",
            int KeySize = 256)
        {
            if (string.IsNullOrEmpty(PlainText))
                return "";
            byte[] initialVectorBytes = Encoding.ASCII.GetBytes(InitialVector);
            byte[] saltValueBytes = Encoding.ASCII.GetBytes(Salt);
            byte[] plainTextBytes = Encoding.UTF8.GetBytes(PlainText);
            using (PasswordDeriveBytes password = new PasswordDeriveBytes(Password, saltValueBytes, HashAlgorithm, PasswordIterations))
            {
                using(RijndaelManaged symetricKey = new RijndaelManaged()) {
                    byte[] keyBytes = password.GetBytes(KeySize / 8);                
                    symetricKey.Mode = CipherMode.CBC;
                    byte[] cipherTextBytes = null;
                    using (ICryptoTransform encryptor = symetricKey.CreateEncryptor(keyBytes, initialVectorBytes)) {
                        using (MemoryStream memStream = new MemoryStream()) {
                            using (CryptoStream cryptoStream = new CryptoStream(memStream, encryptor, CryptoStreamMode.Write)) {
                                cryptoStream.Write(plainTextBytes, 0, plainTextBytes.Length);
                                cryptoStream.FlushFinalBlock();
                                cipherTextBytes = memStream.ToArray();
                                memStream.Close();                                
                                cryptoStream.Close();
                            }
                        }
                    }
                    symetricKey.Clear();
                    return Convert.ToBase64String(cipherTextBytes);
                }
            }
        }

        /// <summary>
        /// Decrypt a string in AES format.
        /// Source code from :
        /// http://stackoverflow.com/questions/165808/simple-two-way-encryption-for-c-sharp
        /// </summary>
        /// <param name="CipherText">base64 text to be decrypted</param>
        /// <param name="Password">encryption key</param>
        /// <param name="Salt">Salt for the password too prevent dictionary attack</param>
        /// <param name="HashAlgorithm">method to use to create the hash. Must be valid for Cryptography.HashAlgorithm</param>
        /// <param name="PasswordIterations">Number of iteration used to generate the password</param>
        /// <param name="InitialVector">IV for the decription of the encrypted string. Reduces vector attack but must match between encrypt and decrypt</param>
        /// <param name="KeySize">Number of bits used to buildid the encrypted string.</param>
        /// <returns>A UTF8 decoded string representing the decrypted string.</returns>
        public static string AESDecrypt(string CipherText, string Password,
            string Salt = "Torritec", string HashAlgorithm = "SHA1",
            int PasswordIterations = 2, string InitialVector = "Klw7cu866ymz81FY",
            int KeySize = 256)
        {
            if (string.IsNullOrEmpty(CipherText))
                return "";
            byte[] initialVectorBytes = Encoding.ASCII.GetBytes(InitialVector);
            byte[] saltValueBytes = Encoding.ASCII.GetBytes(Salt);
            byte[] cipherTextBytes = Convert.FromBase64String(CipherText);
            using (PasswordDeriveBytes password = new PasswordDeriveBytes(Password, saltValueBytes, HashAlgorithm, PasswordIterations))
            {
                using (RijndaelManaged symetricKey = new RijndaelManaged())
                {
                    byte[] keyBytes = password.GetBytes(KeySize / 8);
                    symetricKey.Mode = CipherMode.CBC;
                    byte[] plainTextBytes = new byte[cipherTextBytes.Length];
                    int decryptedByteCount = 0;
                    using (ICryptoTransform decryptor = symetricKey.CreateDecryptor(keyBytes, initialVectorBytes))
                    {
                        using (MemoryStream memStream = new MemoryStream(cipherTextBytes))
                        {
                            using (CryptoStream cryptoStream = new CryptoStream(memStream, decryptor, CryptoStreamMode.Read))
                            {
                                int n;
                                while ((n = cryptoStream.Read(plainTextBytes, decryptedByteCount, plainTextBytes.Length - decryptedByteCount)) > 0)
                                    decryptedByteCount += n;
                                memStream.Close();
                                cryptoStream.Close();                                
                            }
                        }
                    }
                    symetricKey.Clear();
                    return Encoding.UTF8.GetString(plainTextBytes, 0, decryptedByteCount);
                }
            }
        }
    }
}
