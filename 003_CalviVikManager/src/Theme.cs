/*
 * Switches the application between light and dark colours by replacing palette brushes in the
 * application resources and asking the desktop window manager to draw each window's titlebar to
 * match. Apply records the choice in IsDark, rewrites every brush and the mapped SystemColors
 * keys, then updates the titlebars of windows already open. ApplyTitleBar reads IsDark, so windows
 * opened later can call it directly, and a window without a handle yet gets the call deferred
 * until it has one.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace CalviVik.Manager;

/// <summary>Swaps the palette brushes and syncs the native titlebar when the manager switches theme.</summary>
public static class Theme
{
    /// <summary>
    /// Each key holds its light and dark hex colour; Apply writes one of the pair back under the
    /// same resource key.
    /// </summary>
    private static readonly Dictionary<string, (string Light, string Dark)> Colors = new()
    {
        ["AccentBrush"] = ("#2563EB", "#3B82F6"),
        ["WindowBrush"] = ("#F3F4F6", "#2B2B2B"),
        ["PanelBrush"] = ("#FFFFFF", "#333333"),
        ["InputBrush"] = ("#FFFFFF", "#3C3C3C"),
        ["InputBorderBrush"] = ("#ABADB3", "#575757"),
        ["LineBrush"] = ("#E5E7EB", "#474747"),
        ["TextBrush"] = ("#111827", "#E8E8E8"),
        ["MutedBrush"] = ("#6B7280", "#A6A6A6"),
        ["HoverBrush"] = ("#EFF6FF", "#3F3F46"),
        ["SelectedBrush"] = ("#DBEAFE", "#264F78"),
    };

    /// <summary>
    /// Window attribute id that asks DWM for a dark titlebar when its value is 1 and a light one
    /// when it is 0.
    /// </summary>
    private const int DwmUseImmersiveDarkMode = 20;

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    public static bool IsDark { get; private set; }

    public static void Apply(bool dark)
    {
        // Set before anything else because ApplyTitleBar reads it, including calls deferred to
        // SourceInitialized.
        IsDark = dark;
        var resources = Application.Current.Resources;
        foreach (var (key, variant) in Colors)
            resources[key] = Brush(dark ? variant.Dark : variant.Light);

        // Default control templates read SystemColors rather than these brushes.
        resources[SystemColors.HighlightBrushKey] = resources["SelectedBrush"];
        resources[SystemColors.HighlightTextBrushKey] = resources["TextBrush"];
        resources[SystemColors.InactiveSelectionHighlightBrushKey] = resources["SelectedBrush"];
        resources[SystemColors.InactiveSelectionHighlightTextBrushKey] = resources["TextBrush"];
        resources[SystemColors.WindowBrushKey] = resources["InputBrush"];
        resources[SystemColors.WindowTextBrushKey] = resources["TextBrush"];
        resources[SystemColors.ControlTextBrushKey] = resources["TextBrush"];
        resources[SystemColors.GrayTextBrushKey] = resources["MutedBrush"];

        // Only windows open at this moment are covered; a window created afterwards gets its
        // titlebar from its own ApplyTitleBar call.
        foreach (Window window in Application.Current.Windows)
            ApplyTitleBar(window);
    }

    public static void ApplyTitleBar(Window window)
    {
        var handle = new WindowInteropHelper(window).Handle;
        // A zero handle means the native window does not exist yet; the SourceInitialized handler
        // runs this again once it does and reads IsDark at that time.
        if (handle == nint.Zero)
        {
            window.SourceInitialized += (_, _) => ApplyTitleBar(window);
            return;
        }

        var dark = IsDark ? 1 : 0;
        // The result code is ignored, so a failed call leaves the titlebar as it was.
        DwmSetWindowAttribute(handle, DwmUseImmersiveDarkMode, ref dark, sizeof(int));
    }

    private static SolidColorBrush Brush(string color)
    {
        // Freezing makes the brush immutable, so one instance can be shared by every element that
        // uses the key.
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
        brush.Freeze();
        return brush;
    }
}
