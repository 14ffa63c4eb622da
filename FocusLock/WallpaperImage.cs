/*
 * Describes one wallpaper entry by name, file path and source.
 */
using System;

namespace FocusLock
{
    public class WallpaperImage
    {
        public string Name { get; set; }
        public string Path { get; set; }
        public string Source { get; set; }
        public DateTime DateAdded { get; set; }
        /// <summary>
        /// Stays null until something sets it, because the constructor leaves it unset.
        /// </summary>
        public DateTime? DateUsed { get; set; }
        public bool IsFavorite { get; set; }
        public string ThumbnailPath { get; set; }

        public WallpaperImage(string name, string path, string source)
        {
            Name = name;
            Path = path;
            Source = source;
            DateAdded = DateTime.Now;
            IsFavorite = false;
            // Starts out as the image's own path until a separate thumbnail path is set.
            ThumbnailPath = path;
        }
    }
}
