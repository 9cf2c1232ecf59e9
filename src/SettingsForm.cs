using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

namespace MelveNia
{
    internal class SettingsForm : Form
    {
        private readonly GameConfig cfg;
        private readonly ComboBox res = new ComboBox();
        private readonly TrackBar music = new TrackBar();
        private readonly NumericUpDown shadow = new NumericUpDown();

        public SettingsForm(string dir, string serif)
        {
            cfg = new GameConfig(Path.Combine(dir, "metin2.cfg"));
            Text = Cfg.Name + " - Ayarlar";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(340, 230);
            Label head = new Label();
            head.Font = new Font(serif, 16, FontStyle.Bold);
            head.AutoSize = true;
            Place(head, "Oyun Ayarları", 12, 10, 316);
            res.DropDownStyle = ComboBoxStyle.DropDownList;
            res.Items.AddRange(new object[] { "800x600", "1024x768", "1280x720", "1366x768", "1600x900", "1920x1080" });
            string size = cfg.Get("WIDTH", "1024") + "x" + cfg.Get("HEIGHT", "768");
            if (!res.Items.Contains(size)) res.Items.Add(size);
            res.SelectedItem = size;
            Row("Çözünürlük", res, 56, 188);
            music.Maximum = 100;
            music.TickFrequency = 10;
            music.Value = (int)(double.Parse(cfg.Get("MUSIC_VOLUME", "1"), CultureInfo.InvariantCulture) * 100);
            Row("Müzik sesi", music, 92, 188);
            shadow.Maximum = 5;
            shadow.Value = int.Parse(cfg.Get("SHADOW_LEVEL", "3"));
            Row("Gölge seviyesi", shadow, 144, 60);
            Button save = new Button();
            save.DialogResult = DialogResult.OK;
            save.Click += delegate(object s, EventArgs e) { Save(); };
            AcceptButton = Place(save, "Kaydet", 152, 190, 84);
            Button cancel = new Button();
            cancel.DialogResult = DialogResult.Cancel;
            CancelButton = Place(cancel, "Vazgeç", 244, 190, 84);
        }

        private void Row(string label, Control c, int y, int width)
        {
            Place(new Label(), label, 12, y + 4, 120);
            Place(c, c.Text, 140, y, width);
        }

        private IButtonControl Place(Control c, string text, int x, int y, int width)
        {
            c.Text = text;
            c.SetBounds(x, y, width, c.Height);
            Controls.Add(c);
            return c as IButtonControl;
        }

        private void Save()
        {
            string[] size = ((string)res.SelectedItem).Split('x');
            cfg.Set("WIDTH", size[0]);
            cfg.Set("HEIGHT", size[1]);
            cfg.Set("MUSIC_VOLUME", (music.Value / 100.0).ToString("0.###", CultureInfo.InvariantCulture));
            cfg.Set("SHADOW_LEVEL", shadow.Value);
            cfg.Save();
        }
    }
}
