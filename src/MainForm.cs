using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace MelveNia
{
    internal class MainForm : Form
    {
        private static readonly string[] Labels = { "OYNA", "AYARLAR", "WEB SİTESİ" };
        private static readonly Rectangle[] Buttons = { new Rectangle(30, 310, 220, 48), new Rectangle(270, 310, 160, 48), new Rectangle(450, 310, 160, 48) };
        private readonly string dir;
        private readonly Updater u;
        private readonly Font title = new Font(PickSerif(), 28, FontStyle.Bold);
        private readonly Font text = new Font(FontFamily.GenericSansSerif, 10);
        private Manifest m;
        private string state = "check", status = "Sunucuya bağlanılıyor...", version = "-";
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
            u.Progress = delegate(long d, long t) { done = d; total = t; Redraw(); };
        }

        public static string PickSerif()
        {
            using (InstalledFontCollection fonts = new InstalledFontCollection())
                foreach (string name in new string[] { "Georgia", "Times New Roman", "DejaVu Serif" })
                    foreach (FontFamily f in fonts.Families)
                        if (f.Name == name) return name;
            return FontFamily.GenericSerif.Name;
        }

        public void SetDemo(string s)
        {
            version = "1.0";
            total = 157286400;
            done = s == "check" ? 0 : s == "download" ? total / 3 : total;
            Set(s, s == "download" ? "Dosyalar indiriliyor..." : s == "ready" ? "Hoş geldiniz!" : s == "error" ? "Hata: sunucuya bağlanılamadı" : status);
        }

        public void PaintAll(Graphics g)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (LinearGradientBrush bg = new LinearGradientBrush(ClientRectangle, Color.FromArgb(40, 24, 16), Color.Black, 90f))
                g.FillRectangle(bg, ClientRectangle);
            g.DrawString(Cfg.Name, title, Brushes.Goldenrod, 28, 30);
            g.DrawString("v" + Cfg.Version, text, Brushes.Gray, 32, 80);
            g.DrawString("Sürüm: " + version, text, Brushes.Silver, 32, 200);
            g.DrawString(status, text, state == "error" ? Brushes.OrangeRed : Brushes.White, 32, 226);
            g.FillRectangle(Brushes.DimGray, 30, 260, 580, 16);
            if (total > 0) g.FillRectangle(Brushes.DarkGoldenrod, 30, 260, 580 * done / total, 16);
            g.DrawString(Updater.Mb(done) + " / " + Updater.Mb(total), text, Brushes.Silver, 30, 282);
            StringFormat center = new StringFormat();
            center.Alignment = center.LineAlignment = StringAlignment.Center;
            for (int i = 0; i < 3; i++)
            {
                g.FillRectangle(i > 0 || state == "ready" ? Brushes.SaddleBrown : Brushes.DimGray, Buttons[i]);
                g.DrawRectangle(Pens.Goldenrod, Buttons[i]);
                g.DrawString(Labels[i], text, Brushes.White, Buttons[i], center);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            PaintAll(e.Graphics);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            Thread t = new Thread(Work);
            t.IsBackground = true;
            t.Start();
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            if (Buttons[0].Contains(e.Location) && state == "ready")
            {
                u.Start(Path.Combine(dir, m.Exe), Cfg.LaunchToken);
                Close();
            }
            else if (Buttons[1].Contains(e.Location))
            {
                using (SettingsForm f = new SettingsForm(dir, PickSerif())) f.ShowDialog(this);
            }
            else if (Buttons[2].Contains(e.Location))
            {
                try { System.Diagnostics.Process.Start(Cfg.Site); }
                catch { }
            }
        }

        private void Work()
        {
            try
            {
                Manifest mf = u.Fetch();
                version = mf.Version;
                u.L("manifest: surum " + mf.Version);
                string args = "--updated --dir \"" + dir + "\"";
                if (u.SelfUpdate(mf, args)) { Quit("self-update"); return; }
                List<Entry> missing = u.Scan(mf);
                u.L("eksik/farkli: " + missing.Count + " dosya");
                Set("download", "Dosyalar indiriliyor...");
                u.DownloadAll(missing);
                u.SaveCache();
                if (u.HandOver(mf, args)) { Quit("devir: " + mf.Launcher); return; }
                u.ApplyDeletes(mf);
                u.HideGameFiles(mf);
                m = mf;
                Set("ready", mf.Message);
            }
            catch (Exception ex)
            {
                u.L("HATA " + ex);
                Set("error", "Hata: " + ex.Message);
            }
        }

        private void Quit(string why)
        {
            u.L(why + ", launcher kapaniyor");
            BeginInvoke((MethodInvoker)Close);
        }

        private void Set(string s, string line)
        {
            state = s;
            status = line;
            u.L("durum: " + s);
            Redraw();
        }

        private void Redraw()
        {
            if (IsHandleCreated) BeginInvoke((MethodInvoker)Invalidate);
        }
    }
}
