/*
 * Produces the program's timer and end sounds as Console.Beep tones instead of audio files. A
 * Windows Forms timer created in the constructor calls PlayTickSound on every interval between
 * StartTimerSound and StopTimerSound, and PlayEndSound plays a short sequence of tones chosen by
 * EndSound. The Volume value never changes loudness: the code only compares it with zero, and
 * together with IsMuted it silences every sound path. Previews run on a thread-pool loop that ends
 * when StopPreview sets a flag, when a newer preview bumps the shared id, or after ten seconds.
 */
using System;
using System.Media;
using System.Threading;

namespace FocusLock
{
    /// <summary>
    /// 音效管理器
    /// </summary>
    public class SoundManager
    {
        /// <summary>
        /// Kept within 0–100 by the setter; a value of 0 acts the same as being muted.
        /// </summary>
        private int _volume = 50;
        private bool _isMuted = false;
        private TimerSoundType _timerSound = TimerSoundType.SoftClick;
        private EndSoundType _endSound = EndSoundType.SoftAlert;
        /// <summary>
        /// A Windows Forms timer raises Tick through the message loop of the thread that created
        /// it, so ticks play on that thread and need a running message loop.
        /// </summary>
        private System.Windows.Forms.Timer _tickTimer;
        private int _tickInterval = 1000; // 滴答声间隔（毫秒）
        private bool _isPlaying = false;
        private bool _stopPreview = false; // 控制循环预览
        private int _previewId; // 每次试听加一，旧的循环看到不是自己的编号就退出

        /// <summary>
        /// 音量 (0-100)
        /// </summary>
        public int Volume
        {
            get { return _volume; }
            // For example, 150 is stored as 100 and -5 as 0.
            set { _volume = Math.Max(0, Math.Min(100, value)); }
        }

        /// <summary>
        /// 是否静音
        /// </summary>
        public bool IsMuted
        {
            get { return _isMuted; }
            set { _isMuted = value; }
        }

        /// <summary>
        /// 计时音类型
        /// </summary>
        public TimerSoundType TimerSound
        {
            get { return _timerSound; }
            set { _timerSound = value; }
        }

        /// <summary>
        /// 结束音类型
        /// </summary>
        public EndSoundType EndSound
        {
            get { return _endSound; }
            set { _endSound = value; }
        }

        /// <summary>
        /// 滴答声间隔（毫秒）
        /// </summary>
        public int TickInterval
        {
            get { return _tickInterval; }
            set 
            { 
                // For example, 100 becomes 200 and 8000 becomes 5000. A running timer picks up the
                // new interval at once, and a running preview reads the field on each pass.
                _tickInterval = Math.Max(200, Math.Min(5000, value));
                if (_tickTimer != null) _tickTimer.Interval = _tickInterval;
            }
        }

        public SoundManager()
        {
            _tickTimer = new System.Windows.Forms.Timer();
            _tickTimer.Interval = _tickInterval;
            // Each tick calls PlayTickSound, which checks mute and volume again, so muting while
            // the timer runs silences the ticks without stopping it.
            _tickTimer.Tick += (s, e) => PlayTickSound();
        }

        /// <summary>
        /// 开始播放计时音（应用时调用）
        /// </summary>
        public void StartTimerSound()
        {
            // When muted or at volume 0 the timer is not started, and unmuting later does not
            // start it; StartTimerSound must be called again.
            if (!_isMuted && _volume > 0)
            {
                _isPlaying = true;
                _tickTimer.Start();
            }
        }

        /// <summary>
        /// 停止播放计时音
        /// </summary>
        public void StopTimerSound()
        {
            _isPlaying = false;
            _tickTimer.Stop();
        }

        /// <summary>
        /// 播放一次滴答声
        /// </summary>
        private void PlayTickSound()
        {
            if (_isMuted || _volume == 0)
            {
                return;
            }

            try
            {
                // Each case passes a frequency in hertz and a length in milliseconds. Beep blocks
                // for that length, so, for example, WoodBlock holds the timer's thread for 100 ms.
                // A value without a case plays nothing.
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
            catch { }
        }

        /// <summary>
        /// 播放计时结束音
        /// </summary>
        public void PlayEndSound()
        {
            if (_isMuted || _volume == 0)
            {
                return;
            }

            try
            {
                // Tones play back to back and block the calling thread for their total length, for
                // example 800 ms for WindChime and 700 ms for Crystal.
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
            catch { }
        }

        /// <summary>
        /// 试听滴答声（循环10秒）
        /// </summary>
        public void TestTimerSound()
        {
            if (_isMuted || _volume == 0) return;

            _stopPreview = false;
            // Bumping the id makes any earlier preview loop fail its id check on its next pass and
            // stop, so only the newest preview keeps playing.
            int previewId = ++_previewId;
            
            ThreadPool.QueueUserWorkItem(state =>
            {
                try
                {
                    int elapsed = 0;
                    int duration = 10000; // 10秒
                    
                    // Elapsed time counts only the sleeps and not the tone lengths. At 1000 ms the
                    // loop runs ten times (elapsed 0 through 9000), which lasts slightly more than
                    // ten seconds in real time.
                    while (elapsed < duration && !_stopPreview && previewId == _previewId)
                    {
                        PlayTickSound();
                        Thread.Sleep(_tickInterval);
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
            // The loop notices the flag only at its next check, so a tone and up to one interval
            // of sleep can still finish after this call.
            _stopPreview = true;
        }

        /// <summary>
        /// 试听结束音（播放一次）
        /// </summary>
        public void TestEndSound()
        {
            // Runs on the caller's thread with the same mute and volume checks, and blocks the
            // caller until the last tone ends.
            PlayEndSound();
        }
    }
}
