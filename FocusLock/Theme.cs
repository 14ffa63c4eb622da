/*
 * Holds a named color set: background, main and secondary text, progress, and circle background,
 * plus a flag for LED-style display. The constructor sets every property, and they all stay
 * publicly settable.
 */
using System.Drawing;

namespace FocusLock
{
    public class Theme
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public Color BgColor { get; set; }
        public Color TextColor { get; set; }
        public Color SecondaryTextColor { get; set; }
        public Color ProgressColor { get; set; }
        public Color CircleBgColor { get; set; }
        /// <summary>
        /// Defaults to false when the constructor's last argument is left out.
        /// </summary>
        public bool IsLedStyle { get; set; }

        public Theme(string name, string description, Color bgColor, Color textColor, 
                    Color secondaryTextColor, Color progressColor, Color circleBgColor, bool isLedStyle = false)
        {
            Name = name;
            Description = description;
            BgColor = bgColor;
            TextColor = textColor;
            SecondaryTextColor = secondaryTextColor;
            ProgressColor = progressColor;
            CircleBgColor = circleBgColor;
            IsLedStyle = isLedStyle;
        }
    }
}
