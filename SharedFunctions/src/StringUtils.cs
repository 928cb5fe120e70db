/*
 * String helpers for cleaning text and picking the next free trailing number for a name.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace SharedFunctions
{
    public static class StringUtils
    {
        /// <summary>
        /// Keeps letters, digits, whitespace and - ! ? , : / . and drops everything else, so
        /// "a&lt;b&gt;#c" becomes "abc".
        /// </summary>
        public static string Sanitise(string s)
        {
             return String.Join("",  s.AsEnumerable().Select(chr => char.IsLetter(chr) || char.IsDigit(chr) || char.IsWhiteSpace(chr) || chr == '-' || chr == '!' || chr == '?' ||
                                                                chr == ',' || chr == ':' || chr == '/' || chr == '.' ? chr.ToString() : ""));
        }

        public static string GetNextNumber(params string[] strings)
        {
            // The pattern always matches, possibly empty, and empty digits fail TryParse; so
            // ("Session 3", "Session 10", "x") gives "11", and no numbered strings gives "1".
            Regex r = new Regex(@"\d*$", RegexOptions.Compiled);
            int number = 1;
            foreach (string s in strings)
            {
                Match m = r.Match(s);
                if (m.Success)
                {
                    if (int.TryParse(m.Groups[0].Value, out var num))
                    {
                        number = Math.Max(number, num + 1);
                    }
                }
            }

            return number.ToString();
        }
    }
}
