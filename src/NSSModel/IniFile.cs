using System;
using System.Collections.Generic;
using System.IO;

namespace INIFile
{
    /// <summary>
    /// The lines of a Windows INI file: "[section]" headers, "key=value" entries and ";" comments.
    /// Section and key names are compared case-insensitively, and the first match wins.
    /// </summary>
    internal class IniText
    {
        private readonly List<String> m_Lines = new List<String>();

        public IniText(String path)
        {
            if (File.Exists(path))
            {
                m_Lines.AddRange(File.ReadAllLines(path));
            }
        }

        // Index of the section's header line, or -1.
        private int FindSection(String section)
        {
            for (int i = 0; i < m_Lines.Count; i++)
            {
                String line = m_Lines[i].Trim();
                if (line.StartsWith("[") && line.EndsWith("]") &&
                    String.Equals(line.Substring(1, line.Length - 2).Trim(), section, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
            return -1;
        }

        // Index of the key's line inside the section that starts at header, or -1; end is the
        // index of the line after the section's last entry.
        private int FindKey(int header, String key, out int end)
        {
            end = header + 1;
            for (int i = header + 1; i < m_Lines.Count; i++)
            {
                String line = m_Lines[i].Trim();
                if (line.StartsWith("[")) break;
                if (line.Length == 0 || line.StartsWith(";")) continue;
                end = i + 1;
                int equals = line.IndexOf('=');
                if (equals > 0 && String.Equals(line.Substring(0, equals).Trim(), key, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// The value with surrounding blanks removed, or null when the section or key is missing.
        /// </summary>
        public String Get(String section, String key)
        {
            int header = FindSection(section);
            if (header < 0) return null;
            int end;
            int index = FindKey(header, key, out end);
            if (index < 0) return null;
            String line = m_Lines[index];
            return line.Substring(line.IndexOf('=') + 1).Trim();
        }

        /// <summary>
        /// Replaces the key's line, or adds it at the end of its section, adding the section at
        /// the end of the file when it is missing.
        /// </summary>
        public void Set(String section, String key, String value)
        {
            String entry = key + "=" + value;
            int header = FindSection(section);
            if (header < 0)
            {
                m_Lines.Add("[" + section + "]");
                m_Lines.Add(entry);
                return;
            }
            int end;
            int index = FindKey(header, key, out end);
            if (index < 0)
            {
                m_Lines.Insert(end, entry);
            }
            else
            {
                m_Lines[index] = entry;
            }
        }

        public void Save(String path)
        {
            File.WriteAllLines(path, m_Lines);
        }
    }

    /// <summary>
    /// Reads values from an INI file; a missing file reads as an empty one.
    /// </summary>
    public class GetIniFile : IDisposable
    {
        private IniText m_Text;

        public GetIniFile(String path)
        {
            m_Text = new IniText(path);
        }

        /// <summary>
        /// The default is returned when the key is missing or its value is not a whole number.
        /// </summary>
        public int GetIntValue(String section, String key, int defaultValue)
        {
            int value;
            return int.TryParse(m_Text.Get(section, key), out value) ? value : defaultValue;
        }

        public String GetStrValue(String section, String key, String defaultValue)
        {
            return m_Text.Get(section, key) ?? defaultValue;
        }

        public void Dispose()
        {
            m_Text = null;
        }
    }

    /// <summary>
    /// Changes the values of an INI file in memory; UpdateFile writes them back.
    /// </summary>
    public class SetInifile
    {
        private readonly String m_Path;
        private readonly IniText m_Text;

        public SetInifile(String path)
        {
            m_Path = path;
            m_Text = new IniText(path);
        }

        public void SetStrValue(String section, String key, String value)
        {
            m_Text.Set(section, key, value);
        }

        public void UpdateFile()
        {
            m_Text.Save(m_Path);
        }
    }
}
