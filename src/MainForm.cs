/*
 * Shows the launcher window and paints its title, version, status line, progress bar and three
 * buttons itself. When the form is first shown, it starts the update sequence on a background
 * thread. That worker writes the state, status, version and byte-count fields and queues repaints
 * through BeginInvoke, so drawing stays on the UI thread. Self-update or hand-over closes the
 * form. Otherwise the worker sets state to "ready" after downloads, deletes and file hiding
 * finish, and the play button acts only then.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace MelveNia
{
    internal class MainForm : Form
    {
        private static readonly string[] Labels = { "OYNA", "AYARLAR", "WEB SİTESİ" };
        private readonly string dir;
        private readonly Updater u;
        private readonly Font title = new Font(PickSerif(), 28, FontStyle.Bold);
        private Manifest m;
        /// <summary>
        /// Work sets state to "download", "ready" or "error", and painting and clicks compare
        /// against these exact strings.
        /// </summary>
        private string state = "check", status = "Bağlanılıyor...", version = "-";
        private long done, total;

        public MainForm(string dir, Updater u)
        {
            this.dir = dir;
            this.u = u;
            Text = Cfg.Name;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            ClientSize = new Size(640, 380);
            DoubleBuffered = true;
            Font = new Font(FontFamily.GenericSansSerif, 10);
            // Progress is raised on the worker thread during DownloadAll, so the handler only
            // stores the counts and queues a repaint.
            u.Progress = delegate(long d, long t) { done = d; total = t; Redraw(); };
        }

        public static string PickSerif()
        {
            foreach (string name in new string[] { "Georgia", "DejaVu Serif" })
                if (Array.Exists(FontFamily.Families, delegate(FontFamily f) { return f.Name == name; })) return name;
            return FontFamily.GenericSerif.Name;
        }

        public void SetDemo(string s)
        {
            version = "1.0";
            total = 157286400;
            // Fills made-up values to render a chosen state: "check" shows zero bytes, "download"
            // one third of total, and any other state the full total.
            done = s == "check" ? 0 : s == "download" ? total / 3 : total;
            Set(s, s == "download" ? "Dosyalar indiriliyor..." : s == "ready" ? "Hoş geldiniz!" : s == "error" ? "Hata: bağlantı yok" : status);
        }

        public void PaintAll(Graphics g)
        {
            g.Clear(Color.FromArgb(32, 20, 14));
            g.DrawString(Cfg.Name + " v" + Cfg.Version, title, Brushes.Goldenrod, 28, 30);
            g.DrawString("Sürüm: " + version, Font, Brushes.Silver, 32, 200);
            g.DrawString(status, Font, state == "error" ? Brushes.OrangeRed : Brushes.White, 32, 226);
            g.FillRectangle(Brushes.DimGray, 30, 260, 580, 16);
            // The width scales 580 pixels by done/total, multiplying first to keep integer
            // precision. For example, 52428800 of 157286400 bytes gives 193 pixels.
            if (total > 0) g.FillRectangle(Brushes.DarkGoldenrod, 30, 260, 580 * done / total, 16);
            g.DrawString(Updater.Mb(done) + " / " + Updater.Mb(total), Font, Brushes.Silver, 30, 282);
            for (int i = 0; i < 3; i++)
            {
                // Only the play box is greyed out until state is "ready"; the settings and website
                // boxes are always drawn active.
                g.FillRectangle(i > 0 || state == "ready" ? Brushes.SaddleBrown : Brushes.DimGray, Box(i));
                g.DrawRectangle(Pens.Goldenrod, Box(i));
                TextRenderer.DrawText(g, Labels[i], Font, Box(i), Color.White);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            PaintAll(e.Graphics);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            new Thread(Work) { IsBackground = true }.Start();
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            if (Box(0).Contains(e.Location) && state == "ready")
            {
                // Work assigns m before it sets state to "ready", so m is not null here.
                u.Start(Path.Combine(dir, m.Exe), Cfg.LaunchToken);
                Close();
            }
            else if (Box(1).Contains(e.Location))
                using (SettingsForm f = new SettingsForm(dir, PickSerif())) f.ShowDialog(this);
            else if (Box(2).Contains(e.Location))
                try { System.Diagnostics.Process.Start(u.Site); } catch { }
        }

        private void Work()
        {
            try
            {
                m = u.Fetch();
                version = m.Version;
                u.LogLine("manifest: surum " + version);
                // A replacement launcher started by SelfUpdate or HandOver receives these same
                // arguments.
                string args = "--updated --dir \"" + dir + "\"";
                if (u.SelfUpdate(m, args)) { Quit(); return; }
                Set("download", "Dosyalar indiriliyor...");
                u.DownloadAll(u.Scan(m));
                u.SaveCache();
                if (u.HandOver(m, args)) { Quit(); return; }
                u.ApplyDeletes(m);
                u.HideGameFiles(m);
                Set("ready", m.Message);
            }
            catch (Exception ex)
            {
                u.LogLine("HATA " + ex);
                Set("error", "Hata: " + ex.Message);
            }
        }

        private static Rectangle Box(int i)
        {
            return new Rectangle(30 + 200 * i, 310, 180, 48);
        }

        private void Quit()
        {
            u.LogLine("yeni launcher, kapaniyor");
            BeginInvoke((MethodInvoker)Close);
        }

        private void Set(string s, string line)
        {
            state = s;
            status = line;
            u.LogLine("durum: " + s);
            Redraw();
        }

        private void Redraw()
        {
            // The handle check skips BeginInvoke before the window exists, since BeginInvoke
            // throws without a handle.
            if (IsHandleCreated) BeginInvoke((MethodInvoker)Invalidate);
        }
    }
}
