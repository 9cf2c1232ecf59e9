/*
 * Brings the game directory in line with a signed manifest from the update server. Fetch accepts
 * manifest.txt only if manifest.sig verifies against an RSA key. Scan lists entries that are
 * absent or differ in size or SHA-256, reusing hashes cached in .launcher/hashes.txt. DownloadAll
 * replaces each listed file after a hash check and reports progress. MainForm then calls
 * SaveCache, HandOver, ApplyDeletes and HideGameFiles in that order, and SelfUpdate may restart
 * the launcher before any of this.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace MelveNia
{
    internal class Entry
    {
        public string Path, Hash, Kind;
        public long Size;
    }

    internal class Manifest
    {
        public string Version = "", Exe = Cfg.DefaultExe, Launcher = Cfg.LauncherFile, Message = "";
        public List<Entry> Files = new List<Entry>();
        public List<string> Deletes = new List<string>();
    }

    internal class Updater
    {
        /// <summary>
        /// MELVENIA_SERVER, when set, replaces the built-in base URL for the manifest, its
        /// signature and all file downloads.
        /// </summary>
        private readonly string dir, hashes, server = Environment.GetEnvironmentVariable("MELVENIA_SERVER") ?? Cfg.Server;
        // path -> "path<TAB>size|ticks|sha256", as in hashes.txt
        private readonly Dictionary<string, string> cache = new Dictionary<string, string>();
        private readonly WebClient web = new WebClient();
        public readonly string Site;
        public StreamWriter Log;
        public Action<long, long> Progress;

        public Updater(string dir)
        {
            this.dir = dir;
            // With an overridden server, the website button opens the server root instead of the
            // configured site.
            Site = server == Cfg.Server ? Cfg.Site : server + "/";
            hashes = Path.Combine(DataDir(dir), "hashes.txt");
            if (File.Exists(hashes))
                foreach (string line in File.ReadAllLines(hashes)) cache[line.Split('\t')[0]] = line;
        }

        public static string DataDir(string dir)
        {
            return Directory.CreateDirectory(Path.Combine(dir, ".launcher")).FullName;
        }

        public void LogLine(string s)
        {
            if (Log == null) return;
            Log.WriteLine(s);
            Log.Flush();
        }

        public Manifest Fetch()
        {
            byte[] text = web.DownloadData(server + "/manifest.txt");
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                string key = Environment.GetEnvironmentVariable("MELVENIA_KEY") ?? Cfg.ModulusB64;
                // The public exponent is fixed at 65537; only the modulus comes from MELVENIA_KEY
                // or the built-in value.
                rsa.ImportParameters(new RSAParameters { Modulus = Convert.FromBase64String(key), Exponent = new byte[] { 1, 0, 1 } });
                // The signature covers the raw manifest bytes and is checked before any parsing,
                // so a manifest that fails verification never reaches the switch below.
                if (!rsa.VerifyData(text, "SHA256", web.DownloadData(server + "/manifest.sig"))) throw new CryptographicException("Manifest imzasi gecersiz");
            }
            Manifest m = new Manifest();
            foreach (string line in Encoding.UTF8.GetString(text).Split('\n'))
            {
                string[] f = line.TrimEnd('\r').Split('\t');
                // Blank lines and unknown keys match no case and are ignored; a file line carries
                // hash, size and path in that order.
                switch (f[0])
                {
                    case "version": m.Version = f[1]; break;
                    case "exe": m.Exe = f[1]; break;
                    case "launcher": m.Launcher = f[1]; break;
                    case "message": m.Message = f[1]; break;
                    case "delete": m.Deletes.Add(f[1]); break;
                    case "file": m.Files.Add(new Entry { Hash = f[1].ToLowerInvariant(), Size = long.Parse(f[2]), Path = f[3] }); break;
                }
            }
            return m;
        }

        public List<Entry> Scan(Manifest m)
        {
            return m.Files.FindAll(delegate(Entry e)
            {
                FileInfo fi = new FileInfo(Local(e.Path));
                // A missing file gets "eksik" and a mismatching one "farkli". Because the length
                // test comes first, files whose length already differs are never hashed.
                e.Kind = !fi.Exists ? "eksik" : fi.Length != e.Size || Hash(e.Path, fi) != e.Hash ? "farkli" : null;
                return e.Kind != null;
            });
        }

        private string Hash(string path, FileInfo fi)
        {
            // The stamp ties a cached hash to the file's length and last-write ticks, e.g.
            // "data/a.pak\t2048|638000000000000000|". Any change to either recomputes SHA-256 and
            // overwrites the cache line.
            string stamp = path + "\t" + fi.Length + "|" + fi.LastWriteTimeUtc.Ticks + "|", c;
            if (!cache.TryGetValue(path, out c) || !c.StartsWith(stamp, StringComparison.Ordinal)) cache[path] = c = stamp + Sha(fi.FullName);
            return c.Substring(stamp.Length);
        }

        public void DownloadAll(List<Entry> list)
        {
            long done = 0, total = 0;
            foreach (Entry e in list) total += e.Size;
            foreach (Entry e in list)
            {
                Download(e, Local(e.Path));
                done += e.Size;
                // Progress advances by each file's manifest size once that file completes, not by
                // bytes received.
                if (Progress != null) Progress(done, total);
            }
        }

        private void Download(Entry e, string target)
        {
            // Downloading to .part and verifying it first leaves the existing target untouched if
            // the transfer or hash check fails.
            string tmp = target + ".part";
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            web.DownloadFile(server + "/files/" + e.Path, tmp);
            if (Sha(tmp) != e.Hash)
            {
                File.Delete(tmp);
                throw new IOException("Hash uyusmuyor: " + e.Path);
            }
            // File.Move fails when the destination exists, so the old file is deleted first;
            // File.Delete does nothing if it is absent.
            File.Delete(target);
            File.Move(tmp, target);
            LogLine("indirildi: " + e.Path);
        }

        public void SaveCache()
        {
            File.WriteAllLines(hashes, cache.Values);
        }

        public void ApplyDeletes(Manifest m)
        {
            foreach (string d in m.Deletes)
                if (File.Exists(Local(d))) File.Delete(Local(d));
        }

        public void HideGameFiles(Manifest m)
        {
            foreach (Entry e in m.Files)
            {
                FileInfo fi = new FileInfo(Local(e.Path));
                if (e.Path != m.Launcher && e.Path != Cfg.Readme && fi.Exists) fi.Attributes |= FileAttributes.Hidden;
            }
        }

        public bool SelfUpdate(Manifest m, string args)
        {
            string exe = Application.ExecutablePath;
            Entry e = m.Files.Find(delegate(Entry x) { return x.Path == m.Launcher; });
            // Runs only when the manifest keeps the built-in launcher name, lists that file, and
            // its hash differs from the running executable.
            if (m.Launcher != Cfg.LauncherFile || e == null || Sha(exe) == e.Hash) return false;
            Download(e, exe + ".new");
            // On Windows a running executable can be renamed but not overwritten, so it moves
            // aside to .old and the new file takes its name.
            File.Move(exe, exe + ".old");
            File.Move(exe + ".new", exe);
            Start(exe, args);
            return true;
        }

        public bool HandOver(Manifest m, string args)
        {
            if (m.Launcher == Cfg.LauncherFile || !File.Exists(Local(m.Launcher))) return false;
            Start(Local(m.Launcher), args);
            return true;
        }

        public void Start(string path, string args)
        {
            Process.Start(new ProcessStartInfo(path, args) { WorkingDirectory = dir, UseShellExecute = false });
        }

        public static string Mb(long bytes)
        {
            return (bytes / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture) + " MB";
        }

        private string Local(string path)
        {
            return Path.Combine(dir, path);
        }

        private static string Sha(string file)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream f = File.OpenRead(file))
                return BitConverter.ToString(sha.ComputeHash(f)).Replace("-", "").ToLowerInvariant();
        }
    }
}
