// Stand-in helper (not Windows code): the plain data files of the stand-ins, in the folder named by
// STUBS_DIR (the current directory when unset). A file is a list of "[Section]" headers, each followed by
// "Name=Value" lines; a header that repeats starts another instance of that section.
using System;
using System.Collections.Generic;
using System.IO;

namespace StandIn
{
    internal static class StubData
    {
        public static string PathOf(string fileName)
        {
            var dir = Environment.GetEnvironmentVariable("STUBS_DIR");
            return Path.Combine(string.IsNullOrEmpty(dir) ? Directory.GetCurrentDirectory() : dir, fileName);
        }

        public static List<KeyValuePair<string, Dictionary<string, string>>> Read(string fileName)
        {
            var sections = new List<KeyValuePair<string, Dictionary<string, string>>>();
            var path = PathOf(fileName);
            if (!File.Exists(path))
            {
                return sections;
            }

            Dictionary<string, string> current = null;
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    current = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    sections.Add(new KeyValuePair<string, Dictionary<string, string>>(line.Substring(1, line.Length - 2), current));
                }
                else if (current != null && line.IndexOf('=') > 0)
                {
                    var at = line.IndexOf('=');
                    current[line.Substring(0, at).Trim()] = line.Substring(at + 1).Trim();
                }
            }
            return sections;
        }

        public static void Write(string fileName, List<KeyValuePair<string, Dictionary<string, string>>> sections)
        {
            var lines = new List<string>();
            foreach (var section in sections)
            {
                lines.Add("[" + section.Key + "]");
                foreach (var value in section.Value)
                {
                    lines.Add(value.Key + "=" + value.Value);
                }
            }
            File.WriteAllLines(PathOf(fileName), lines);
        }
    }
}
