/*
 * Produces timer ticks and end-of-session cues with Console.Beep, each sound type mapped to a
 * fixed frequency and duration. A Windows Forms timer calls PlayTickSound every TickInterval
 * milliseconds between StartTimerSound and StopTimerSound, while TestTimerSound runs a ten-second
 * preview loop on a thread-pool thread that ends on StopPreview or when a newer preview starts.
 * Volume never scales loudness: muting or a volume of 0 silences the sounds, and any other value
 * plays at the same level.
 */
using System;
using System.Windows.Forms;

namespace FocusLockPassword
{
    /// <summary>
    /// 声音管理类
    /// </summary>
    public class SoundManager
    {
        private int _volume = 50; // 0-100
        private bool _isMuted = false;
        private TimerSoundType _timerSound = TimerSoundType.SoftClick;
        private EndSoundType _endSound = EndSoundType.SoftAlert;
        private int _tickInterval = 1000; // 毫秒，滴答声间隔

        // 实际播放滴答声时的间隔
        private Timer _tickTimer;
        private bool _isPlaying = false;

        public int Volume
        {
            get { return _volume; }
            // Clamped to 0–100; e.g. 150 becomes 100 and -5 becomes 0.
            set { _volume = Math.Max(0, Math.Min(100, value)); }
        }

        public bool IsMuted
        {
            get { return _isMuted; }
            set { _isMuted = value; }
        }

        public TimerSoundType TimerSound
        {
            get { return _timerSound; }
            set { _timerSound = value; }
        }

        public EndSoundType EndSound
        {
            get { return _endSound; }
            set { _endSound = value; }
        }

        public int TickInterval
        {
            get { return _tickInterval; }
            set 
            { 
                // Clamped to 200–5000 ms, e.g. 100 becomes 200, and pushed to the timer at once so
                // a running tick rate changes without a restart.
                _tickInterval = Math.Max(200, Math.Min(5000, value));
                if (_tickTimer != null)
                    _tickTimer.Interval = _tickInterval;
            }
        }

        public SoundManager()
        {
            // This is the Windows Forms timer, so ticks run on the thread that owns the message
            // loop, and each Console.Beep blocks that thread for its duration.
            _tickTimer = new Timer();
            _tickTimer.Interval = _tickInterval;
            _tickTimer.Tick += (s, e) => PlayTickSound();
        }

        /// <summary>
        /// 开始播放计时器滴答声
        /// </summary>
        public void StartTimerSound()
        {
            // Mute and volume are checked only at start: if muted now, the timer is not started,
            // and unmuting later does not start it.
            if (!_isMuted && _volume > 0)
            {
                _isPlaying = true;
                _tickTimer.Start();
            }
        }

        /// <summary>
        /// 停止播放计时器滴答声
        /// </summary>
        public void StopTimerSound()
        {
            _isPlaying = false;
            _tickTimer.Stop();
        }

        /// <summary>
        /// 播放滴答声
        /// </summary>
        private void PlayTickSound()
        {
            // Checked again on every tick, so muting while the timer runs silences it without
            // stopping the timer.
            if (_isMuted || _volume == 0)
                return;

            try
            {
                // Each type maps to a fixed frequency in Hz and a duration in ms; an enum value
                // not listed here plays nothing.
                switch (_timerSound)
                {
                    case TimerSoundType.ClassicTick:
                        System.Console.Beep(800, 50);
                        break;
                    case TimerSoundType.ClockTick:
                        System.Console.Beep(1000, 80);
                        break;
                    case TimerSoundType.Metronome:
                        System.Console.Beep(1200, 100);
                        break;
                    case TimerSoundType.DigitalBeep:
                        System.Console.Beep(1500, 60);
                        break;
                    case TimerSoundType.SoftClick:
                        System.Console.Beep(600, 30);
                        break;
                    case TimerSoundType.Pop:
                        System.Console.Beep(900, 40);
                        break;
                    case TimerSoundType.WoodBlock:
                        System.Console.Beep(400, 100);
                        break;
                    case TimerSoundType.SoftBell:
                        System.Console.Beep(1200, 150);
                        break;
                    case TimerSoundType.WaterDrop:
                        System.Console.Beep(2000, 80);
                        break;
                    case TimerSoundType.Ding:
                        System.Console.Beep(1800, 120);
                        break;
                    case TimerSoundType.FingerTap:
                        System.Console.Beep(500, 25);
                        break;
                }
            }
            catch
            {
                // 忽略声音播放错误
            }
        }

        /// <summary>
        /// 播放结束声音（程序运行完毕时播放）
        /// </summary>
        public void PlayEndSound()
        {
            if (_isMuted || _volume == 0)
                return;

            try
            {
                // Notes play one after another on the calling thread, which waits for all of them;
                // e.g. WindChime takes 200 + 200 + 400 = 800 ms.
                switch (_endSound)
                {
                    case EndSoundType.WindChime:
                        System.Console.Beep(880, 200);
                        System.Console.Beep(1100, 200);
                        System.Console.Beep(1320, 400);
                        break;
                    case EndSoundType.Bell:
                        System.Console.Beep(1000, 300);
                        System.Console.Beep(800, 500);
                        break;
                    case EndSoundType.BirdChirp:
                        System.Console.Beep(2000, 100);
                        System.Console.Beep(2500, 100);
                        System.Console.Beep(2000, 150);
                        break;
                    case EndSoundType.Piano:
                        System.Console.Beep(523, 300);
                        System.Console.Beep(659, 300);
                        System.Console.Beep(784, 500);
                        break;
                    case EndSoundType.SoftAlert:
                        System.Console.Beep(600, 150);
                        System.Console.Beep(800, 150);
                        System.Console.Beep(1000, 300);
                        break;
                    case EndSoundType.Crystal:
                        System.Console.Beep(1500, 100);
                        System.Console.Beep(2000, 100);
                        System.Console.Beep(2500, 100);
                        System.Console.Beep(3000, 400);
                        break;
                }
            }
            catch
            {
                // 忽略声音播放错误
            }
        }

        /// <summary>
        /// 测试计时器声音（持续10秒，可中断）
        /// </summary>
        private bool _stopPreview = false;
        private int _previewId; // 每次试听加一，旧的循环看到不是自己的编号就退出

        public void TestTimerSound()
        {
            if (_isMuted || _volume == 0) return;
            _stopPreview = false;
            // Incrementing before queuing means a loop from an earlier call sees a different id on
            // its next check and exits, even though _stopPreview has just been reset to false.
            int previewId = ++_previewId;

            System.Threading.ThreadPool.QueueUserWorkItem((state) =>
            {
                try
                {
                    int elapsed = 0;
                    int totalMs = 10000;
                    // elapsed counts only sleep time, not beep time, so with a 1000 ms interval
                    // the loop runs at most 10 times; _tickInterval is reread on each pass, so a
                    // change made mid-preview takes effect.
                    while (elapsed < totalMs && !_stopPreview && previewId == _previewId)
                    {
                        // PlayTickSound rechecks mute, so muting during a preview silences it
                        // while the loop runs on to its end.
                        PlayTickSound();
                        System.Threading.Thread.Sleep(_tickInterval);
                        elapsed += _tickInterval;
                    }
                }
                catch { }
            });
        }

        /// <summary>
        /// 停止预览
        /// </summary>
        public void StopPreview()
        {
            // The loop sees the flag at its next check, so the current beep and sleep finish first
            // and up to one interval can pass before the preview stops.
            _stopPreview = true;
        }

        /// <summary>
        /// 测试结束声音
        /// </summary>
        public void TestEndSound()
        {
            // Unlike the timer preview, this plays synchronously on the caller's thread.
            PlayEndSound();
        }
    }
}
