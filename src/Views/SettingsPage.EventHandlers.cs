/*
 * Event handlers for the settings page that save follow privacy, personalization preferences and
 * device changes through the account service. Each save runs inside RunGuardedAsync, which hands
 * its lambda an id and a cancellation token. After a change, the handler either copies the
 * returned preferences back into the toggles or reloads the category. It then shows a status
 * message in three languages via T. The shared syncing flag stops saves while toggles are being
 * set by code rather than by the user.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using QualeRen.Windows.Controls;
using QualeRen.Windows.Data;
using QualeRen.Windows.Diagnostics;
using QualeRen.Windows.Localization;
using QualeRen.Windows.Models;
using QualeRen.Windows.Services;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Storage.Pickers;
using WinRT.Interop;
using QualeRen.Windows.Workspace;

namespace QualeRen.Windows.Views;

public sealed partial class SettingsPage : Page
{
    /// <summary>
    /// Both apply buttons share one save, so either button sends the current state of both toggles.
    /// </summary>
    private async void OnFollowingApplyClick(object sender, RoutedEventArgs e) => await SaveFollowPrivacyAsync();
    private async void OnFollowersApplyClick(object sender, RoutedEventArgs e) => await SaveFollowPrivacyAsync();

    private async Task SaveFollowPrivacyAsync()
    {
        await RunGuardedAsync(async (id, ct) =>
        {
            await _services.Account.SetFollowPrivacyAsync(id, followingToggle.IsOn, followersToggle.IsOn, ct);
            ShowStatus(T("Follow privacy updated.", "关注隐私设置已保存。", "Privacidad de seguidores actualizada."));
        });
    }

    private async void OnCollectActivityToggled(object sender, RoutedEventArgs e) =>
        await SavePrefAsync("collectActivity", collectToggle.IsOn);

    private async void OnPersonalizedFeedToggled(object sender, RoutedEventArgs e) =>
        await SavePrefAsync("personalizedFeed", feedToggle.IsOn);

    private async void OnFoldEarlierToggled(object sender, RoutedEventArgs e) =>
        await SavePrefAsync("foldEarlier", foldToggle.IsOn);

    private async void OnCurriculumChosen(object sender, Microsoft.UI.Xaml.Controls.SelectionChangedEventArgs e)
    {
        // Ignores selection changes made while the page itself is syncing controls.
        if (syncing) return;
        // The curriculum value comes from the selected item's Tag; if there is no ComboBoxItem or
        // no string tag, the result is null and nothing is saved.
        var cur = (curriculumBox.SelectedItem as Microsoft.UI.Xaml.Controls.ComboBoxItem)?.Tag as string;
        if (cur is null) return;
        await SavePrefAsync("curriculum", cur);
    }

    private async Task SavePrefAsync(string field, object val)
    {
        // Drops toggle events raised while the page is writing preferences back into the controls.
        if (syncing) return;
        await RunGuardedAsync(async (id, ct) =>
        {
            var res = await _services.Account.SetPersonalizationAsync(id, field, val, ct);
            // The server's returned preferences replace the local copy, so the toggles show the
            // saved state rather than what was clicked.
            prefs = res.Preferences;
            // Setting IsOn below raises the toggle handlers again; syncing makes those calls
            // return at once instead of saving again.
            syncing = true;
            collectToggle.IsOn = prefs.CollectActivity;
            feedToggle.IsOn = prefs.PersonalizedFeed;
            // The personalized feed toggle stays enabled only while activity collection is on.
            feedToggle.IsEnabled = prefs.CollectActivity;
            foldToggle.IsOn = prefs.FoldEarlier;
            syncing = false;
            ShowStatus(T("Saved.", "已保存。", "Guardado."));
        });
    }

    private async Task DeleteStemSurveyAsync(StemSurveyRecordDto rec) =>
        await RunGuardedAsync(async (id, ct) =>
        {
            await _services.Account.DeleteStemSurveyAsync(id, rec.Id, ct);
            // The category is reloaded so the survey list no longer shows the deleted record.
            await LoadCategoryAsync();
        });

    private async void OnSignOutOtherDevicesClick(object sender, RoutedEventArgs e)
    {
        var ok = await NativeForms.ConfirmAsync(this,
            T("Sign out other devices?", "退出其他所有设备？", "¿Cerrar sesión en otros dispositivos?"),
            T("This installation will stay signed in.", "当前这台设备会保持登录状态。", "Este equipo permanecerá con la sesión iniciada."),
            T("Sign out others", "确认退出", "Cerrar otras"),
            T("Cancel", "取消", "Cancelar"));
        if (!ok) return;
        await RunGuardedAsync(async (id, ct) =>
        {
            // Snapshots every device except the current one before removals start, so this
            // installation stays signed in.
            var otherDevices = devices.Items.Where(d => d.Id != devices.Current).ToArray();
            foreach (var device in otherDevices)
            {
                await _services.Account.RemoveDeviceAsync(id, device.Id, ct);
            }

            // When Unmatched is positive, one extra removal is sent with a null device id.
            if (devices.Unmatched > 0)
            {
                await _services.Account.RemoveDeviceAsync(id, null, ct);
            }

            await LoadCategoryAsync();
            ShowStatus(T("Signed out other devices.", "已退出其他设备。", "Se cerraron las demás sesiones."));
        });
    }

    private Task OnRenameDeviceClick(string label, DeviceDto device) =>
        ShowRenameDeviceDialogAsync(device, label);

    private Task OnDeviceRemoveClick(string label, DeviceDto device, bool isCurrent) =>
        RemoveDeviceAsync(device.Id, isCurrent, label);

    private async System.Threading.Tasks.Task ShowRenameDeviceDialogAsync(DeviceDto device, string label)
    {
        // If the label is the localized unnamed placeholder, the box starts empty, so the
        // placeholder is never saved as a real name.
        var box = new TextBox { Text = label == T("Unnamed device", "未命名设备", "Dispositivo sin nombre") ? "" : label };
        var dlg = new ModalPages.FieldDialog(
            T("Rename device", "重命名设备", "Renombrar dispositivo"),
            box,
            T("Save", "保存", "Guardar"),
            T("Cancel", "取消", "Cancelar"),
            () => string.IsNullOrWhiteSpace(box.Text) ? T("Name required.", "请输入名称。", "Introduce un nombre.") : null);
        // Cancelling the dialog returns before any request is made.
        if (!await dlg.ShowForResultAsync(this)) return;
        await RunGuardedAsync(async (id, ct) =>
        {
            await _services.Account.RenameDeviceAsync(id, device.Id, box.Text, ct);
            await LoadCategoryAsync();
            ShowStatus(T("Device renamed.", "设备已重命名。", "Dispositivo renombrado."));
        });
    }
}
