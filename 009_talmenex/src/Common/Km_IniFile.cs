/*
 * Reads and writes key=value entries in an ini file encoded as code page 936 (GBK). Every call
 * rereads the whole file, and every write rewrites it in full. A static lock shared by all
 * instances keeps calls in this process from interleaving. FindKey is the only parser: it finds a
 * key inside a section, matching both names case-insensitively, and reports where a new key would
 * go. ReadString, WriteString and the int wrappers build on it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Vallanor.Common
{
    /// <summary>
    /// ini 文件读写（GBK 编码，与 POS 主程序共用 kmjxc.ini）
    /// </summary>
    public class Km_IniFile
    {
        private static readonly object FileLock = new object();
        private static readonly Encoding Gbk = Encoding.GetEncoding(936);

        public string FileName { get; }

        public Km_IniFile(string fileName)
        {
            FileName = fileName;
        }

        public string ReadString(string section, string key, string defaultValue = "")
        {
            lock (FileLock)
            {
                List<string> lines = ReadLines();
                int index = FindKey(lines, section, key, out _);
                if (index < 0) return defaultValue;
                string line = lines[index];
                // The value is everything after the first "=", trimmed. For example, "Port = 80"
                // reads as "80", and "a=b=c" read with key a gives "b=c".
                return line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }

        public void WriteString(string section, string key, string value)
        {
            lock (FileLock)
            {
                List<string> lines = ReadLines();
                int index = FindKey(lines, section, key, out int sectionEnd);
                string line = key + "=" + value;
                // An existing key is replaced in place, keeping surrounding lines and their order.
                // A new key goes after the section's last non-empty line. A missing section is
                // appended at the end of the file together with the key.
                if (index >= 0)
                    lines[index] = line;
                else if (sectionEnd >= 0)
                    lines.Insert(sectionEnd, line);
                else
                {
                    lines.Add("[" + section + "]");
                    lines.Add(line);
                }
                // The folder is created first so a write to a path whose directory doesn't exist
                // yet still succeeds.
                string dir = Path.GetDirectoryName(Path.GetFullPath(FileName));
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                File.WriteAllLines(FileName, lines, Gbk);
            }
        }

        public void IniWriteValue(string section, string key, string value)
        {
            WriteString(section, key, value);
        }

        public int ReadInt(string section, string key, int defaultValue)
        {
            // A missing, empty or non-numeric value such as "abc" returns defaultValue.
            return int.TryParse(ReadString(section, key, ""), out int value) ? value : defaultValue;
        }

        public void WriteInt(string section, string key, int value)
        {
            WriteString(section, key, value.ToString());
        }

        private List<string> ReadLines()
        {
            // A missing file reads as no lines, so reads return their defaults and the first write
            // creates the file.
            return File.Exists(FileName) ? new List<string>(File.ReadAllLines(FileName, Gbk)) : new List<string>();
        }

        /// <summary>
        /// 返回键所在行；sectionEnd 为节末尾（最后一个非空行之后）的插入位置，节不存在时为 -1
        /// </summary>
        private static int FindKey(List<string> lines, string section, string key, out int sectionEnd)
        {
            sectionEnd = -1;
            bool inSection = false;
            for (int i = 0; i < lines.Count; i++)
            {
                string text = lines[i].Trim();
                // Any bracketed line switches sections. A repeated header with the same name
                // re-enters the section and moves sectionEnd there, so new keys go into the last
                // copy.
                if (text.StartsWith("[") && text.EndsWith("]"))
                {
                    inSection = string.Equals(text.Substring(1, text.Length - 2).Trim(), section, StringComparison.OrdinalIgnoreCase);
                    if (inSection) sectionEnd = i + 1;
                    continue;
                }
                if (!inSection) continue;
                // Only non-empty lines advance sectionEnd. For example, with lines "[A]", "x=1",
                // "", "[B]", sectionEnd is 2, so a new key lands before the blank line.
                if (text.Length > 0) sectionEnd = i + 1;
                int eq = text.IndexOf('=');
                // eq > 0 rejects lines that start with "=", and a line without "=" never matches.
                if (eq > 0 && string.Equals(text.Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase))
                    return i;
            }
            return -1;
        }
    }
}
