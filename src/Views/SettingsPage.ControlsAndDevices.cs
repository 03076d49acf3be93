/*
 * Builds two settings panels in the detail pane: lesson controls, with camera sensitivity sliders,
 * invert and debug toggles and two key-binding boxes per movement action, and the account's list
 * of signed-in devices. The lesson panel reads validated preferences once and keeps its controls
 * in locals that the Save closure captures, so nothing is written until Save is pressed. The
 * device panel fetches devices for _accountId and gives each one a row with rename and sign-out
 * actions. Every device change runs through RunGuardedAsync and then calls LoadCategoryAsync to
 * redraw, except signing out the current device, which ends the session instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using QualeRen.Windows.Controls;
using QualeRen.Windows.Helpers;
using QualeRen.Windows.Models;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace QualeRen.Windows.Views;

public sealed partial class SettingsPage
{
    void RenderLessonControls()
    {
        // The Save closure later edits this same object in place and hands it back to
        // SetLessonAsync.
        var preferences = _services.Settings.Lesson.Validated();
        // Local factory so all three sliders share the range 0.25 to 3.0 in steps of 0.05.
        Slider MakeSlider(string label, double val) => new()
        {
            Header = label, Minimum = 0.25, Maximum = 3.0, StepFrequency = 0.05, Value = val
        };
        var move = MakeSlider(T("Movement speed", "移动速度", "Velocidad de movimiento"), preferences.MoveSpeed);
        var turnX = MakeSlider(T("Horizontal look", "水平转向灵敏度", "Giro horizontal"), preferences.TurnX);
        var turnY = MakeSlider(T("Vertical look", "垂直转向灵敏度", "Giro vertical"), preferences.TurnY);
        // The 2×2 grid holds three sliders: move and horizontal look on the first row, vertical
        // look alone on the second, so the bottom-right cell stays empty.
        var sliders = new Grid { ColumnSpacing = 16, RowSpacing = 10 };
        sliders.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        sliders.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        sliders.RowDefinitions.Add(new() { Height = GridLength.Auto });
        sliders.RowDefinitions.Add(new() { Height = GridLength.Auto });
        Grid.SetRow(move, 0); Grid.SetColumn(move, 0);
        Grid.SetRow(turnX, 0); Grid.SetColumn(turnX, 1);
        Grid.SetRow(turnY, 1); Grid.SetColumn(turnY, 0);
        sliders.Children.Add(move); sliders.Children.Add(turnX); sliders.Children.Add(turnY);
        var invertX = new CheckBox { Content = T("Invert X", "反转水平转向", "Invertir X"), IsChecked = preferences.InvertX };
        var invertY = new CheckBox { Content = T("Invert Y", "反转垂直转向", "Invertir Y"), IsChecked = preferences.InvertY };
        var debug = new CheckBox { Content = T("Debug overlay", "显示调试信息", "Mostrar depuración"), IsChecked = preferences.Debug };
        var toggles = NativeForms.Row(invertX, invertY, debug);
        _detailPane.Children.Add(NativeForms.Card(T("3D Camera Sensitivity", "三维镜头灵敏度", "Sensibilidad de cámara 3D"), sliders, toggles));
        // Maps an action id to its localized caption; every id not listed, sprint included, falls
        // through to "Sprint".
        string Label(string action) => action switch
        {
            "forward" => T("Forward", "向前", "Adelante"),
            "back" => T("Backward", "向后", "Atrás"),
            "left" => T("Strafe left", "向左", "Izquierda"),
            "right" => T("Strafe right", "向右", "Derecha"),
            "up" => T("Ascend", "上升", "Subir"),
            "down" => T("Descend", "下降", "Bajar"),
            _ => T("Sprint", "加速", "Acelerar")
        };
        // The leading empty string is the "unbound" choice. KeyA–KeyZ come from char codes 65–90,
        // followed by Digit0–Digit9 and 13 named keys, which gives 1 + 26 + 10 + 13 = 50 entries.
        string[] allowed = new[] { "" }
            .Concat(Enumerable.Range(65, 26).Select(v => $"Key{(char)v}"))
            .Concat(Enumerable.Range(0, 10).Select(v => $"Digit{v}"))
            .Concat(new[] { "ArrowUp", "ArrowDown", "ArrowLeft", "ArrowRight", "Space", "ShiftLeft", "ShiftRight", "Enter", "CapsLock", "Home", "End", "PageUp", "PageDown" })
            .ToArray();
        var grid = new Grid { ColumnSpacing = 16, RowSpacing = 12 };
        grid.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        // These rows serve the two-column layout, one per pair of actions; for example, 7 actions
        // give (7 + 1) / 2 = 4 rows. Narrow mode adds its own rows below.
        for (var i = 0; i < (LessonPreferences.Actions.Length + 1) / 2; i++) grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
        // Keeps each action's two combo boxes so the Save closure can read the selections back.
        var fields = new Dictionary<string, ComboBox[]>();
        for (var index = 0; index < LessonPreferences.Actions.Length; index++)
        {
            var action = LessonPreferences.Actions[index];
            var label = Label(action);
            var pair = new Grid { ColumnSpacing = 6 };
            pair.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
            pair.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
            var combos = new ComboBox[2];
            for (var slot = 0; slot < 2; slot++)
            {
                var combo = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch, CornerRadius = new(10), FontSize = 12 };
                // A missing second binding reads as "", which selects the dash entry.
                var current = preferences.Keys[action].ElementAtOrDefault(slot) ?? "";
                // Appending the stored key before Distinct makes a saved key outside the allowed
                // list still appear and stay selected. When the key is already allowed, Distinct
                // drops the copy.
                foreach (var key in allowed.Append(current).Distinct())
                {
                    // The shown text strips the prefixes, so "KeyW" shows as "W" and "Digit3" as
                    // "3". The Tag keeps the full key name that gets saved.
                    var itemText = key.Length == 0 ? "—" : key.Replace("Key", "").Replace("Digit", "");
                    var item = new ComboBoxItem { Content = itemText, Tag = key };
                    combo.Items.Add(item);
                    if (current == key) combo.SelectedItem = item;
                }
                Grid.SetColumn(combo, slot);
                pair.Children.Add(combo);
                combos[slot] = combo;
            }
            fields[action] = combos;
            var cell = new Border
            {
                Background = Brushes.Resource("TrayBrush"),
                CornerRadius = new(12),
                Padding = new(12, 9, 12, 10),
                Child = new StackPanel { Spacing = 6, Children = { NativeForms.Text(label, "MetaText"), pair } }
            };
            // Narrow layout stacks one cell per row across both columns. The wide layout fills
            // rows left to right; for example, index 5 goes to row 5 / 2 = 2, column 5 % 2 = 1.
            if (_narrow)
            {
                grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
                Grid.SetRow(cell, index);
                Grid.SetColumn(cell, 0);
                Grid.SetColumnSpan(cell, 2);
            }
            else
            {
                Grid.SetRow(cell, index / 2);
                Grid.SetColumn(cell, index % 2);
            }
            grid.Children.Add(cell);
        }
        _detailPane.Children.Add(NativeForms.Card(T("Keyboard Bindings", "快捷键绑定", "Atajos de teclado"),
            NativeForms.Text(T("Up to two keys per movement action; each key can be assigned once.", "每项操作最多绑定两个按键，按键不可重复。", "Hasta dos teclas por acción sin duplicados."), "MetaText"),
            grid,
            NativeForms.Row(
                NativeForms.Button(T("Save controls", "保存操控设置", "Guardar controles"), async () =>
                {
                    try
                    {
                        // Copies the control values into the captured preferences only at save
                        // time, so moving a slider alone changes nothing.
                        preferences.MoveSpeed = move.Value; preferences.TurnX = turnX.Value; preferences.TurnY = turnY.Value;
                        preferences.InvertX = invertX.IsChecked == true; preferences.InvertY = invertY.IsChecked == true; preferences.Debug = debug.IsChecked == true;
                        // Rebuilds every action's binding list from the selected Tags. Empty
                        // selections are dropped, so an action with both boxes set to the dash
                        // saves an empty array.
                        preferences.Keys = fields.ToDictionary(pair => pair.Key, pair => pair.Value.Select(c => c.SelectedItem is ComboBoxItem i ? i.Tag?.ToString() ?? "" : "").Where(v => v.Length > 0).ToArray());
                        await _services.Settings.SetLessonAsync(preferences);
                        // Any exception from building or saving is shown as an error status by the
                        // catch below.
                        ShowStatus(T("Lesson controls saved.", "三维操控设置已保存。", "Controles guardados."));
                    }
                    catch (Exception error) { ShowStatus(error.Message, true); }
                }, primary: true),
                NativeForms.Button(T("Restore defaults", "恢复默认", "Restaurar valores"), async () =>
                {
                    // Saves a fresh default preferences object, then reloads the category so the
                    // controls are rebuilt with those defaults.
                    await _services.Settings.SetLessonAsync(new());
                    await LoadCategoryAsync();
                    ShowStatus(T("Restored default lesson controls.", "已恢复默认操控设置。", "Valores predeterminados restaurados."));
                })
            )));
    }

    async Task RenderDevicesAsync(CancellationToken token)
    {
        // Returns early when the helper reports that it added the sign-in prompt, so no device
        // request is made.
        if (AddSignInPromptIfNeeded()) return;
        var devices = await _services.Account.DevicesAsync(_accountId, token);
        var list = new StackPanel { Spacing = 0 };
        if (devices.Devices.Count == 0) list.Children.Add(NativeForms.Text(T("No recorded devices.", "暂无已记录设备。", "No hay dispositivos registrados."), "BodyMutedText"));
        for (var index = 0; index < devices.Devices.Count; index++)
        {
            var device = devices.Devices[index];
            // Only the device whose id matches the Current id from the response gets the "This
            // device" pill and the current-device sign-out path.
            var isCurrent = device.Id == devices.Current;
            // A blank stored name falls back to a label guessed from the user agent.
            var label = string.IsNullOrWhiteSpace(device.Name) ? DeviceName(device.UserAgent) : device.Name;
            // A hairline goes only between rows, never above the first one.
            if (index > 0) list.Children.Add(NativeForms.Hairline());

            var row = new Grid { ColumnSpacing = 12, Padding = new(0, 14, 0, 14) };
            row.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            var nameLine = NativeForms.Row(NativeForms.Text(label, "BodyText"));
            if (isCurrent) nameLine.Children.Add(NativeForms.Pill(T("This device", "当前设备", "Este dispositivo"), true));
            var meta = new StackPanel { Spacing = 3, VerticalAlignment = VerticalAlignment.Center, Children = { nameLine, NativeForms.Text(T("Last active: ", "最近活跃：", "Última actividad: ") + Format.Date(device.LastSeenAt, _services.Settings.Language), "MetaText") } };
            row.Children.Add(meta);
            var actions = NativeForms.Row(
                NativeForms.Button(T("Rename", "重命名", "Renombrar"), async () => await ShowRenameDeviceDialogAsync(device, label)),
                NativeForms.Button(T("Sign out", "退出", "Cerrar"), async () => await RemoveDeviceAsync(device.Id, isCurrent, label), false, isCurrent)
            );
            actions.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(actions, 1);
            row.Children.Add(actions);
            list.Children.Add(row);
        }
        // This snapshot is taken at render time and captured by the footer closure, so the bulk
        // sign-out acts on the devices shown.
        var otherDevices = devices.Devices.Where(d => d.Id != devices.Current).ToArray();
        var footer = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new(0, 8, 0, 0) };
        // Unmatched counts sessions that are not in the list. They alone are enough to show the
        // bulk sign-out button.
        if (otherDevices.Length > 0 || devices.Unmatched > 0)
            footer.Children.Add(NativeForms.Button(T("Sign out other devices", "退出其他所有设备", "Cerrar sesión en otros dispositivos"), async () =>
            {
                if (!await NativeForms.ConfirmAsync(this, T("Sign out every other device?", "退出所有其他设备？", "¿Cerrar sesión en todos los demás?"), null, T("Sign out others", "退出其他设备", "Cerrar otros"), T("Cancel", "取消", "Cancelar"))) return;
                // Removes each listed other device in turn, then makes one call with a null device
                // id when unmatched sessions exist, and finally redraws.
                await RunGuardedAsync(async (id, ct) => { foreach (var other in otherDevices) await _services.Account.RemoveDeviceAsync(id, other.Id, ct); if (devices.Unmatched > 0) await _services.Account.RemoveDeviceAsync(id, null, ct); await LoadCategoryAsync(); });
            }));
        _detailPane.Children.Add(NativeForms.Card(
            T($"Signed-in Devices ({devices.Devices.Count})", $"已登录设备（{devices.Devices.Count}）", $"Dispositivos conectados ({devices.Devices.Count})"),
            list,
            footer));
    }

    async Task ShowRenameDeviceDialogAsync(DeviceDto device, string currentLabel)
    {
        // Starts from the current shown label, which may be the user-agent guess, and caps input
        // at 80 characters.
        var edit = new TextBox { Text = currentLabel, MaxLength = 80 };
        var result = await new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = T("Rename device", "重命名设备", "Renombrar dispositivo"),
            PrimaryButtonText = T("Save", "保存", "Guardar"),
            CloseButtonText = T("Cancel", "取消", "Cancelar"),
            DefaultButton = ContentDialogButton.Primary,
            Content = new StackPanel { Width = 360, Spacing = 10, Children = { NativeForms.Text(T("Choose a name you can recognize in the sign-in session list.", "请输入一个便于识别的名称。", "Introduce un nombre reconocible.")), edit } }
        }.ShowAsync();
        // Only the primary button renames. The text is trimmed first, so surrounding spaces are
        // never sent.
        if (result == ContentDialogResult.Primary)
            await RunGuardedAsync(async (id, ct) => { await _services.Account.RenameDeviceAsync(id, device.Id, edit.Text.Trim(), ct); await LoadCategoryAsync(); });
    }

    async Task RemoveDeviceAsync(string deviceId, bool current, string label)
    {
        if (!await NativeForms.ConfirmAsync(this, T("Sign out device?", "退出这台设备？", "¿Cerrar sesión en este dispositivo?"), label, T("Sign out", "退出", "Cerrar sesión"), T("Cancel", "取消", "Cancelar"))) return;
        // For the current device, ClearSession sits in try and MarkSignedOut in finally, so the
        // auth state is marked signed out even if clearing throws. There is no redraw on that
        // path. Other devices just reload the list.
        await RunGuardedAsync(async (id, ct) => { await _services.Account.RemoveDeviceAsync(id, deviceId, ct); if (current) { try { _services.Api.ClearSession(); } finally { _services.Auth.MarkSignedOut(); } } else await LoadCategoryAsync(); });
    }

    /// <summary>
    /// Check order matters: "QualeRenWindows" must come before the plain "Windows" match, and
    /// iPhone agents usually contain "Mac OS X", so iPhone is tested before Mac. A null or
    /// unmatched agent gives the localized "Device".
    /// </summary>
    string DeviceName(string? agent)
    {
        if (agent?.Contains("QualeRenWindows", StringComparison.OrdinalIgnoreCase) == true) return "QualeRen · Windows";
        if (agent?.Contains("Android", StringComparison.OrdinalIgnoreCase) == true) return "Android";
        if (agent?.Contains("iPhone", StringComparison.OrdinalIgnoreCase) == true) return "iPhone";
        if (agent?.Contains("Mac", StringComparison.OrdinalIgnoreCase) == true) return "Mac";
        if (agent?.Contains("Windows", StringComparison.OrdinalIgnoreCase) == true) return "Windows";
        return T("Device", "设备", "Dispositivo");
    }
}
