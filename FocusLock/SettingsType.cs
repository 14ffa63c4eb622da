using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using LockYourTime.Common;

#if PASSWORD
namespace FocusLockPassword
#else
namespace FocusLock
#endif
{
    /// <summary>
    /// Kinds of settings, one value per category of appearance or sound.
    /// </summary>
    public enum SettingsType
    {
        Theme,
        Style,
        Wallpaper,
        Sound,
        Font
    }

    /// <summary>
    /// 设置文件 %LOCALAPPDATA%\FocusLock\settings.ini：每个 SettingsType 一行 key=value。
    /// </summary>
    public static class SettingsFile
    {
        public static string FilePath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "FocusLock", "settings.ini");
            }
        }

        /// <summary>
        /// 文件不存在或读不了时返回空表，未知的键跳过。
        /// </summary>
        public static Dictionary<SettingsType, string> Read()
        {
            var values = new Dictionary<SettingsType, string>();
            try
            {
                if (!File.Exists(FilePath)) return values;
                foreach (var line in File.ReadAllLines(FilePath, Encoding.UTF8))
                {
                    int equals = line.IndexOf('=');
                    SettingsType type;
                    if (equals > 0 && Enum.TryParse(line.Substring(0, equals).Trim(), out type))
                    {
                        values[type] = line.Substring(equals + 1).Trim();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("读取设置失败", ex);
            }
            return values;
        }

        public static void Write(Dictionary<SettingsType, string> values)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllLines(FilePath, values.Select(v => v.Key + "=" + v.Value).ToArray(), Encoding.UTF8);
        }
    }

    /// <summary>
    /// 设置对话框：每个 SettingsType 一页。确定时应用到主窗口并保存，取消则放弃并停止试听。
    /// </summary>
    public class SettingsForm : Form
    {
        private readonly MainForm _main;
        private readonly SoundManager _preview = new SoundManager();
        private readonly ListBox _themeList = new ListBox { Name = "themeList", Dock = DockStyle.Fill };
        private readonly ListBox _styleList = new ListBox { Name = "styleList", Dock = DockStyle.Fill };
        private readonly ListBox _fontList = new ListBox { Name = "fontList", Dock = DockStyle.Fill };
        private readonly PictureBox _picture = new PictureBox { Location = new Point(10, 10), Size = new Size(400, 225), SizeMode = PictureBoxSizeMode.Zoom, BorderStyle = BorderStyle.FixedSingle };
        private readonly Label _pictureName = new Label { Name = "pictureName", Location = new Point(10, 240), Size = new Size(400, 20) };
        private readonly ProgressBar _progress = new ProgressBar { Name = "progress", Location = new Point(10, 305), Size = new Size(400, 18) };
        private readonly ComboBox _tickSound = new ComboBox { Name = "tickSound", DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(100, 12), Width = 120 };
        private readonly ComboBox _endSound = new ComboBox { Name = "endSound", DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(100, 47), Width = 120 };
        private readonly TrackBar _volume = new TrackBar { Name = "volume", Minimum = 0, Maximum = 100, TickFrequency = 10, Location = new Point(100, 82), Width = 180 };
        private readonly CheckBox _muted = new CheckBox { Name = "muted", Text = "静音", Location = new Point(100, 135), AutoSize = true };
        private readonly NumericUpDown _tickInterval = new NumericUpDown { Name = "tickInterval", Minimum = 200, Maximum = 5000, Increment = 100, Location = new Point(100, 170), Width = 100 };
        private WallpaperImage _wallpaper;

        public SettingsForm(MainForm main)
        {
            _main = main;
            Text = "设置";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(450, 420);

            _themeList.Items.AddRange(MainForm.Themes.Select(t => (object)(t.Name + " — " + t.Description)).ToArray());
            _themeList.SelectedIndex = Array.IndexOf(MainForm.Themes, main.CurrentTheme);
            _styleList.Items.AddRange(MainForm.Styles.Select(s => (object)(s.Name + " — " + s.Description)).ToArray());
            _styleList.SelectedIndex = Array.IndexOf(MainForm.Styles, main.CurrentStyle);
            _fontList.Items.AddRange(new InstalledFontCollection().Families.Select(f => (object)f.Name).Distinct().ToArray());
            _fontList.SelectedItem = main.FontName;

            _tickSound.Items.AddRange(Enum.GetValues(typeof(TimerSoundType)).Cast<object>().ToArray());
            _tickSound.SelectedItem = main.Sound.TimerSound;
            _endSound.Items.AddRange(Enum.GetValues(typeof(EndSoundType)).Cast<object>().ToArray());
            _endSound.SelectedItem = main.Sound.EndSound;
            _volume.Value = main.Sound.Volume;
            _muted.Checked = main.Sound.IsMuted;
            _tickInterval.Value = main.Sound.TickInterval;

            var tabs = new TabControl { Location = new Point(10, 10), Size = new Size(430, 360) };
            tabs.TabPages.Add(Page(SettingsType.Theme, "主题", _themeList));
            tabs.TabPages.Add(Page(SettingsType.Style, "样式", _styleList));
            tabs.TabPages.Add(Page(SettingsType.Wallpaper, "壁纸", _picture, _pictureName,
                MakeButton("next", "下一张", 10, 270, (s, e) => ShowWallpaper(_main.Wallpapers.GetNextWallpaper())),
                MakeButton("add", "添加图片…", 110, 270, (s, e) => AddPicture()),
                MakeButton("remove", "删除", 210, 270, (s, e) => RemovePicture()),
                MakeButton("more", "获取更多壁纸", 310, 270, (s, e) => FetchMore((Button)s)),
                _progress));
            tabs.TabPages.Add(Page(SettingsType.Sound, "音效",
                new Label { Text = "滴答声：", Location = new Point(10, 15), AutoSize = true }, _tickSound,
                MakeButton("testTick", "试听", 228, 10, (s, e) => { CopySoundTo(_preview); _preview.TestTimerSound(); }),
                MakeButton("stopTick", "停止", 322, 10, (s, e) => _preview.StopPreview()),
                new Label { Text = "结束音：", Location = new Point(10, 50), AutoSize = true }, _endSound,
                MakeButton("testEnd", "试听", 228, 45, (s, e) => { CopySoundTo(_preview); _preview.TestEndSound(); }),
                new Label { Text = "音量：", Location = new Point(10, 85), AutoSize = true }, _volume, _muted,
                new Label { Text = "滴答间隔(ms)：", Location = new Point(10, 172), AutoSize = true }, _tickInterval));
            tabs.TabPages.Add(Page(SettingsType.Font, "字体", _fontList));

            var ok = MakeButton("ok", "确定", 250, 380, (s, e) => { Apply(); DialogResult = DialogResult.OK; });
            var cancel = MakeButton("cancel", "取消", 350, 380, null);
            cancel.DialogResult = DialogResult.Cancel;
            AcceptButton = ok;
            CancelButton = cancel;
            Controls.AddRange(new Control[] { tabs, ok, cancel });
            ShowWallpaper(main.CurrentWallpaper);
        }

        private static TabPage Page(SettingsType type, string title, params Control[] controls)
        {
            var page = new TabPage(title) { Name = type.ToString() };
            page.Controls.AddRange(controls);
            return page;
        }

        private static Button MakeButton(string name, string text, int x, int y, EventHandler click)
        {
            var button = new Button { Name = name, Text = text, Location = new Point(x, y), Size = new Size(90, 28) };
            if (click != null) button.Click += click;
            return button;
        }

        private void CopySoundTo(SoundManager sound)
        {
            sound.TimerSound = (TimerSoundType)_tickSound.SelectedItem;
            sound.EndSound = (EndSoundType)_endSound.SelectedItem;
            sound.Volume = _volume.Value;
            sound.IsMuted = _muted.Checked;
            sound.TickInterval = (int)_tickInterval.Value;
        }

        private void ShowWallpaper(WallpaperImage image)
        {
            _wallpaper = image;
            var old = _picture.Image;
            _picture.Image = null;
            if (old != null) old.Dispose();
            _pictureName.Text = image == null ? "没有壁纸" : image.Name + "（来源：" + image.Source + "）";
            if (image == null) return;
            try
            {
                // 复制一份再显示，不占用文件，删除时才删得掉
                using (var file = Image.FromFile(image.Path)) _picture.Image = new Bitmap(file);
            }
            catch (Exception ex)
            {
                Logger.Error("壁纸预览失败：" + image.Path, ex);
            }
        }

        private void AddPicture()
        {
            using (var dialog = new OpenFileDialog { Title = "添加图片", Filter = "图片 (*.jpg;*.png;*.bmp)|*.jpg;*.png;*.bmp" })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                _main.Wallpapers.AddUserImage(dialog.FileName);
                ShowWallpaper(_main.Wallpapers.Images.Last());
            }
        }

        private void RemovePicture()
        {
            if (_wallpaper == null) return;
            var removed = _wallpaper;
            ShowWallpaper(null);
            _main.Wallpapers.RemoveImage(removed);
            ShowWallpaper(_main.Wallpapers.GetNextWallpaper());
        }

        private void FetchMore(Button button)
        {
            button.Enabled = false;
            _progress.Value = 0;
            var worker = new Thread(() => _main.Wallpapers.EnsureMinimumImagesWithProgress(50, percent =>
            {
                try
                {
                    BeginInvoke((Action)(() =>
                    {
                        _progress.Value = percent;
                        if (percent >= 100) button.Enabled = true;
                    }));
                }
                catch (InvalidOperationException)
                {
                    // 对话框已关闭，不再显示进度
                }
            }));
            worker.IsBackground = true;
            worker.Start();
        }

        private void Apply()
        {
            _main.CurrentTheme = MainForm.Themes[_themeList.SelectedIndex];
            _main.CurrentStyle = MainForm.Styles[_styleList.SelectedIndex];
            if (_wallpaper != null) _main.CurrentWallpaper = _wallpaper;
            CopySoundTo(_main.Sound);
            if (_fontList.SelectedItem != null) _main.FontName = (string)_fontList.SelectedItem;
            SettingsFile.Write(_main.GetSettings());
            Logger.Info("设置已保存：" + SettingsFile.FilePath);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            _preview.StopPreview();
            base.OnFormClosing(e);
        }
    }
}
