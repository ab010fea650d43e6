/*
 * Strips a prefix as many times as it repeats: "ababc" with "ab" becomes "c".
 */
using System;

namespace Tornelia.Stone
{
    public static class StringExtensions
    {
        public static string TrimStart(this string source, string stringToTrim)
        {
            // An empty prefix returns the source untouched, since every string starts with it and
            // the loop would never end.
            if (string.IsNullOrEmpty(stringToTrim))
            {
                return source;
            }

            var retVal = source;
            while (retVal.StartsWith(stringToTrim))
            {
                retVal = retVal.Substring(stringToTrim.Length, retVal.Length - stringToTrim.Length);
            }
            return retVal;
        }
    }
}
