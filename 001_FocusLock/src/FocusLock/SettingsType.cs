using System.Drawing;
using System.Windows.Forms;
using LockYourTime.Common;

namespace FocusLock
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
}
