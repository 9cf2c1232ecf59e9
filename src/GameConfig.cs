/*
 * Holds a key/value config file as raw lines, so Set rewrites only the matching line and Save
 * writes all other lines back unchanged and in order. A missing file starts empty.
 */
using System.Collections.Generic;
using System.IO;

namespace MelveNia
{
    internal class GameConfig
    {
        private readonly string path;
        private readonly List<string> lines = new List<string>();

        public GameConfig(string path)
        {
            this.path = path;
            if (File.Exists(path)) lines.AddRange(File.ReadAllLines(path));
        }

        public string Get(string key, string fallback)
        {
            int i = Find(key);
            // The value is whatever follows the key on the trimmed line, trimmed again, so "WIDTH
            // 1024" yields "1024".
            return i < 0 ? fallback : lines[i].Trim().Substring(key.Length).Trim();
        }

        public void Set(string key, object value)
        {
            int i = Find(key);
            if (i < 0) lines.Add(key + "\t" + value);
            else lines[i] = key + "\t" + value;
        }

        public void Save()
        {
            File.WriteAllLines(path, lines);
        }

        private int Find(string key)
        {
            return lines.FindIndex(delegate(string l) { return l.Trim().Split(' ', '\t')[0] == key; });
        }
    }
}
