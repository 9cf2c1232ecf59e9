/*
 * A dialog that edits resolution, music volume and shadow level in metin2.cfg inside the game
 * directory through GameConfig. The current values are read once in the constructor. The save
 * button writes them back and closes with OK, while cancel closes without writing.
 */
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
            Text = "Ayarlar";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ClientSize = new Size(340, 230);
            Control head = Add(new Label(), 12, 10, 316, 34);
            head.Text = "Oyun Ayarları";
            head.Font = new Font(serif, 16, FontStyle.Bold);
            res.DropDownStyle = ComboBoxStyle.DropDownList;
            res.Items.AddRange(new object[] { "800x600", "1024x768", "1280x720", "1366x768", "1920x1080" });
            string size = cfg.Get("WIDTH", "1024") + "x" + cfg.Get("HEIGHT", "768");
            // A resolution that is not a preset, such as 1600x900 read from the file, is appended
            // so the current setting stays selectable and is kept on save.
            if (!res.Items.Contains(size)) res.Items.Add(size);
            res.SelectedItem = size;
            music.Maximum = 100;
            music.TickFrequency = 10;
            // The file stores volume as an invariant-culture fraction, so 0.35 becomes slider
            // value 35; a missing key means full volume.
            music.Value = Convert.ToInt32(double.Parse(cfg.Get("MUSIC_VOLUME", "1"), CultureInfo.InvariantCulture) * 100);
            shadow.Maximum = 5;
            shadow.Value = int.Parse(cfg.Get("SHADOW_LEVEL", "3"));
            string[] names = { "Çözünürlük", "Müzik sesi", "Gölge seviyesi" };
            Control[] boxes = { res, music, shadow };
            for (int i = 0; i < 3; i++)
            {
                Add(new Label(), 12, 64 + i * 44, 120, 23).Text = names[i];
                Add(boxes[i], 140, 60 + i * 44, 188, boxes[i].Height);
            }
            Button save = new Button(), cancel = new Button();
            save.DialogResult = DialogResult.OK;
            // Save runs on Click before DialogResult OK closes the dialog, so the file is written
            // only when the user confirms.
            save.Click += delegate { Save(); };
            cancel.DialogResult = DialogResult.Cancel;
            Add(save, 152, 190, 84, 26).Text = "Kaydet";
            Add(cancel, 244, 190, 84, 26).Text = "Vazgeç";
            AcceptButton = save;
            CancelButton = cancel;
        }

        private Control Add(Control c, int x, int y, int width, int height)
        {
            c.SetBounds(x, y, width, height);
            Controls.Add(c);
            return c;
        }

        private void Save()
        {
            // Every list entry is built as WIDTHxHEIGHT, so "1366x768" splits into 1366 and 768.
            string[] size = res.Text.Split('x');
            cfg.Set("WIDTH", size[0]);
            cfg.Set("HEIGHT", size[1]);
            // Volume is written back as a fraction with up to three decimals, so slider value 35
            // becomes 0.35.
            cfg.Set("MUSIC_VOLUME", (music.Value / 100.0).ToString("0.###", CultureInfo.InvariantCulture));
            cfg.Set("SHADOW_LEVEL", shadow.Value);
            cfg.Save();
        }
    }
}
