/*
 * Builds and caches a display name, publisher and icon for a program path from the executable's
 * version resource and its associated icon. For looks the path up first and only calls Create on a
 * miss, so each path is read from disk once and later calls get the same object back. Create
 * handles the path "System" by itself and keeps the bare file name when the file is missing or its
 * version info can't be read. LoadIcon gives null instead of throwing.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PacketHound.Core;

/// <summary>What we know about a program from its own file — name, publisher, and icon.</summary>
public sealed class AppDetails
{
    public string Path { get; private init; } = "";

    public string DisplayName { get; private init; } = "";

    /// <summary>The company recorded in the executable, not the wording of its certificate.</summary>
    public string Publisher { get; private init; } = "";

    public ImageSource? Icon { get; private init; }

    /// <summary>
    /// Keys compare without case, so "C:\App.exe" and "c:\app.exe" share one entry, and entries are
    /// never removed.
    /// </summary>
    private static readonly Dictionary<string, AppDetails> Cache = new(StringComparer.OrdinalIgnoreCase);

    public static AppDetails For(string path)
    {
        if (Cache.TryGetValue(path, out var existing)) return existing;

        var details = Create(path);
        Cache[path] = details;
        return details;
    }

    private static AppDetails Create(string path)
    {
        if (path.Equals("System", StringComparison.OrdinalIgnoreCase))
        {
            return new AppDetails { Path = "System", DisplayName = "Windows Kernel (System)", Publisher = "Microsoft Windows" };
        }

        var name = System.IO.Path.GetFileNameWithoutExtension(path);
        var publisher = "";
        try
        {
            if (File.Exists(path))
            {
                var info = FileVersionInfo.GetVersionInfo(path);

                // Prefer a meaningful file description, then the product name, over the file name.
                var description = info.FileDescription?.Trim();
                var product = info.ProductName?.Trim();
                // A description of one or two characters, such as "Go", is passed over for the
                // product name. When both are empty, the file name stays.
                if (!string.IsNullOrEmpty(description) && description.Length > 2)
                    name = description;
                else if (!string.IsNullOrEmpty(product))
                    name = product;

                // An empty string, not null, when the executable records no company.
                publisher = info.CompanyName?.Trim() ?? "";
            }
        }
        catch { /* keep the file name */ }

        return new AppDetails { Path = path, DisplayName = name, Publisher = publisher, Icon = LoadIcon(path) };
    }

    private static ImageSource? LoadIcon(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            // The System.Drawing icon is disposed when the method returns, after the bitmap has
            // been made from its handle.
            using var icon = System.Drawing.Icon.ExtractAssociatedIcon(path);
            if (icon == null) return null;
            var source = Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            // Freezing makes the bitmap read-only, so it can be shared across threads and cached.
            source.Freeze();
            return source;
        }
        catch { return null; }
    }
}
