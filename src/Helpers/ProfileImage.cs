/*
 * Lets the user pick an image with the native file picker and turns it into upload bytes in one of
 * three ways: a downscaled JPEG, a square JPEG framed in an in-app crop dialog, or the file's
 * bytes unchanged with a MIME type. Each public entry point goes through OpenPickerAsync, which
 * ties the picker to the app's shell window and yields null when nothing is picked. Both JPEG
 * paths end in EncodeBoundedJpegAsync. It decodes with EXIF orientation and sRGB color management,
 * writes only pixel data into a fresh encoder, and shrinks the longest side until the result fits
 * in 512 KB. Validation failures surface as ArgumentException carrying a message meant for the
 * user.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using WinRT.Interop;

namespace QualeRen.Windows.Helpers;

public static class ProfileImage
{
    /// <summary>Opens a native picker and returns a metadata-free JPEG re-encoding bounded to 512 KB.</summary>
    public static async Task<byte[]?> PickAsync(bool banner, CancellationToken token)
    {
        var file = await OpenPickerAsync([".jpg", ".jpeg", ".png", ".gif", ".webp"], token);
        if (file is null) return null;
        // Banners may keep a longest side up to 2048 pixels before shrinking, other images 1024;
        // no crop is applied.
        return await EncodeBoundedJpegAsync(file, banner ? 2048 : 1024, null, token);
    }

    /// <summary>Opens an in-app crop dialog and returns a square JPEG framed for a circular avatar.</summary>
    public static async Task<byte[]?> PickCroppedAvatarAsync(Page page, string language, CancellationToken token)
    {
        var file = await OpenPickerAsync([".jpg", ".jpeg", ".png", ".gif", ".webp"], token);
        if (file is null) return null;
        // These size and megapixel checks repeat the ones in EncodeBoundedJpegAsync, but with
        // localized messages, so an unusable file is rejected before the crop dialog is shown.
        var size = (await file.GetBasicPropertiesAsync()).Size;
        if (size > 20 * 1024 * 1024) throw new ArgumentException(UiText.Pick(language, "Choose an image smaller than 20 MB.", "请选择小于 20 MB 的图片。", "Elige una imagen menor de 20 MB."));
        uint sourceWidth;
        uint sourceHeight;
        BitmapImage preview;
        using (var stream = await file.OpenReadAsync())
        {
            var source = await BitmapDecoder.CreateAsync(stream);
            // Oriented dimensions are used because the preview and the crop fractions are both in
            // the upright, EXIF-rotated frame.
            sourceWidth = source.OrientedPixelWidth;
            sourceHeight = source.OrientedPixelHeight;
            if ((ulong)sourceWidth * sourceHeight > 64_000_000 || sourceWidth == 0 || sourceHeight == 0) throw new ArgumentException(UiText.Pick(language, "Choose an image below 64 megapixels.", "请选择低于 6400 万像素的图片。", "Elige una imagen menor de 64 megapíxeles."));
            // The decoder has consumed the stream, so it is rewound before the preview reads it.
            stream.Seek(0);
            preview = new BitmapImage();
            await preview.SetSourceAsync(stream);
        }

        const double viewportSize = 220d;
        const double outputSize = 768d;
        // A cover fit, where the shorter side fills the viewport at zoom 1. For a 1000×500 source,
        // max(0.22, 0.44) = 0.44 gives a 440×220 display.
        var baseScale = Math.Max(viewportSize / sourceWidth, viewportSize / sourceHeight);
        var zoom = 1d;
        var panX = 0d;
        var panY = 0d;
        var dragging = false;
        Point dragOrigin = default;
        var startPanX = 0d;
        var startPanY = 0d;
        var image = new Microsoft.UI.Xaml.Controls.Image { Source = preview, Stretch = Microsoft.UI.Xaml.Media.Stretch.Fill };
        var cropCanvas = new Canvas { Width = viewportSize, Height = viewportSize };
        cropCanvas.Children.Add(image);
        var cropHost = new Grid
        {
            Width = viewportSize,
            Height = viewportSize,
            HorizontalAlignment = HorizontalAlignment.Center,
            Background = Microsoft.UI.Xaml.Application.Current.Resources["TrayBrush"] as Microsoft.UI.Xaml.Media.Brush,
            Clip = new Microsoft.UI.Xaml.Media.RectangleGeometry { Rect = new Rect(0, 0, viewportSize, viewportSize) }
        };
        cropHost.Children.Add(cropCanvas);
        cropHost.Children.Add(new Ellipse
        {
            Width = viewportSize - 4,
            Height = viewportSize - 4,
            Stroke = Microsoft.UI.Xaml.Application.Current.Resources["GoldBrush"] as Microsoft.UI.Xaml.Media.Brush,
            StrokeThickness = 2,
            IsHitTestVisible = false,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        });

        // Sizes the image for the current zoom and clamps the pan so the image always covers the
        // square. For the 440×220 case, panX is limited to ±110, so Canvas.Left stays within
        // [-220, 0] and panY is forced to 0.
        void ApplyTransform()
        {
            var displayedWidth = sourceWidth * baseScale * zoom;
            var displayedHeight = sourceHeight * baseScale * zoom;
            var maxPanX = Math.Max(0, (displayedWidth - viewportSize) / 2);
            var maxPanY = Math.Max(0, (displayedHeight - viewportSize) / 2);
            panX = Math.Clamp(panX, -maxPanX, maxPanX);
            panY = Math.Clamp(panY, -maxPanY, maxPanY);
            image.Width = displayedWidth;
            image.Height = displayedHeight;
            Canvas.SetLeft(image, (viewportSize - displayedWidth) / 2 + panX);
            Canvas.SetTop(image, (viewportSize - displayedHeight) / 2 + panY);
        }
        // Capturing the pointer keeps move and release events coming to cropHost even when the
        // drag leaves the square.
        cropHost.PointerPressed += (_, e) =>
        {
            dragging = true;
            cropHost.CapturePointer(e.Pointer);
            dragOrigin = e.GetCurrentPoint(cropHost).Position;
            startPanX = panX;
            startPanY = panY;
            e.Handled = true;
        };
        cropHost.PointerMoved += (_, e) =>
        {
            if (!dragging) return;
            var p = e.GetCurrentPoint(cropHost).Position;
            // The pan is recomputed from the values at press time plus the total pointer delta, so
            // clamping in ApplyTransform does not accumulate drift.
            panX = startPanX + (p.X - dragOrigin.X);
            panY = startPanY + (p.Y - dragOrigin.Y);
            ApplyTransform();
            e.Handled = true;
        };
        // Shared by release and cancel. The dragging guard ensures capture is released only once,
        // for a drag this host started.
        void EndDrag(object? _, PointerRoutedEventArgs e)
        {
            if (!dragging) return;
            dragging = false;
            cropHost.ReleasePointerCapture(e.Pointer);
            e.Handled = true;
        }
        cropHost.PointerReleased += EndDrag;
        cropHost.PointerCanceled += EndDrag;
        // Zoom multiplies the cover-fit scale, so 1 is the tightest frame that still fills the
        // circle and 3 magnifies it threefold.
        var zoomSlider = new Slider { Header = UiText.Pick(language, "Zoom", "缩放", "Zoom"), Minimum = 1, Maximum = 3, StepFrequency = 0.05, Value = 1 };
        zoomSlider.ValueChanged += (_, _) => { zoom = zoomSlider.Value; ApplyTransform(); };
        // Sets the image's initial size and position; until this runs, the image has no width,
        // height or canvas offset.
        ApplyTransform();
        var panel = new StackPanel { Spacing = 14, MinWidth = 300 };
        panel.Children.Add(new TextBlock { Text = UiText.Pick(language, "Drag the photo and adjust zoom to frame your circular avatar.", "拖动照片并调整缩放，裁剪你的圆形头像。", "Arrastra la foto y ajusta el zoom para encuadrar tu avatar circular."), Style = Microsoft.UI.Xaml.Application.Current.Resources["BodyMutedText"] as Style, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(cropHost);
        panel.Children.Add(zoomSlider);
        var dialog = new ContentDialog { XamlRoot = page.XamlRoot, Title = UiText.Pick(language, "Crop profile photo", "裁剪头像", "Recortar foto de perfil"), Content = panel, PrimaryButtonText = UiText.Pick(language, "Use photo", "使用这张照片", "Usar foto"), CloseButtonText = UiText.Pick(language, "Cancel", "取消", "Cancelar"), DefaultButton = ContentDialogButton.Primary };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return null;
        // The dialog does not observe the token, so cancellation is checked once it closes.
        token.ThrowIfCancellationRequested();
        var displayedWidth = sourceWidth * baseScale * zoom;
        var displayedHeight = sourceHeight * baseScale * zoom;
        // This is the displayed image's left edge offset, negated, giving the viewport's left edge
        // in displayed pixels. With panX = 0 on the 440-wide display, cropX = 110, which
        // normalizes to 0.25.
        var cropX = Math.Clamp((displayedWidth - viewportSize) / 2 - panX, 0, Math.Max(0, displayedWidth - viewportSize));
        var cropY = Math.Clamp((displayedHeight - viewportSize) / 2 - panY, 0, Math.Max(0, displayedHeight - viewportSize));
        var normalizedX = cropX / displayedWidth;
        var normalizedY = cropY / displayedHeight;
        // The fraction of the image inside the viewport: 220/440 = 0.5 in the example, never below
        // 0.05 and never past the right edge. Fractions keep the crop independent of the
        // resolution later chosen for encoding.
        var normalizedWidth = Math.Min(Math.Max(viewportSize / displayedWidth, 0.05), 1 - normalizedX);
        var normalizedHeight = Math.Min(Math.Max(viewportSize / displayedHeight, 0.05), 1 - normalizedY);
        // The 768 cap applies to the whole image's longest side before cropping. In the 1000×500
        // example the image scales to 768×384 and the crop becomes a 384-pixel square.
        return await EncodeBoundedJpegAsync(file, outputSize, (normalizedX, normalizedY, normalizedWidth, normalizedHeight), token);
    }

    /// <summary>
    /// The name and bytes of the picked file, plus a MIME type inferred from its extension.
    /// </summary>
    public sealed record PickedProofFile(string FileName, string ContentType, byte[] Bytes);

    /// <summary>Opens a picker for a proof image (JPEG/PNG/WebP/GIF) of at most 5 MB and returns its bytes unchanged.</summary>
    public static async Task<PickedProofFile?> PickProofImageAsync(string language, CancellationToken token)
    {
        var file = await OpenPickerAsync([".png", ".jpg", ".jpeg", ".webp", ".gif"], token);
        if (file is null) return null;
        var properties = await file.GetBasicPropertiesAsync();
        // Empty files are rejected alongside files over 5 MB, so the byte count read below is
        // always between 1 and 5 MB.
        if (properties.Size is > 5L * 1024 * 1024 or 0) throw new ArgumentException(UiText.Pick(language, "Each proof image must be 5 MB or smaller.", "每张证明图片不能超过 5 MB。", "Cada imagen de prueba debe pesar 5 MB o menos."));
        // The type follows the extension alone and is not checked against the content. The picker
        // filter means the fallback case covers .jpg and .jpeg.
        var type = System.IO.Path.GetExtension(file.Name).ToLowerInvariant() switch
        {
            ".png" => "image/png",
            ".webp" => "image/webp",
            ".gif" => "image/gif",
            _ => "image/jpeg"
        };
        using var stream = await file.OpenReadAsync();
        var bytes = new byte[(int)stream.Size];
        using var reader = new DataReader(stream.GetInputStreamAt(0));
        await reader.LoadAsync((uint)bytes.Length);
        reader.ReadBytes(bytes);
        token.ThrowIfCancellationRequested();
        return new(file.Name, type, bytes);
    }

    private static async Task<StorageFile?> OpenPickerAsync(IEnumerable<string> extensions, CancellationToken token)
    {
        var picker = new FileOpenPicker();
        foreach (var ext in extensions) picker.FileTypeFilter.Add(ext);
        // A desktop WinUI picker needs an owner window handle before it can be shown; here it is
        // attached to the app's shell window.
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(App.CurrentApp.Shell));
        // PickSingleFileAsync returns null when the user dismisses the picker, and that null is
        // passed through to the callers.
        var file = await picker.PickSingleFileAsync();
        // The picker cannot be aborted while open, so the token is honored only after it returns.
        token.ThrowIfCancellationRequested();
        return file;
    }

    private static async Task<byte[]> EncodeBoundedJpegAsync(StorageFile file, double initialMaximum, (double X, double Y, double Width, double Height)? normalizedCrop, CancellationToken token)
    {
        var size = (await file.GetBasicPropertiesAsync()).Size;
        if (size > 20 * 1024 * 1024) throw new ArgumentException("Choose an image smaller than 20 MB.");
        using var stream = await file.OpenReadAsync();
        var decoder = await BitmapDecoder.CreateAsync(stream);
        if ((ulong)decoder.PixelWidth * decoder.PixelHeight > 64_000_000 || decoder.PixelWidth == 0 || decoder.PixelHeight == 0)
            throw new ArgumentException("Choose an image below 64 megapixels.");
        var sourceWidth = decoder.OrientedPixelWidth;
        var sourceHeight = decoder.OrientedPixelHeight;
        var maximum = initialMaximum;
        // Each retry multiplies the maximum by 0.72. Starting from 1024, the attempts use 1024,
        // 737, 531, 382 and 275; starting from 2048, they end at about 550. The method throws
        // after the fifth attempt.
        for (var attempt = 0; attempt < 5; attempt++)
        {
            token.ThrowIfCancellationRequested();
            // Capped at 1, so small images are never upscaled. A 400×300 image with a maximum of
            // 1024 keeps its size.
            var scale = Math.Min(1, maximum / Math.Max(sourceWidth, sourceHeight));
            var width = Math.Max(1u, (uint)Math.Round(sourceWidth * scale));
            var height = Math.Max(1u, (uint)Math.Round(sourceHeight * scale));
            var transform = new BitmapTransform
            {
                ScaledWidth = decoder.OrientedPixelWidth != decoder.PixelWidth ? height : width,
                ScaledHeight = decoder.OrientedPixelWidth != decoder.PixelWidth ? width : height,
                InterpolationMode = BitmapInterpolationMode.Fant
            };
            var outputWidth = width;
            var outputHeight = height;
            if (normalizedCrop is { } crop)
            {
                // Converts crop fractions into pixels of the scaled, upright image. The origin is
                // kept at least one pixel inside the image, and the extent is between 1 and the
                // remaining width or height.
                var x = (uint)Math.Clamp(Math.Round(crop.X * width), 0, Math.Max(0, (int)width - 1));
                var y = (uint)Math.Clamp(Math.Round(crop.Y * height), 0, Math.Max(0, (int)height - 1));
                var cropWidth = (uint)Math.Clamp(Math.Round(crop.Width * width), 1, Math.Max(1, (int)(width - x)));
                var cropHeight = (uint)Math.Clamp(Math.Round(crop.Height * height), 1, Math.Max(1, (int)(height - y)));
                // Taking the smaller side guarantees a square even when rounding makes the two
                // extents differ by a pixel.
                var side = Math.Min(cropWidth, cropHeight);
                transform.Bounds = new BitmapBounds { X = x, Y = y, Width = side, Height = side };
                outputWidth = side;
                outputHeight = side;
            }
            // Alpha is ignored because JPEG has none. Color is converted to sRGB here, so the
            // encoder below receives plain pixels without the source metadata.
            var pixels = await decoder.GetPixelDataAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore, transform, ExifOrientationMode.RespectExifOrientation, ColorManagementMode.ColorManageToSRgb);
            using var output = new InMemoryRandomAccessStream();
            var properties = new BitmapPropertySet { ["ImageQuality"] = new BitmapTypedValue(0.88f, PropertyType.Single) };
            var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.JpegEncoderId, output, properties);
            encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore, outputWidth, outputHeight, 96, 96, pixels.DetachPixelData());
            await encoder.FlushAsync();
            token.ThrowIfCancellationRequested();
            // 512 KB is 524,288 bytes. A result at or below this size is copied out; anything
            // larger triggers a smaller retry.
            if (output.Size <= 512 * 1024)
            {
                output.Seek(0);
                using var reader = new DataReader(output.GetInputStreamAt(0));
                var bytes = new byte[(int)output.Size];
                await reader.LoadAsync((uint)bytes.Length);
                reader.ReadBytes(bytes);
                return bytes;
            }
            maximum *= 0.72d;
        }
        throw new ArgumentException("This image could not be compressed below 512 KB. Choose another image.");
    }
}
