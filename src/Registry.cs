/*
 * Exposes one static string-to-integer dictionary to this whole assembly.
 */
using System.Collections.Generic;

class Registry
{
    internal static Dictionary<string, int> Entries;
}
