/*
 * Converts byte arrays to two-digit hex strings and back, and rewrites decimal digits as letters.
 * Hex decoding works from character codes and expects lowercase digits.
 */
using System;
using System.Text;

namespace Tornelia.Stone
{
    public static class StringFormatter
    {
        public static string BytesToHex(byte[] bytes, bool upperCase = false)
        {
            // The capacity is two characters per byte, since every byte is written with a
            // two-digit format.
            var sb = new StringBuilder(bytes.Length << 1);
            var formatString = upperCase ? "X2" : "x2"; //https://msdn.microsoft.com/en-us/library/dwhawy9k.aspx#XFormatString
            for (int i = 0, count = bytes.Length; i < count; ++i)
                sb.Append(bytes[i].ToString(formatString));
            return sb.ToString();
        }

        public static byte[] HexToBytes(string lowercaseHex)
        {
            if (lowercaseHex.Length == 0)
            {
                return new byte[0];
            }

            // An odd-length string loses its last character, so "abc" decodes to the single byte
            // 0xab.
            if (lowercaseHex.Length % 2 == 1)
            {
                lowercaseHex = lowercaseHex.Substring(0, lowercaseHex.Length - 1);
            }

            byte[] bytes = new byte[lowercaseHex.Length >> 1];
            for (int l = 0, count = lowercaseHex.Length >> 1; l < count; ++l)
                bytes[l] = (byte)((GetHexVal(lowercaseHex[l << 1]) << 4) + (GetHexVal(lowercaseHex[(l << 1) + 1])));
            return bytes;
        }

        public static int GetHexVal(char hex)
        {
            // Characters below ':', the one after '9', are digits offset from '0'. Anything else
            // is offset from 'W', which puts 'a' at 10 and 'f' at 15.
            return hex - (hex < ':' ? '0' : 'W');
        }

        public static string ToAlphaText(int number)
        {
            return ToAlphaText(number.ToString());
        }

        public static string ToAlphaText(string number)
        {
            var sb = new StringBuilder();

            foreach (char c in number)
            {
                int number2;
                if (Char.IsNumber(c) && Int32.TryParse(c.ToString(), out number2))
                {
                    // Each digit becomes the letter at that offset from 'a', so 305 becomes "daf"
                    // and -12 becomes "-bc".
                    sb.Append((char)('a' + number2));
                }
                else
                {
                    sb.Append(c);
                }
            }

            return sb.ToString();
        }
    }
}
