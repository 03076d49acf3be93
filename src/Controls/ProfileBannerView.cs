/*
 * Shows an image scaled to cover the whole control and cropped around a focus point, held in _x
 * and _y as percentages from 0 to 100 on each axis. Set and Focus clamp the point and call
 * UpdateCrop, which sizes and offsets the image and places the reticle. When drag focus is on and
 * an image is loaded, pressing and dragging moves the point and raises FocusChanged; Set and Focus
 * do not raise it. UpdateCrop runs again on resize and once the bitmap opens, because the pixel
 * size is needed to scale.
 */
using Windows.Foundation;
using QualeRen.Windows.Helpers;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Windows.UI;
using Colors = Microsoft.UI.Colors;
using Stretch = Microsoft.UI.Xaml.Media.Stretch;

namespace QualeRen.Windows.Controls;

public sealed class ProfileBannerView : Grid
{
    private readonly Canvas _canvas = new();
    private readonly Image _image = new() { Stretch = Stretch.Fill };
    private readonly Border _reticle;
    private readonly Border _hintBadge;
    private readonly TextBlock _hintText;
    private BitmapImage? _bitmap;
    /// <summary>
    /// Focus point in percent of width and height; 50 centres the crop.
    /// </summary>
    private double _x = 50;
    private double _y = 50;
    private bool _dragging;
    private bool _dragEnabled;
    /// <summary>
    /// Pointer position and focus at press time; each move measures from these.
    /// </summary>
    private Point _dragStart;
    private double _startX, _startY;
    public event EventHandler<(double X, double Y)>? FocusChanged;
    public double FocusX => _x;
    public double FocusY => _y;
    public bool EnableDragFocus
    {
        get => _dragEnabled;
        set
        {
            _dragEnabled = value;
            UpdateOverlayVisibility();
        }
    }

    public ProfileBannerView()
    {
        Height = 168;
        Background = Application.Current.Resources["GoldSoftBrush"] as Microsoft.UI.Xaml.Media.Brush;
        _canvas.Children.Add(_image);
        Children.Add(_canvas);
        _reticle = new Border
        {
            Width = 22,
            Height = 22,
            CornerRadius = new CornerRadius(11),
            BorderThickness = new Thickness(2),
            BorderBrush = new Microsoft.UI.Xaml.Media.SolidColorBrush(Colors.White),
            Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Color.FromArgb(110, 168, 128, 31)),
            IsHitTestVisible = false,
            Visibility = Visibility.Collapsed,
            Child = new Ellipse
            {
                Width = 6,
                Height = 6,
                Fill = new Microsoft.UI.Xaml.Media.SolidColorBrush(Colors.White),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
        _canvas.Children.Add(_reticle);
        _hintText = new TextBlock
        {
            FontSize = 11,
            Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Colors.White),
            Text = "Drag to reposition"
        };
        _hintBadge = new Border
        {
            CornerRadius = new CornerRadius(999),
            Padding = new Thickness(10, 4, 10, 4),
            Margin = new Thickness(12),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Color.FromArgb(150, 18, 20, 24)),
            IsHitTestVisible = false,
            Visibility = Visibility.Collapsed,
            Child = _hintText
        };
        Children.Add(_hintBadge);
        // Clip, reticle and image offset depend on the control's size.
        SizeChanged += (_, _) => UpdateCrop();
        PointerPressed += OnPointerPressed;
        PointerMoved += OnPointerMoved;
        PointerReleased += OnPointerReleased;
        // A cancel ends the drag like a release, so _dragging is reset.
        PointerCanceled += OnPointerReleased;
    }

    public void SetDragHint(string label)
    {
        _hintText.Text = label;
    }

    public void Set(string? url, double x = 50, double y = 50)
    {
        _x = Math.Clamp(x, 0, 100);
        _y = Math.Clamp(y, 0, 100);
        // A null URI clears the image, which hides the overlays.
        var uri = UriPolicy.ProfileImageUri(url);
        _bitmap = uri is null ? null : new BitmapImage(uri);
        _image.Source = _bitmap;
        if (_bitmap is not null)
        {
            // PixelWidth and PixelHeight stay zero until the bitmap opens, so the first UpdateCrop
            // returns early and this handler lays the image out later.
            _bitmap.ImageOpened += (_, _) => UpdateCrop();
        }

        UpdateOverlayVisibility();
        UpdateCrop();
    }

    public void Focus(double x, double y)
    {
        _x = Math.Clamp(x, 0, 100);
        _y = Math.Clamp(y, 0, 100);
        UpdateCrop();
    }

    private void OnPointerPressed(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        // Dragging needs drag enabled, a bitmap and a laid-out size, so the percentage divisions
        // never divide by zero.
        if (!_dragEnabled || _bitmap is null || ActualWidth <= 0 || ActualHeight <= 0)
        {
            return;
        }

        _dragging = true;
        // Capture keeps move and release events coming when the pointer leaves the control.
        CapturePointer(e.Pointer);
        _dragStart = e.GetCurrentPoint(this).Position;
        // The press first jumps the focus to the pressed point. The start values are taken after
        // that, so the drag moves relative to the new focus.
        ApplyPointFocus(_dragStart);
        _startX = _x;
        _startY = _y;
        e.Handled = true;
    }

    private void OnPointerMoved(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        if (!_dragging || !_dragEnabled || ActualWidth <= 0 || ActualHeight <= 0)
        {
            return;
        }

        var position = e.GetCurrentPoint(this).Position;
        var deltaX = position.X - _dragStart.X;
        var deltaY = position.Y - _dragStart.Y;
        // A dead zone of 2 pixels keeps a simple click from registering as a drag.
        if (Math.Abs(deltaX) > 2 || Math.Abs(deltaY) > 2)
        {
            // Subtracting makes the image follow the pointer. With width 400, dragging 40 px right
            // lowers X from 50 to 40, which moves the image right.
            var nextX = Math.Clamp(_startX - deltaX / ActualWidth * 100, 0, 100);
            var nextY = Math.Clamp(_startY - deltaY / ActualHeight * 100, 0, 100);
            Focus(nextX, nextY);
            FocusChanged?.Invoke(this, (_x, _y));
        }

        e.Handled = true;
    }

    private void OnPointerReleased(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        if (!_dragging)
        {
            return;
        }

        _dragging = false;
        ReleasePointerCapture(e.Pointer);
        e.Handled = true;
    }

    private void ApplyPointFocus(Point position)
    {
        if (ActualWidth <= 0 || ActualHeight <= 0)
        {
            return;
        }

        // Maps the point to a percentage: x = 300 on a width of 400 gives 75.
        var nextX = Math.Clamp(position.X / ActualWidth * 100, 0, 100);
        var nextY = Math.Clamp(position.Y / ActualHeight * 100, 0, 100);
        Focus(nextX, nextY);
        FocusChanged?.Invoke(this, (_x, _y));
    }

    private void UpdateOverlayVisibility()
    {
        var visible = _dragEnabled && _bitmap is not null;
        _reticle.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        _hintBadge.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
    }

    private void UpdateCrop()
    {
        // Clips to the control's bounds, because the scaled image is usually larger than the
        // control.
        Clip = new Microsoft.UI.Xaml.Media.RectangleGeometry { Rect = new Rect(0, 0, ActualWidth, ActualHeight) };
        if (ActualWidth > 0 && ActualHeight > 0)
        {
            // Centres the 22 px reticle on the focus and keeps it at least 4 px inside each edge.
            // Math.Max keeps the range valid below a width of 30. With width 400 and X = 50, the
            // left edge is 189.
            Canvas.SetLeft(_reticle, Math.Clamp(ActualWidth * _x / 100.0 - 11, 4, Math.Max(4, ActualWidth - 26)));
            Canvas.SetTop(_reticle, Math.Clamp(ActualHeight * _y / 100.0 - 11, 4, Math.Max(4, ActualHeight - 26)));
        }
        if (_bitmap is null || _bitmap.PixelWidth <= 0 || _bitmap.PixelHeight <= 0 || ActualWidth <= 0)
        {
            return;
        }

        // Takes the larger ratio so both sides cover the control. A 1000×500 bitmap in 400×168
        // gives 0.4, so the image is 400×200.
        var scale = Math.Max(ActualWidth / _bitmap.PixelWidth, ActualHeight / _bitmap.PixelHeight);
        _image.Width = _bitmap.PixelWidth * scale;
        _image.Height = _bitmap.PixelHeight * scale;
        // The slack is zero or negative, and the offset is the focus percentage of it: (168 − 200)
        // × 50 / 100 = −16.
        Canvas.SetLeft(_image, (ActualWidth - _image.Width) * _x / 100.0);
        Canvas.SetTop(_image, (ActualHeight - _image.Height) * _y / 100.0);
    }
}
