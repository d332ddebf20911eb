/*
 * Loads PNG icons by name from the application's Data/Icons folders, trying Masteries before
 * Weapons, and remembers each result in a case-insensitive cache. Lookups that find no file or
 * fail to load are cached as null too, so each name touches the disk at most once.
 */
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CalviVik.Manager.ViewModels;

/// <summary>Icons loaded from Data/Icons (Masteries first, then Weapons), keyed by the file's base name.</summary>
public static class WeaponIcons
{
    private static readonly Dictionary<string, ImageSource?> Cache = new(StringComparer.OrdinalIgnoreCase);

    public static ImageSource? Get(string name)
    {
        // Names holding characters invalid in a file name, which include directory separators, are
        // rejected without touching the cache.
        if (string.IsNullOrEmpty(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            return null;

        if (Cache.TryGetValue(name, out var cached))
            return cached;

        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "Data", "Icons", "Masteries", name + ".png");
            if (!File.Exists(path))
                path = Path.Combine(AppContext.BaseDirectory, "Data", "Icons", "Weapons", name + ".png");
            if (File.Exists(path))
            {
                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad reads the whole file during EndInit, so the file is not held open and the
                // image can be frozen.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.UriSource = new Uri(path);
                image.EndInit();
                image.Freeze();
                cached = image;
            }
        }
        catch
        {
            // A load failure is treated like a missing file.
            cached = null;
        }

        // Nulls are stored as well, so a missing icon is not looked up again until the process
        // restarts.
        Cache[name] = cached;
        return cached;
    }
}
