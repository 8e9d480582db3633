/*
 * Backslash-escapes quotes, backslashes, CR, LF, NUL and Ctrl-Z characters in a string.
 */
using System;
using Ion.Core;
using System.Text.RegularExpressions;

namespace Ion.Core
{
    static class Cleaner
    {
        public static string String(string what)
        {
            return Regex.Replace(what, "[\r\n\x00\x1a\\\\'\"]", @"\$0");
        }
    }
}
