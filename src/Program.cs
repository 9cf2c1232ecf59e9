/*
 * Entry point of a launcher that chooses a mode from command-line flags. The modes are a headless
 * check-and-sync run that writes launcher-test.log and returns an exit code, offscreen rendering
 * of the main or settings window to a PNG, a game config write test, or the normal interactive
 * window. Interactive mode holds a session-local named mutex so that a second copy shows a message
 * and exits. It also keeps a log writer open for the Updater while the form runs. Cfg gathers the
 * constants used across the program.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace MelveNia
{
    internal static class Program
    {
        /// <summary>
        /// Needs an exact, case-sensitive match, and it checks every element, so a flag's value
        /// that equals a flag name also counts.
        /// </summary>
        private static bool Has(string[] a, string k) { return Array.IndexOf(a, k) >= 0; }
        /// <summary>
        /// Returns the element after the first occurrence of the key. Returns null when the key is
        /// missing or is the last argument, so a bare "--dir" leaves the executable's folder in
        /// use.
        /// </summary>
        private static string Arg(string[] a, string k)
        {
            int i = Array.IndexOf(a, k);
            return (i >= 0 && i + 1 < a.Length) ? a[i + 1] : null;
        }

        [STAThread]
        private static int Main(string[] args)
        {
            // Paket dizini: --dir verilmediyse launcher'in bulundugu yer
            string dir = Path.GetDirectoryName(Application.ExecutablePath);
            // GetFullPath resolves a relative --dir against the current working directory.
            if (Arg(args, "--dir") != null) dir = Path.GetFullPath(Arg(args, "--dir"));

            // Onceki surumden kalan .old (self-update sonrasi)
            try
            {
                string old = Application.ExecutablePath + ".old";
                // Waits 300 ms before deleting. The surrounding catch means a locked or
                // undeletable file never stops startup.
                if (File.Exists(old)) { Thread.Sleep(300); File.Delete(old); }
            }
            catch { }

            // Makes HTTP requests send their body at once instead of first waiting for a
            // 100-Continue reply.
            ServicePointManager.Expect100Continue = false;

            // These modes are tested in this order, so --check wins over --render. All of them
            // return before the mutex is created, so they can run next to an open launcher.
            if (Has(args, "--check")) return Headless(dir, args);
            if (Arg(args, "--render") != null) return Render(dir, Arg(args, "--render"), Arg(args, "--state") ?? "ready");
            if (Arg(args, "--render-settings") != null) return RenderSettings(dir, Arg(args, "--render-settings"));
            if (Has(args, "--cfg-test")) return CfgTest(dir);

            bool owns;
            // owns is true only when this call created the mutex and took ownership of it.
            Mutex mutex = new Mutex(true, "Local\\MelveNia", out owns);
            // With --updated, the new instance waits up to 8 s for the mutex.
            // AbandonedMutexException means the previous holder exited without releasing it, and
            // ownership passes to this thread anyway.
            if (!owns && Has(args, "--updated"))
            {
                // Self-update: yeni surum eski mutex'i gordu, eskinin cikmasini bekle.
                try { owns = mutex.WaitOne(8000); }
                catch (AbandonedMutexException) { owns = true; }
            }
            if (!owns)
            {
                MessageBox.Show("TORVILIO MT2 launcher zaten açık.", "TORVILIO MT2", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return 0;
            }
            try
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // OpenLog returns null on failure. A using block accepts null, so the launcher
                // then runs with a null Updater.Log.
                using (StreamWriter log = OpenLog(Path.Combine(Updater.DataDir(dir), "launcher.log")))
                {
                    Updater u = new Updater(dir);
                    u.Log = log;
                    u.LogLine(Cfg.Name + " Launcher " + Cfg.Version + " · " + dir);
                    Application.Run(new MainForm(dir, u));
                }
            }
            finally { try { mutex.ReleaseMutex(); } catch { } mutex.Dispose(); }
            return 0;
        }

        private static StreamWriter OpenLog(string path)
        {
            // Overwrites the previous log on each run and writes UTF-8 without a BOM. Any open
            // error gives null rather than stopping the launcher.
            try { return new StreamWriter(path, false, new UTF8Encoding(false)); }
            catch { return null; }
        }

        /// <summary>
        /// Runs the steps in a fixed order: fetch, optional self-update, scan, optional prefix
        /// sync, deletes, hiding, handover. Any exception is logged as "SONUC: HATA" and gives exit
        /// code 1.
        /// </summary>
        private static int Headless(string dir, string[] args)
        {
            // Unlike OpenLog, this has no catch, so a failure to open the log propagates out of
            // Main.
            using (StreamWriter log = new StreamWriter(Path.Combine(Updater.DataDir(dir), "launcher-test.log"), false, new UTF8Encoding(false)))
            {
                Updater u = new Updater(dir);
                u.Log = log;
                try
                {
                    Manifest m = u.Fetch();
                    log.WriteLine("IMZA GECERLI · surum " + m.Version + " · " + m.Files.Count + " dosya · exe "
                        + m.Exe + " · launcher " + m.Launcher);
                    log.WriteLine("mesaj: " + m.Message);

                    if (Has(args, "--selfupdate"))
                    {
                        // The restarted launcher receives --check and the same --dir, so it
                        // repeats this check. After a restart the rest of this run is skipped.
                        bool restart = u.SelfUpdate(m, "--check --dir \"" + dir + "\"");
                        log.WriteLine(restart ? "SELF-UPDATE: yeni surum indirildi ve baslatildi" : "SELF-UPDATE: launcher zaten guncel");
                        if (restart) return 0;
                    }

                    List<Entry> missing = u.Scan(m);
                    long bytes = 0;
                    foreach (Entry e in missing) bytes += e.Size;
                    log.WriteLine("eksik/farkli: " + missing.Count + " dosya, " + Updater.Mb(bytes));
                    // Lists at most the first 12 entries, though the count above covers all of
                    // them.
                    for (int i = 0; i < missing.Count && i < 12; i++)
                        log.WriteLine("  " + missing[i].Kind + " " + missing[i].Path);

                    string prefix = Arg(args, "--sync-prefix");
                    if (prefix != null)
                    {
                        // The prefix match is ordinal and case-insensitive, so "pack/" also
                        // selects "Pack/a.epk". The cache is saved and the files rescanned to
                        // count what is still missing under that prefix.
                        List<Entry> subset = missing.FindAll(delegate(Entry e) { return e.Path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase); });
                        u.DownloadAll(subset);
                        u.SaveCache();
                        List<Entry> after = u.Scan(m);
                        List<Entry> left = after.FindAll(delegate(Entry e) { return e.Path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase); });
                        log.WriteLine("indirildi: " + subset.Count + " · tekrar taramada ayni onekte eksik: " + left.Count);
                    }
                    if (Has(args, "--apply-deletes")) { u.ApplyDeletes(m); log.WriteLine("silme listesi uygulandi"); }
                    if (Has(args, "--hide")) { u.HideGameFiles(m); log.WriteLine("gizleme uygulandi"); }
                    if (Has(args, "--handover"))
                    {
                        bool handed = u.HandOver(m, "--check --apply-deletes --dir \"" + dir + "\"");
                        log.WriteLine(handed ? "DEVIR: yeni adli launcher baslatildi" : "DEVIR: gerek yok");
                    }
                    log.WriteLine("SONUC: OK");
                    return 0;
                }
                catch (Exception ex)
                {
                    log.WriteLine("SONUC: HATA " + ex);
                    return 1;
                }
            }
        }

        private static int RenderSettings(string dir, string png)
        {
            Application.EnableVisualStyles();
            // The form sits at -5000,-5000 so it is shown offscreen. DoEvents lets it lay out and
            // paint before DrawToBitmap captures the whole window, frame included.
            using (SettingsForm f = new SettingsForm(dir, MainForm.PickSerif()))
            {
                f.StartPosition = FormStartPosition.Manual;
                f.Location = new Point(-5000, -5000);
                f.Show();
                Application.DoEvents();
                using (Bitmap bmp = new Bitmap(f.Width, f.Height))
                {
                    f.DrawToBitmap(bmp, new Rectangle(0, 0, f.Width, f.Height));
                    bmp.Save(png, ImageFormat.Png);
                }
                f.Close();
            }
            return 0;
        }

        private static int CfgTest(string dir)
        {
            GameConfig c = new GameConfig(Path.Combine(dir, "metin2.cfg"));
            c.Set("WIDTH", 1280);
            c.Set("HEIGHT", 720);
            // The invariant culture keeps the value as "0.5" even where the locale's decimal
            // separator is a comma.
            c.Set("MUSIC_VOLUME", (0.5).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
            c.Set("SHADOW_LEVEL", 2);
            c.Save();
            return 0;
        }

        private static int Render(string dir, string png, string state)
        {
            using (MainForm f = new MainForm(dir, new Updater(dir)))
            {
                // Only the client area is captured. SetDemo must run before PaintAll so the image
                // shows the requested state.
                using (Bitmap bmp = new Bitmap(f.ClientSize.Width, f.ClientSize.Height))
                {
                    f.SetDemo(state);
                    using (Graphics g = Graphics.FromImage(bmp)) f.PaintAll(g);
                    bmp.Save(png, ImageFormat.Png);
                }
            }
            return 0;
        }
    }

    internal static class Cfg
    {
        public const string Server = "http://203.0.113.10:7788";
        public const string Site = "http://203.0.113.10:7788/";
        public const string DefaultExe = "Metin2Distribute.exe";
        public const string Version = "1.2";
        public const string Name = "TORVILIO MT2";
        public const string LauncherFile = "TORVILIO MT2.exe";
        public const string LaunchToken = "MELVENIA";
        public const string Readme = "NASIL OYNANIR.txt";
        public const string ModulusB64 = "3YV/CFBbP4DeZYonwVweBm8SlNc+HxX45BVchdPsKoAiGbc0u8iteXS3tvGXhY+1N9HL6HR5rGjKmbv9afjqy+00fd1fR3QD10W/fKVwr3hOxixY6TYOg8MXN30A/aGfytDSfVkQvStYuoOHPszRh2c+6vJXgJ4kfhgK568HI8yghDprxKQ7sQdOT/wFCA2GbZk55uEMc0+3opW0ImxC3Vq164HdBKY48Bu6XRiw/MnWD0xBxg0zreon57a3gnTX/v+XWtyCpV/hTMHJZEOVM3Jols943Ti9ACEP77ALgaBVjuZ8rQR5ZO40OFQDWpNxax4yO5QWvhyQ57osPFyUxQ==";
    }
}
