using System.Globalization;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace QualeRen.Windows.Helpers;

public static class Brushes
{
    /// <summary>
    /// A brush from the app's resources (App.xaml).
    /// </summary>
    public static Brush Resource(string key) => (Brush)Application.Current.Resources[key];

    /// <summary>
    /// The palette's dark set; the light set is App.xaml's own colours, kept when first replaced.
    /// </summary>
    private static readonly Dictionary<string, string> DarkPalette = new()
    {
        ["CanvasBrush"] = "#17181B", ["CardBrush"] = "#222428", ["TrayBrush"] = "#2C2E33", ["InkBrush"] = "#ECEAE4",
        ["MutedBrush"] = "#A3A7AE", ["HairlineBrush"] = "#3A3C42", ["GoldBrush"] = "#D4B24A", ["GoldDeepBrush"] = "#E3C462",
        ["GoldSoftBrush"] = "#3B331A", ["DangerBrush"] = "#F2B8B5", ["SuccessBrush"] = "#7BD09C", ["SuccessSoftBrush"] = "#1F3A2A"
    };
    private static Dictionary<string, Color>? _lightPalette;

    /// <summary>
    /// Sets the colours of the shared palette brushes, so that every page holding them by
    /// StaticResource or Resource repaints in the dark or the light set.
    /// </summary>
    public static void ApplyPalette(bool dark)
    {
        _lightPalette ??= DarkPalette.Keys.ToDictionary(key => key, key => ((SolidColorBrush)Resource(key)).Color);
        foreach (var (key, hex) in DarkPalette)
            ((SolidColorBrush)Resource(key)).Color = dark ? ((SolidColorBrush)FromHex(hex)).Color : _lightPalette[key];
    }

    /// <summary>
    /// "#RRGGBB" or "#AARRGGBB".
    /// </summary>
    public static Brush FromHex(string hex)
    {
        var value = uint.Parse(hex.TrimStart('#'), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        if (hex.TrimStart('#').Length <= 6) value |= 0xFF000000;
        return new SolidColorBrush(ColorHelper.FromArgb((byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value));
    }
}
