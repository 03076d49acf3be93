using System.Globalization;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;

namespace QualeRen.Windows.Helpers;

public static class Brushes
{
    /// <summary>
    /// A brush from the app's resources (App.xaml).
    /// </summary>
    public static Brush Resource(string key) => (Brush)Application.Current.Resources[key];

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
