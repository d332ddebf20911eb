/*
 * Provides three shared frozen brushes, green, red and amber, for status indicators in the view
 * models.
 */
using System.Windows.Media;

namespace CalviVik.Manager.ViewModels;

public static class StateBrushes
{
    /// <summary>
    /// Frozen so that one brush instance can be reused by every binding.
    /// </summary>
    private static Brush Freeze(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    public static readonly Brush Green = Freeze(Color.FromRgb(22, 163, 74));
    public static readonly Brush Red = Freeze(Color.FromRgb(220, 38, 38));
    public static readonly Brush Amber = Freeze(Color.FromRgb(217, 119, 6));
}
