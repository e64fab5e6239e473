using System.Collections.Generic;
using System.Linq;

namespace FulingHeckler
{
    /// <summary>A comma-separated list of names, trimmed, with empty entries dropped.</summary>
    public static class NameList
    {
        public static List<string> Parse(string s)
        {
            // Null gives an empty list, and " a, ,b " gives ["a", "b"].
            return (s ?? "").Split(',')
                .Select(x => x.Trim())
                .Where(x => x.Length > 0)
                .ToList();
        }
    }
}
