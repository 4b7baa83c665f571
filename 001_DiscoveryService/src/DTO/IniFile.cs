using System;
using System.Collections.Generic;
using System.IO;

namespace DiscoveryService.DTO
{
    /// <summary>
    /// An INI file of [section] headers and key=value lines. Every call reads the file again and
    /// SetValue writes it back at once; sections and keys match without regard to case.
    /// </summary>
    public class IniFile
    {
        public string FilePath { get; }

        public IniFile(string path)
        {
            FilePath = path;
        }

        public string GetValue(string section, string key, string defaultValue)
        {
            var lines = ReadLines();
            int index = FindKey(lines, section, key);
            return index < 0 ? defaultValue : lines[index].Substring(lines[index].IndexOf('=') + 1).Trim();
        }

        public int GetInteger(string section, string key, int defaultValue)
        {
            return int.TryParse(GetValue(section, key, null), out int value) ? value : defaultValue;
        }

        public bool KeyExist(string section, string key)
        {
            return FindKey(ReadLines(), section, key) >= 0;
        }

        /// <summary>
        /// Replaces the key's line, or adds it at the top of its section (the section at the end of
        /// the file when there is none). Returns 1 once the file is written.
        /// </summary>
        public int SetValue(string section, string key, string value)
        {
            var lines = ReadLines();
            int index = FindKey(lines, section, key);
            if (index >= 0)
            {
                lines[index] = $"{key}={value}";
            }
            else
            {
                int sectionIndex = lines.FindIndex(line => IsSection(line, section));
                if (sectionIndex < 0)
                {
                    lines.Add($"[{section}]");
                    sectionIndex = lines.Count - 1;
                }
                lines.Insert(sectionIndex + 1, $"{key}={value}");
            }
            File.WriteAllLines(FilePath, lines);
            return 1;
        }

        private List<string> ReadLines()
        {
            return File.Exists(FilePath) ? new List<string>(File.ReadAllLines(FilePath)) : new List<string>();
        }

        private static bool IsSection(string line, string section)
        {
            return line.Trim().Equals($"[{section}]", StringComparison.OrdinalIgnoreCase);
        }

        private static int FindKey(List<string> lines, string section, string key)
        {
            bool inSection = false;
            for (int i = 0; i < lines.Count; i++)
            {
                string line = lines[i].Trim();
                if (line.StartsWith("["))
                {
                    inSection = IsSection(line, section);
                }
                else if (inSection && line.Contains('=') && line.Substring(0, line.IndexOf('=')).Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
