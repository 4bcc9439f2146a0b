/*
 * Produces random strings and numbers from a cryptographic random generator and scores password
 * strength. Both generators go through NextRandom, which draws an unbiased integer in a range;
 * CheckPasswordStrength is independent and uses regular expressions.
 */
using System;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace DRARITEC
{
    public enum PasswordScore
    {
        Blank = 0,
        VeryWeak = 1,
        Weak = 2,
        Medium = 3,
        Strong = 4,
        VeryStrong = 5
    }

    public static class Password
    {
        private static RandomNumberGenerator rand;

        static Password()
        {
            rand = RandomNumberGenerator.Create();
        }

        private static int NextRandom(int maxValue)
        {
            if (maxValue < 0)
            {
                throw new ArgumentOutOfRangeException("maxValue");
            }
            if (maxValue <= 1)
            {
                return 0;
            }

            byte[] buffer = new byte[4];
            // Rejection sampling removes modulo bias: for maxValue 62, uint.MaxValue % 62 is 3, so
            // limit is 4294967292, an exact multiple of 62, and the four values above it are
            // redrawn.
            uint limit = uint.MaxValue - (uint.MaxValue % (uint)maxValue);
            uint value;
            do
            {
                lock (rand)
                {
                    rand.GetBytes(buffer);
                }
                value = BitConverter.ToUInt32(buffer, 0);
            }
            while (value >= limit);

            return (int)(value % (uint)maxValue);
        }

        public static string GetRandomString(int size)
        {
            string password = "";
            for(int i=0; i<size; i++)
            {
                // Index 0-9 maps to '0'-'9', 10-35 to 'A'-'Z', 36-61 to 'a'-'z'; for example 40
                // gives 97 + 40 - 36 = 101, 'e'. A size of 0 or less returns an empty string.
                int char_index = NextRandom(62);
                char c;

                if (char_index < 10)
                {
                    c = (char)(48 + char_index);
                }
                else if (char_index < 36)
                {
                    c = (char)(65 + char_index - 10);
                }
                else
                {
                    c = (char)(97 + char_index - 10 - 26);
                }

                password += c.ToString();
            }

            return password;
        }
        public static int GetRandomNumber(int size)
        {
            // Result lies in 0 to 10^size - 1 with no zero padding, so size 3 can return 7; size 0
            // gives NextRandom(1), which is 0.
            return NextRandom((int)(Math.Pow(10, size)));
        }

        /// <summary>
        /// Calculates password strength 
        /// and ranks it from Blank to Very Strong
        /// </summary>
        /// <param name="password">Password value</param>
        public static PasswordScore CheckPasswordStrength(string password)
        {
            int score = 0;

            if (password.Length < 1)
            {
                return PasswordScore.Blank;
            }
            if (password.Length < 6)
            {
                return PasswordScore.VeryWeak;
            }
            // Each test adds one point. For example "Abcdef12" scores length, digit, letter and
            // mixed case for 4, Strong; the last pattern needs some character before the symbol.
            if (password.Length >= 8)
            {
                score++;
            }

            if (Regex.Match(password, @"\d+", RegexOptions.ECMAScript).Success)
            {
                score++;
            }
            if (Regex.Match(password, @"[a-z,A-Z]", RegexOptions.ECMAScript).Success)
            {
                score++;
            }
            if (Regex.Match(password, @"[a-z]", RegexOptions.ECMAScript).Success && Regex.Match(password, @"[A-Z]", RegexOptions.ECMAScript).Success)
            {
                score++;
            }
            if (Regex.Match(password, @".[!,@,#,$,%,^,&,*,?,_,~,-,£,(,),é,è,à]", RegexOptions.ECMAScript).Success)
            {
                score++;
            }
            return (PasswordScore)score;
        }
    }
}
