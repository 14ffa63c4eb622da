/*
 * Drives the free edition's main window and lock screen in-process. It checks that a session sets
 * five registry values to 0 and restores them, that the snapshot file exists only during a
 * session, that the three early unlocks stay used up across a restart, and that a leftover
 * snapshot is recovered when the main window loads. It also checks that countdown drawing changes
 * with style, time left and the LED theme. Session tests call Env.Reset first, and drawings are
 * compared as Base64 of their PNG bytes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using FocusLock;
using LockYourTime.Common;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    public class FreeEditionTests
    {
        [Fact]
        public void A_session_disables_the_five_values_locks_the_screen_and_its_end_restores_them()
        {
            Env.Reset();
            // A value of 1 set beforehand must come back as 1, while ThreeFingerTapEnabled, absent
            // beforehand, must be absent again afterwards.
            using (var key = Registry.CurrentUser.CreateSubKey(Env.Explorer)) key.SetValue("ShowTaskViewButton", 1);
            using (var main = new MainForm(new string[0]))
            {
                main.Show();
                Env.Find<NumericUpDown>(main, "minutes").Value = 1;
                Env.Click(main, "start");
                foreach (var value in Env.ManagedValues) Assert.Equal(0, Env.ReadValue(value[0], value[1]));
                Assert.True(File.Exists(SystemTweaks.SnapshotPath));

                var lockScreen = Env.LockScreen();
                Assert.True(lockScreen.TopMost);
                Assert.Equal(FormBorderStyle.None, lockScreen.FormBorderStyle);
                Assert.Equal(SystemInformation.VirtualScreen, lockScreen.Bounds);
                Assert.False(main.Visible);
                lockScreen.Close();
                // Closing the lock screen directly is refused while the session runs, and only
                // EndSession disposes it.
                Assert.False(lockScreen.IsDisposed);

                main.EndSession(true);
                Assert.True(lockScreen.IsDisposed);
                Assert.True(main.Visible);
                Assert.Equal(1, Env.ReadValue(Env.Explorer, "ShowTaskViewButton"));
                Assert.Null(Env.ReadValue(Env.TouchPad, "ThreeFingerTapEnabled"));
                Assert.False(File.Exists(SystemTweaks.SnapshotPath));
            }
        }

        [Fact]
        public void Three_early_unlocks_end_the_session_and_the_fourth_is_refused_after_a_restart()
        {
            Env.Reset();
            using (var main = new MainForm(new string[0]))
            {
                main.Show();
                // On successive sessions the unlock button must read 3, then 2, then 1 remaining.
                for (int left = 3; left > 0; left--)
                {
                    main.StartSession(25);
                    var lockScreen = Env.LockScreen();
                    Assert.Equal("提前解锁（剩余 " + left + " 次）", Env.Find<Button>(lockScreen, "unlock").Text);
                    Env.Click(lockScreen, "unlock");
                    Assert.True(lockScreen.IsDisposed);
                    // An early unlock also ends the session, so the managed values are removed
                    // again.
                    Assert.Null(Env.ReadValue(Env.Explorer, "ShowTaskViewButton"));
                }
                Assert.Equal("剩余提前解锁次数：0 / 3", Env.Find<Label>(main, "unlocks").Text);
            }
            // A new MainForm must read the used count back from disk. The fourth unlock is then
            // refused and the values stay at 0.
            using (var restarted = new MainForm(new string[0]))
            {
                restarted.Show();
                restarted.StartSession(25);
                var lockScreen = Env.LockScreen();
                Env.Click(lockScreen, "unlock");
                Assert.False(lockScreen.IsDisposed);
                Assert.Equal("提前解锁次数已用完", Env.Find<Button>(lockScreen, "unlock").Text);
                Assert.Equal(0, Env.ReadValue(Env.Explorer, "ShowTaskViewButton"));
                restarted.EndSession(true);
            }
        }

        [Fact]
        public void A_snapshot_left_by_a_crashed_run_is_restored_when_the_main_window_loads()
        {
            Env.Reset();
            // Imitates a crashed run: the values are disabled and a snapshot is written with no
            // session left to restore them.
            SystemTweaks.DisableForSession(null);
            Assert.Equal(0, Env.ReadValue(Env.Explorer, "ShowTaskViewButton"));
            using (var main = new MainForm(new string[0]))
            {
                // Creating and showing the window, with no session started, must restore the
                // values and delete the snapshot.
                main.Show();
            }
            Assert.Null(Env.ReadValue(Env.Explorer, "ShowTaskViewButton"));
            Assert.False(File.Exists(SystemTweaks.SnapshotPath));
        }

        [Fact]
        public void Each_style_draws_its_own_countdown_rings_follow_the_time_left_and_led_themes_differ()
        {
            var theme = MainForm.Themes[0];
            var styles = MainForm.Styles.Select(s => Draw(s.Type, theme, 0.8f)).ToList();
            // All five styles must produce five different images for the same time and share.
            Assert.Equal(5, styles.Distinct().Count());
            Assert.NotEqual(Draw(StyleType.CircleRing, theme, 0.8f), Draw(StyleType.CircleRing, theme, 0.3f));
            Assert.NotEqual(Draw(StyleType.MinimalRing, theme, 0.8f), Draw(StyleType.MinimalRing, theme, 0.3f));
            var led = MainForm.Themes.Single(t => t.IsLedStyle);
            // The copy keeps the LED theme's name and colours but is built with the seven-argument
            // constructor, and Classic must draw it differently from the original LED theme.
            var unlit = new Theme(led.Name, led.Description, led.BgColor, led.TextColor, led.SecondaryTextColor, led.ProgressColor, led.CircleBgColor);
            Assert.NotEqual(Draw(StyleType.Classic, led, 0.8f), Draw(StyleType.Classic, unlit, 0.8f));
        }

        private static string Draw(StyleType style, Theme theme, float share)
        {
            using (var bitmap = new Bitmap(400, 300))
            using (var stream = new MemoryStream())
            {
                using (var g = Graphics.FromImage(bitmap))
                    LockForm.DrawCountdown(g, new Rectangle(0, 0, 400, 300), style, theme, "DejaVu Sans", TimeSpan.FromSeconds(754), share);
                bitmap.Save(stream, ImageFormat.Png);
                // The Base64 text of the PNG bytes lets Distinct and Equal compare images by their
                // encoded content.
                return Convert.ToBase64String(stream.ToArray());
            }
        }
    }
}
