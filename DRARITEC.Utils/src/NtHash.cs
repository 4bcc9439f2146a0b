using System.Security.Cryptography;
using System.Text;
using Mono.Security.Cryptography;

namespace DRARITEC
{
    public static class NtHash
    {
        // Return hashed data in a byte array
        public static byte[] Compute(string password)
        {
            // md4 is exposed as a hash only, so use unicode 
            // to convert to bytes.
            UnicodeEncoding encoder = new UnicodeEncoding();
            // The NT hash is MD4 over the password's UTF-16 little-endian bytes, which
            // UnicodeEncoding.GetBytes emits without a byte-order mark.
            return MD4.Create().ComputeHash(encoder.GetBytes(password));
        }
    }
}
