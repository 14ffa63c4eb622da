/*
 * Describes one wallpaper entry: its name, file path, source, when it was added and last used, and
 * whether it is a favorite.
 */
using System;

namespace FocusLockPassword
{
    public class WallpaperImage
    {
        public string Name { get; set; }
        public string Path { get; set; }
        public string Source { get; set; }
        public DateTime DateAdded { get; set; }
        public DateTime? DateUsed { get; set; }
        public bool IsFavorite { get; set; }
        public string ThumbnailPath { get; set; }

        public WallpaperImage(string name, string path, string source)
        {
            Name = name;
            Path = path;
            Source = source;
            // Local time at construction; DateUsed stays null until it is set.
            DateAdded = DateTime.Now;
            IsFavorite = false;
            ThumbnailPath = path; // 默认缩略图就是原图
        }
    }
}
