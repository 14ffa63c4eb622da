/*
 * Checks the settings dialog of FocusLock's MainForm by driving real WinForms controls. It finds
 * controls by name, sets their values and clicks its buttons, then reads the results back from the
 * live window and from a newly built one. The tests cover persistence, cancel, tolerant loading of
 * a bad settings file, adding and removing a user picture, and fetching Spotlight pictures.
 * ChooseFile and Descendants work together to fill in Mono's open-file dialog when the add button
 * shows it.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using FocusLock;
using Xunit;

namespace Tests
{
    public class SettingsTests
    {
        [Fact]
        public void Choices_saved_through_the_dialog_come_back_in_a_new_main_window()
        {
            Env.Reset();
            string wallpaper, font;
            using (var main = new MainForm(new string[0]))
            {
                main.Show();
                using (var dialog = new SettingsForm(main))
                {
                    dialog.Show();
                    // Theme index 4 and style index 2 are chosen; the restart check expects index
                    // 2 to be StyleType.CircleRing.
                    Env.Find<ListBox>(dialog, "themeList").SelectedIndex = 4;
                    Env.Find<ListBox>(dialog, "styleList").SelectedIndex = 2;
                    Env.Find<ComboBox>(dialog, "tickSound").SelectedItem = TimerSoundType.WoodBlock;
                    Env.Find<ComboBox>(dialog, "endSound").SelectedItem = EndSoundType.Piano;
                    Env.Find<TrackBar>(dialog, "volume").Value = 30;
                    Env.Find<CheckBox>(dialog, "muted").Checked = true;
                    Env.Find<NumericUpDown>(dialog, "tickInterval").Value = 1500;
                    var fonts = Env.Find<ListBox>(dialog, "fontList");
                    // The last font in the list is both selected and remembered, so the restarted
                    // window can be compared against this exact name.
                    font = (string)fonts.Items[fonts.Items.Count - 1];
                    fonts.SelectedItem = font;
                    // Next moves to another wallpaper, and its label is read before ok, so the
                    // restart check can confirm that this same picture was saved.
                    Env.Click(dialog, "next");
                    wallpaper = Env.Find<Label>(dialog, "pictureName").Text;
                    Env.Click(dialog, "ok");
                    Assert.Equal(DialogResult.OK, dialog.DialogResult);
                }
                Assert.Same(MainForm.Themes[4], main.CurrentTheme);
            }
            // The first window is already disposed here, so this new MainForm can only get these
            // values from what ok saved; each assertion checks one setting.
            using (var restarted = new MainForm(new string[0]))
            {
                Assert.Same(MainForm.Themes[4], restarted.CurrentTheme);
                Assert.Equal(StyleType.CircleRing, restarted.CurrentStyle.Type);
                Assert.Equal(TimerSoundType.WoodBlock, restarted.Sound.TimerSound);
                Assert.Equal(EndSoundType.Piano, restarted.Sound.EndSound);
                Assert.Equal(30, restarted.Sound.Volume);
                Assert.True(restarted.Sound.IsMuted);
                Assert.Equal(1500, restarted.Sound.TickInterval);
                Assert.Equal(font, restarted.FontName);
                // The label shows the wallpaper name, then a full-width opening parenthesis, then
                // more text, so only that prefix is compared.
                Assert.StartsWith(restarted.CurrentWallpaper.Name + "（", wallpaper);
            }
        }

        [Fact]
        public void Cancel_drops_the_choices()
        {
            Env.Reset();
            using (var main = new MainForm(new string[0]))
            {
                main.Show();
                using (var dialog = new SettingsForm(main))
                {
                    dialog.Show();
                    Env.Find<ListBox>(dialog, "themeList").SelectedIndex = 3;
                    Env.Click(dialog, "cancel");
                }
                // After cancel, the live window keeps the first theme and no settings file exists,
                // so the choice reached neither the form nor the disk.
                Assert.Same(MainForm.Themes[0], main.CurrentTheme);
                Assert.False(File.Exists(SettingsFile.FilePath));
            }
        }

        [Fact]
        public void Unreadable_values_keep_their_defaults_and_a_missing_wallpaper_falls_back_to_the_days()
        {
            Env.Reset();
            // Only the Style line is well formed. The others have an unknown theme, a missing
            // path, a non-numeric third Sound field, an unknown font, an unknown key and no equals
            // sign, and loading must not throw on any of them.
            File.WriteAllLines(SettingsFile.FilePath, new[]
            {
                "Theme=没有这个主题", "Style=FlipCard", "Wallpaper=/nowhere/gone.jpg",
                "Sound=Pop,Bell,很响,False,1000", "Font=No Such Font", "Colour=red", "no equals sign"
            });
            using (var main = new MainForm(new string[0]))
            {
                Assert.Same(MainForm.Themes[0], main.CurrentTheme);
                Assert.Equal(StyleType.FlipCard, main.CurrentStyle.Type);
                // The Sound line is rejected as a whole: its valid Pop and Bell names are not
                // applied, and the defaults SoftClick and SoftAlert stay.
                Assert.Equal(TimerSoundType.SoftClick, main.Sound.TimerSound);
                Assert.Equal(EndSoundType.SoftAlert, main.Sound.EndSound);
                // An unknown font name falls back to the family of the form's own Font.
                Assert.Equal(main.Font.FontFamily.Name, main.FontName);
                // The missing wallpaper path is replaced by a file that really exists.
                Assert.True(File.Exists(main.CurrentWallpaper.Path));
            }
        }

        [Fact]
        public void A_picture_added_and_removed_through_the_dialog_changes_the_list_and_the_folder()
        {
            Env.Reset();
            string picture = Path.Combine(Path.GetTempPath(), "holiday.png");
            using (var bitmap = new Bitmap(300, 200))
            {
                // The fixed seed makes the random-pixel picture identical on every run; its bytes
                // are later compared with the stored copy.
                var random = new Random(7);
                for (int x = 0; x < 300; x++)
                    for (int y = 0; y < 200; y++)
                        bitmap.SetPixel(x, y, Color.FromArgb(random.Next(256), random.Next(256), random.Next(256)));
                bitmap.Save(picture, ImageFormat.Png);
            }
            using (var main = new MainForm(new string[0]))
            {
                main.Show();
                int before = main.Wallpapers.Images.Count;
                using (var dialog = new SettingsForm(main))
                {
                    dialog.Show();
                    // The click on add opens a file dialog, which ChooseFile fills in through the
                    // DialogDriver that stays active around the click.
                    using (new DialogDriver(ChooseFile(picture)))
                        Env.Click(dialog, "add");
                    // The new picture must be last in the list, tagged User, and stored as a
                    // byte-identical copy at its own path, with its name shown in the label.
                    var added = main.Wallpapers.Images.Last();
                    Assert.Equal(before + 1, main.Wallpapers.Images.Count);
                    Assert.Equal("User", added.Source);
                    Assert.True(File.Exists(added.Path));
                    Assert.Equal(File.ReadAllBytes(picture), File.ReadAllBytes(added.Path));
                    Assert.StartsWith(added.Name + "（", Env.Find<Label>(dialog, "pictureName").Text);

                    // Remove acts on the picture just added, the one now shown, and must drop both
                    // the list entry and the copied file.
                    Env.Click(dialog, "remove");
                    Assert.Equal(before, main.Wallpapers.Images.Count);
                    Assert.False(File.Exists(added.Path));
                    Assert.DoesNotContain(added, main.Wallpapers.Images);
                }
            }
        }

        [Fact]
        public void Fetching_more_copies_spotlight_pictures_and_reaches_100_percent_without_a_network()
        {
            Env.Reset();
            string spotlight = Env.AppData("Packages", "Microsoft.Windows.ContentDeliveryManager_cw5n1h2txyewy", "LocalState", "Assets");
            Directory.CreateDirectory(spotlight);
            // Two fake assets are written, one of 200 KB and one of 50 KB; only the larger is
            // expected to be copied, as Spotlight_ plus its name plus .jpg.
            File.WriteAllBytes(Path.Combine(spotlight, "a1b2c3"), new byte[200 * 1024]);
            File.WriteAllBytes(Path.Combine(spotlight, "small"), new byte[50 * 1024]);
            File.Delete(Env.AppData("FocusLock", "Wallpapers", ".initialized"));
            try
            {
                using (var main = new MainForm(new string[0]))
                using (var dialog = new SettingsForm(main))
                {
                    dialog.Show();
                    Env.Click(dialog, "more");
                    var progress = Env.Find<ProgressBar>(dialog, "progress");
                    // Env.Pump processes messages until the bar reaches 100, with 240 as its
                    // bound; the next assertion fails if the bound ran out first.
                    Env.Pump(() => progress.Value == 100, 240);
                    Assert.Equal(100, progress.Value);
                    // Exactly one WindowsSpotlight image proves the 50 KB file produced no entry.
                    Assert.Single(main.Wallpapers.Images, i => i.Source == "WindowsSpotlight");
                    Assert.True(File.Exists(Env.AppData("FocusLock", "Wallpapers", "Spotlight_a1b2c3.jpg")));
                    Assert.False(File.Exists(Env.AppData("FocusLock", "Wallpapers", "Spotlight_small.jpg")));
                }
            }
            finally
            {
                // The fake Spotlight folder and the copied picture are removed even when an
                // assertion fails.
                Directory.Delete(spotlight, true);
                File.Delete(Env.AppData("FocusLock", "Wallpapers", "Spotlight_a1b2c3.jpg"));
            }
        }

        /// <summary>
        /// 在 Mono 的打开文件对话框里填入文件名并按"打开"。
        /// </summary>
        private static Action<Form> ChooseFile(string path)
        {
            return dialog =>
            {
                // Mono's dialog is recognised by its "File name:" label. The combo box is not
                // linked to the label, so it is found as the sibling whose Top is within 5 pixels,
                // which puts it on the same row.
                var label = Descendants(dialog).First(c => c is Label && c.Text == "File name:");
                label.Parent.Controls.OfType<ComboBox>().First(c => Math.Abs(c.Top - label.Top) < 5).Text = path;
                // Pressing the AcceptButton confirms the dialog just as pressing Open would.
                dialog.AcceptButton.PerformClick();
            };
        }

        private static System.Collections.Generic.IEnumerable<Control> Descendants(Control control)
        {
            // Pre-order walk: the control itself first, then each child's whole subtree in turn.
            return new[] { control }.Concat(control.Controls.Cast<Control>().SelectMany(Descendants));
        }
    }
}
