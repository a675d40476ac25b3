/*
 * Finds the longest leading run of path segments shared by all non-null entries, comparing
 * segments case-insensitively and splitting on the platform directory separator.
 */
using System;
using System.IO;
using System.Linq;

namespace Brarovo.Front.Api.Configurator
{
    internal static class PathHelper
    {
        public static string GetCommonPath(params string[] entries)
        {
            entries = entries.Where(s => s != null).ToArray();

            switch (entries.Length)
            {
                case 0: throw new System.InvalidOperationException("Input list is empty or contains only null values");
                case 1: return entries[0];
            }

            var segments = entries[0].Split(Path.DirectorySeparatorChar);
            var otherEntries = entries.Skip(1).Select(entry => entry.Split(Path.DirectorySeparatorChar)).ToArray();

            // Segments keep the first entry's casing: with '\' as separator, "C:\a\b\c" and
            // "C:\A\B\d" give "C:\a\b". If the very first segments differ, the result is an empty
            // string.
            return string.Join($"{Path.DirectorySeparatorChar}", segments.TakeWhile(
                (segment, i) => otherEntries.All(s => s.Length > i && segment.Equals(s[i], StringComparison.OrdinalIgnoreCase))).ToArray());
        }
    }
}
