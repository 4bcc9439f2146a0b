using System;
using System.IO;
using System.Security.Cryptography;

namespace DRARITEC
{
    public class Checksum
    {
        // Return CRC, do not modify data (it should work on all platform)
        public static ushort Crc16_CCITT(byte[] data, int start_index, int length)
        {
            int i;
            /* Because we are generating a 16 bit CRC, we use a
            * 16bit polynomial, referred to as GEN16. */
            ushort GEN16 = 0x1021;
            /* We initialize the crc to have all bits high, in
            * the 16 bit world, is to initialize it to 0xFFFF
            */
            ushort crc = 0xFFFF;

            /* Main loop. Run upon the input, until all bits have
            * been exhausted */
            for (i = start_index; i < start_index + length; i++)
            {
                /* Get the next byte to inject */
                byte current_byte = data[i];
                /* Process bit by bit, absorbing into the CRC,
                * diving the CRC into two segments:
                * [crc][current_byte]   * byte length combined
                * [15.......0][7.....0]
                */
                for (int byte_index = 0; byte_index < 8; byte_index++)
                {

                    /* Highest bit of the CRC */

                    int xor_lower_flag =
                        ((crc & 0x8000) == 0) ? 0 : 1;

                    /* Injection bit */
                    int injection_bit = (current_byte & 0x80) == 0 ? 0 : 1;

                    /* Shift the CRC by one bit */
                    crc <<= 1;

                    /* If the two bits are different,
                    * we need to apply GEN16 to the CRC.
                    * if they are the same we do not need to apply
                    * GEN16. (Exclusive OR)
                    * ENC16 missing MSB is used */
                    if (xor_lower_flag != injection_bit)
                        crc ^= GEN16;
                    current_byte <<= 1;
                }
            }
            /* Since we had no XOR_FINAL defined, we just XOR
             * the CRC by 0xFFFF */
            crc ^= 0xFFFF;
            return crc;
        }

        // Convenient method
        public static ushort Crc16_CCITT(byte[] data)
        {
            return Crc16_CCITT(data, 0, data.Length);
        }

        public static string MD5HashFile(string filename)
        {
            if (!File.Exists(filename)) throw new FileNotFoundException(String.Format("Cannot compute md5 checksum of file {0} : File doesn't exist", filename));
            MD5 hasher = new MD5CryptoServiceProvider();

            string ret = string.Empty;
            using (FileStream file = File.OpenRead(filename))
            {
                ret = BitConverter.ToString(hasher.ComputeHash(file));
            }
            return ret;
        }
    }
}
