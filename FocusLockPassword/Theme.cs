/*
 * Plain data holders for display settings: Theme bundles the colors used to draw a screen plus an
 * LED-style flag, and Style pairs a name and description with a StyleType. Neither validates its
 * values; the constructors copy arguments straight into settable properties.
 */
using System.Drawing;

namespace FocusLockPassword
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
        public bool IsLedStyle { get; set; }

        /// <summary>
        /// isLedStyle defaults to false, so callers that omit it, such as the uninstall prompt's
        /// theme, get the non-LED look.
        /// </summary>
        public Theme(string name, string description, Color bgColor, Color textColor, Color secondaryTextColor, Color progressColor, Color circleBgColor, bool isLedStyle = false)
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

    public class Style
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public StyleType Type { get; set; }

        public Style(string name, string description, StyleType type)
        {
            Name = name;
            Description = description;
            Type = type;
        }
    }
}
