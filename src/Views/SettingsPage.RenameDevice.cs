/*
 * Asks the user for a new device name in a dialog. If they confirm, the typed text is handed to
 * the page's guarded save routine.
 */
using QualeRen.Windows.Controls;
using QualeRen.Windows.Models;
using Microsoft.UI.Xaml.Controls;

namespace QualeRen.Windows.Views;

public sealed partial class SettingsPage : Page
{
    private async Task RenameDeviceAsync(DeviceDto device, string currentLabel)
    {
        // The field starts with the device's stored name, or with the label the caller passed in
        // when that name is null.
        var box = NativeForms.Field(T("Device name", "设备名称", "Nombre del dispositivo"), device.Name ?? currentLabel, 60, "");
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = T("Rename device", "重命名设备", "Renombrar dispositivo"),
            Content = box,
            PrimaryButtonText = T("Save", "保存", "Guardar"),
            CloseButtonText = T("Cancel", "取消", "Cancelar"),
            DefaultButton = ContentDialogButton.Primary
        };

        // Closing or cancelling the dialog returns here, so no save runs.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
            return;

        // The text box is read only after the dialog closes. RunGuardedAsync supplies the id and
        // cancellation token the save call needs.
        await RunGuardedAsync((id, ct) => SaveDeviceNameAsync(id, device, box.Text, ct));
    }
}
