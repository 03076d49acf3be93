/*
 * Builds two settings sections by adding cards to the shared detail pane. The general section
 * covers interface language, appearance, desktop notifications and the offline course bundle; it
 * reads local settings and passes changes straight to the app. The privacy section loads account
 * state through remote calls and sends each control change back, restoring the last confirmed
 * value when a save throws. Each remote load sits in its own try block, so a failed load drops
 * only its own controls while the remaining cards still render; a failure while the token is
 * cancelled is not caught. OfflineBundleDescription supplies the bundle status text both at render
 * time and after a manual update check.
 */
using QualeRen.Windows.Controls;
using QualeRen.Windows.Helpers;
using QualeRen.Windows.Models;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System.Text.Json;
using Windows.System;

namespace QualeRen.Windows.Views;

public sealed partial class SettingsPage : Page
{
    /// <summary>
    /// Synchronously adds three cards in order: language and appearance, desktop notifications, and
    /// the offline course bundle.
    /// </summary>
    private void RenderGeneral()
    {
        var syncingAppearance = true;
        var language = new ComboBox { Header = T("Interface language", "界面语言", "Idioma de la interfaz"), HorizontalAlignment = HorizontalAlignment.Stretch, CornerRadius = new CornerRadius(12) };
        // Each item's Tag holds the code later passed to ApplyLanguage, and preselection needs
        // Settings.Language to equal that code exactly, for example "zh-hant". A stored value
        // outside these eight leaves the box with no selection.
        foreach (var option in new[] { ("de", "Deutsch · DE"), ("en", "English · EN"), ("es", "Español · ES"), ("fr", "Français · FR"), ("ja", "日本語 · JA"), ("ko", "한국어 · KO"), ("zh", "简体中文 · ZH-HANS"), ("zh-hant", "繁體中文 · ZH-HANT") })
        {
            var item = new ComboBoxItem { Content = option.Item2, Tag = option.Item1 };
            language.Items.Add(item);
            // The selection is set here, before the SelectionChanged handler is attached below, so
            // preselecting the current language does not call ApplyLanguage.
            if (_services.Settings.Language == option.Item1) language.SelectedItem = item;
        }
        var theme = new ComboBox { Header = T("Appearance", "外观主题", "Apariencia"), HorizontalAlignment = HorizontalAlignment.Stretch, CornerRadius = new CornerRadius(12) };
        foreach (var option in new[] { (AppearancePreference.System, T("System", "跟随系统", "Sistema")), (AppearancePreference.Light, T("Light", "浅色", "Claro")), (AppearancePreference.Dark, T("Dark", "深色", "Oscuro")) })
        {
            var item = new ComboBoxItem { Content = option.Item2, Tag = option.Item1 };
            theme.Items.Add(item);
            // As with language, the current theme is selected before any handler exists, so this
            // causes no ApplyTheme call.
            if (_services.Settings.Theme == option.Item1) theme.SelectedItem = item;
        }
        syncingAppearance = false;
        // String interpolation turns the selected item's Tag into text for ApplyLanguage.
        language.SelectionChanged += (_, _) => App.CurrentApp.ApplyLanguage($"{(language.SelectedItem as ComboBoxItem)?.Tag}");
        // If no item is selected, the cast falls back to AppearancePreference.System.
        theme.SelectionChanged += (_, _) => App.CurrentApp.ApplyTheme((AppearancePreference)((theme.SelectedItem as ComboBoxItem)?.Tag ?? AppearancePreference.System));
        _detailPane.Children.Add(NativeForms.Card(T("Language & Appearance", "语言与外观", "Idioma y apariencia"), language, theme));

        var alerts = new ToggleSwitch { Header = T("Notifications while QualeRen is running", "QualeRen 运行时桌面通知", "Notificaciones mientras QualeRen está abierto"), IsOn = _services.Settings.NotificationsWhileRunning };
        // The setting is stored first, the app's message awareness is refreshed next, and only
        // then is the status text re-read, so the label shows the status as it stands after the
        // refresh.
        alerts.Toggled += (_, _) =>
        {
            _services.Settings.NotificationsWhileRunning = alerts.IsOn;
            App.CurrentApp.RefreshMessageAwareness();
            if (_notificationStatus != null) _notificationStatus.Text = App.CurrentApp.Shell.Notifications.Status;
        };
        // _notificationStatus is a field shared with the offline bundle's update button, which
        // overwrites this label with the update result. The toggle handler above runs only after
        // this assignment, yet it still checks for null.
        _notificationStatus = NativeForms.Text(App.CurrentApp.Shell.Notifications.Status, "MetaText");
        _detailPane.Children.Add(NativeForms.Card(T("Desktop notifications", "桌面通知", "Notificaciones de escritorio"), alerts, _notificationStatus, NativeForms.Text(T("Shows a general Windows alert for new messages while the app runs. Sender names and message contents are never included.", "应用运行时为新消息显示 Windows 提醒；通知不包含发送者姓名或消息正文。", "Muestra un aviso general en Windows cuando llegan mensajes nuevos. Nunca incluye nombres ni contenido."), "BodyMutedText")));

        var offlineStatus = NativeForms.Text(OfflineBundleDescription(), "BodyMutedText");
        // The revision is read only when an offline bundle is available; otherwise it stays null
        // and the detail line reports the online catalog.
        var offlineRevision = _services.Catalog.Offline.Available ? _services.Catalog.Offline.Revision : null;
        // A revision needs at least 8 characters and only its first 8 are shown: a 40-character
        // revision displays its first 8, while a 5-character one falls through to the
        // online-catalog text.
        var offlineDetail = offlineRevision is { Length: >= 8 }
            ? NativeForms.Text(T("Bundled revision: ", "离线课程修订：", "Revisión local: ") + offlineRevision[..8], "MetaText")
            : NativeForms.Text(T("Online catalog active.", "在线课程目录已启用。", "Catálogo en línea activo."), "MetaText");
        _detailPane.Children.Add(NativeForms.Card(
            T("Offline course bundle", "离线课程包", "Paquete sin conexión"),
            offlineStatus,
            offlineDetail,
            NativeForms.Button(T("Check for updates", "检查课程更新", "Buscar actualizaciones"), async () =>
            {
                // After the refresh, the bundle description is recomputed, and the notification
                // status label is reused to say whether a course update is ready.
                await _services.Catalog.ContentUpdates.RefreshAsync(_services.Catalog.Offline);
                offlineStatus.Text = OfflineBundleDescription();
                if (_notificationStatus != null)
                    _notificationStatus.Text = _services.Catalog.ContentUpdates.UpdateReady
                        ? T("Course update ready · Restart QualeRen", "课程更新已就绪 · 重启 QualeRen", "Actualización lista · Reinicia QualeRen")
                        : T("Courses current", "课程已是最新", "Cursos actualizados");
            })));
    }

    /// <summary>
    /// Checked in order: a ready update wins even when LastError is also set, an error comes next,
    /// and the integrity message is the default.
    /// </summary>
    private string OfflineBundleDescription()
    {
        if (_services.Catalog.ContentUpdates.UpdateReady)
            return T("A complete course update is ready and will activate the next time you open QualeRen.", "完整课程更新已就绪，将在下次打开 QualeRen 时启用。", "Una actualización completa está lista y se activará al reiniciar QualeRen.");
        if (_services.Catalog.ContentUpdates.LastError != null)
            return T("Updates could not be checked right now. Existing offline courses remain available.", "暂时无法检查更新，已有离线课程仍可正常使用。", "No se pudieron comprobar actualizaciones; las lecciones locales siguen disponibles.");
        return T("Public ready lessons are verified locally with SHA-256 integrity checks.", "公开课程通过本地 SHA-256 完整性校验提供离线访问。", "Las lecciones públicas verificadas están disponibles sin conexión.");
    }

    /// <summary>
    /// Returns early when a sign-in prompt is shown; otherwise it adds three cards in order:
    /// visibility, learning personalization, and STEM survey history.
    /// </summary>
    private async Task RenderPrivacyAsync(CancellationToken token)
    {
        if (AddSignInPromptIfNeeded())
        {
            return;
        }

        // The null-forgiving operator relies on the sign-in check above having returned for a
        // missing account.
        var accountId = _accountId!;
        var user = _services.Auth.CurrentUser;
        // The user's locale is kept only when it is one of the eight codes the language box
        // offers; any other value is replaced by the local interface language. That value is then
        // sent along with the language-filter flag.
        var preservedLocale = user.Locale is "de" or "en" or "es" or "fr" or "ja" or "ko" or "zh" or "zh-hant"
            ? user.Locale
            : _services.Settings.Language;
        // These two toggles are built before the follow state loads, so they stay in the card even
        // when that load fails. Comparing with true shows a null flag as off.
        var visibilityCard = NativeForms.Stack(
            AccountToggle(T("Hide me from friend search", "不允许通过好友搜索找到我", "Ocultarme en la búsqueda de amigos"), user.FriendSearchHidden == true, (id, value, cancellation) => SetPrivacyAsync(id, value, cancellation)),
            AccountToggle(T("Hide forum posts written in other languages", "隐藏其他语言的论坛帖子", "Ocultar publicaciones en otros idiomas"), user.HideOtherLanguage == true, (id, value, cancellation) => SetLocaleAsync(id, preservedLocale, value, cancellation)));
        try
        {
            // If this load throws while the token is not cancelled, the follow toggles are
            // skipped, but the card is still added with the two toggles above.
            var follows = await _services.Account.FollowsStateAsync(accountId, token);
            // These locals hold the last confirmed values, and both handlers below share them for
            // rollback.
            var showFollowing = follows.Privacy.ShowFollowing;
            var showFollowers = follows.Privacy.ShowFollowers;

            var followingToggle = new ToggleSwitch { Header = T("Show accounts I follow on my public profile", "在公开主页展示我的关注列表", "Mostrar a quiénes sigo en mi perfil público"), IsOn = showFollowing };
            var followersToggle = new ToggleSwitch { Header = T("Show my followers on my public profile", "在公开主页展示我的粉丝列表", "Mostrar mis seguidores en mi perfil público"), IsOn = showFollowers };
            // Set while a failed save is rolled back, so the restored value sends no second save.
            var restoring = false;
            followingToggle.Toggled += async (_, _) =>
            {
                if (restoring) return;
                try
                {
                    // Each update sends both flags together, and both become the confirmed values.
                    await _services.Account.SetFollowPrivacyAsync(accountId, followingToggle.IsOn, followersToggle.IsOn);
                    (showFollowing, showFollowers) = (followingToggle.IsOn, followersToggle.IsOn);
                    // The confirmed pair is updated before this message, so a later failure rolls
                    // back to this state.
                    App.CurrentApp.Shell.ShowStatus(T("Updated", "已更新", "Actualizado"));
                }
                catch { restoring = true; followingToggle.IsOn = showFollowing; restoring = false; App.CurrentApp.Shell.ShowStatus(T("Save failed. No changes were made.", "保存失败，未进行更改。", "No se guardó; no se realizaron cambios."), false); }
            };
            // Mirrors the following handler: it sends both flags, but on failure rolls back only
            // the followers toggle to its last confirmed value.
            followersToggle.Toggled += async (_, _) =>
            {
                if (restoring) return;
                try
                {
                    await _services.Account.SetFollowPrivacyAsync(accountId, followingToggle.IsOn, followersToggle.IsOn);
                    (showFollowing, showFollowers) = (followingToggle.IsOn, followersToggle.IsOn);
                    App.CurrentApp.Shell.ShowStatus(T("Updated", "已更新", "Actualizado"));
                }
                catch { restoring = true; followersToggle.IsOn = showFollowers; restoring = false; App.CurrentApp.Shell.ShowStatus(T("Save failed. No changes were made.", "保存失败，未进行更改。", "No se guardó; no se realizaron cambios."), false); }
            };
            visibilityCard.Children.Add(NativeForms.Hairline());
            visibilityCard.Children.Add(followingToggle);
            visibilityCard.Children.Add(followersToggle);
        }
        catch when (!token.IsCancellationRequested) { }
        // Added after the try block, so the card appears whether or not the follow state loaded.
        _detailPane.Children.Add(NativeForms.Card(
            T("Visibility & Language Filtering", "可见性与语言过滤", "Visibilidad y filtro de idioma"),
            visibilityCard));

        try
        {
            // If this load fails, the whole personalization card, including the clear-history
            // button, is left out.
            var personalization = await _services.Account.PersonalizationAsync(accountId, token);
            var prefs = personalization.Preferences;
            // Stays true while the curriculum box is preselected and again whenever a handler
            // writes server values back into the controls, so those writes trigger no saves.
            var syncing = true;

            var collectToggle = new ToggleSwitch
            {
                Header = T("Record learning activity", "记录学习活动", "Registrar actividad de aprendizaje"),
                IsOn = prefs.CollectActivity
            };
            var feedToggle = new ToggleSwitch
            {
                Header = T("Personalize Explore feed", "个性化发现页推荐", "Personalizar el feed Explorar"),
                IsOn = prefs.PersonalizedFeed,
                IsEnabled = prefs.CollectActivity
            };
            var foldToggle = new ToggleSwitch
            {
                Header = T("Fold foundational courses I likely know", "折叠已熟悉的基础课程", "Plegar lecciones básicas conocidas"),
                IsOn = prefs.FoldEarlier
            };
            var curriculumBox = new ComboBox { Header = T("Curriculum sequence", "课程编排体系", "Secuencia curricular"), HorizontalAlignment = HorizontalAlignment.Stretch, CornerRadius = new CornerRadius(12) };
            foreach (var option in new[] { ("auto", T("Automatic", "自动匹配", "Automático")), ("western", T("Western sequence", "西式课程顺序", "Secuencia occidental")), ("eastern", T("Eastern sequence", "东亚课程顺序", "Secuencia oriental")) })
            {
                var item = new ComboBoxItem { Content = option.Item2, Tag = option.Item1 };
                curriculumBox.Items.Add(item);
                // A stored curriculum not among these three tags leaves the box with no selection.
                if (prefs.Curriculum == option.Item1) curriculumBox.SelectedItem = item;
            }
            syncing = false;

            collectToggle.Toggled += async (_, _) =>
            {
                if (syncing) return;
                // The toggle's state is captured before the await, so the request sends the value
                // the user chose.
                bool desired = collectToggle.IsOn;
                try
                {
                    // The server's returned preferences become the new confirmed state, and the
                    // toggle shows the server's value, which may differ from the requested one;
                    // feed enablement follows the returned collect flag.
                    var updated = (await _services.Account.SetPersonalizationAsync(accountId, "collectActivity", desired)).Preferences;
                    syncing = true; prefs = updated; collectToggle.IsOn = prefs.CollectActivity; feedToggle.IsEnabled = prefs.CollectActivity; syncing = false;
                    App.CurrentApp.Shell.ShowStatus(T("Updated", "已更新", "Actualizado"));
                }
                catch
                {
                    // On failure, prefs still holds the last confirmed state, so both the toggle
                    // and feed enablement go back to it.
                    syncing = true; collectToggle.IsOn = prefs.CollectActivity; feedToggle.IsEnabled = prefs.CollectActivity; syncing = false;
                    App.CurrentApp.Shell.ShowStatus(T("Save failed. Last confirmed settings were restored.", "保存失败，已恢复最后确认的设置。", "Error al guardar; se restauraron los últimos ajustes confirmados."), false);
                }
            };
            feedToggle.Toggled += async (_, _) =>
            {
                if (syncing) return;
                bool desired = feedToggle.IsOn;
                try
                {
                    // Same pattern as the collect handler, applied only to the feed toggle; prefs
                    // is still replaced as a whole by the response.
                    var updated = (await _services.Account.SetPersonalizationAsync(accountId, "personalizedFeed", desired)).Preferences;
                    syncing = true; prefs = updated; feedToggle.IsOn = prefs.PersonalizedFeed; syncing = false;
                    App.CurrentApp.Shell.ShowStatus(T("Updated", "已更新", "Actualizado"));
                }
                catch
                {
                    syncing = true; feedToggle.IsOn = prefs.PersonalizedFeed; syncing = false;
                    App.CurrentApp.Shell.ShowStatus(T("Save failed. Last confirmed settings were restored.", "保存失败，已恢复最后确认的设置。", "Error al guardar; se restauraron los últimos ajustes confirmados."), false);
                }
            };
            foldToggle.Toggled += async (_, _) =>
            {
                if (syncing) return;
                bool desired = foldToggle.IsOn;
                try
                {
                    // Same confirm-or-restore pattern for folding foundational courses.
                    var updated = (await _services.Account.SetPersonalizationAsync(accountId, "foldEarlier", desired)).Preferences;
                    syncing = true; prefs = updated; foldToggle.IsOn = prefs.FoldEarlier; syncing = false;
                    App.CurrentApp.Shell.ShowStatus(T("Updated", "已更新", "Actualizado"));
                }
                catch
                {
                    syncing = true; foldToggle.IsOn = prefs.FoldEarlier; syncing = false;
                    App.CurrentApp.Shell.ShowStatus(T("Save failed. Last confirmed settings were restored.", "保存失败，已恢复最后确认的设置。", "Error al guardar; se restauraron los últimos ajustes confirmados."), false);
                }
            };
            curriculumBox.SelectionChanged += async (_, _) =>
            {
                if (syncing) return;
                // With no selected item or tag, the value falls back to "auto".
                var selection = (curriculumBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "auto";
                // Choosing the already confirmed curriculum sends nothing: if prefs.Curriculum is
                // "western", picking Western returns here.
                if (selection == prefs.Curriculum) return;
                try
                {
                    var updated = (await _services.Account.SetPersonalizationAsync(accountId, "curriculum", selection)).Preferences;
                    syncing = true; prefs = updated;
                    // A curriculum outside the three tags above leaves no selection.
                    curriculumBox.SelectedItem = curriculumBox.Items.OfType<ComboBoxItem>().FirstOrDefault(item => (string)item.Tag == prefs.Curriculum);
                    syncing = false;
                    App.CurrentApp.Shell.ShowStatus(T("Updated", "已更新", "Actualizado"));
                }
                catch
                {
                    syncing = true;
                    // Restores the selection matching the last confirmed curriculum, with the same
                    // lookup used after a successful save.
                    curriculumBox.SelectedItem = curriculumBox.Items.OfType<ComboBoxItem>().FirstOrDefault(item => (string)item.Tag == prefs.Curriculum);
                    syncing = false;
                    App.CurrentApp.Shell.ShowStatus(T("Save failed. Last confirmed settings were restored.", "保存失败，已恢复最后确认的设置。", "Error al guardar; se restauraron los últimos ajustes confirmados."), false);
                }
            };

            // Both the toggles and the box are built only after a successful load, so they always
            // appear together.
            _detailPane.Children.Add(NativeForms.Card(
                T("Learning Personalization", "学习个性化", "Personalización del aprendizaje"),
                collectToggle, feedToggle, foldToggle, curriculumBox,
                NativeForms.Button(T("Clear recommendation history", "清除推荐历史", "Borrar historial de recomendaciones"), ClearRecommendationHistoryAsync)));
        }
        catch when (!token.IsCancellationRequested) { }

        // The intro text is added first, so the card is never empty, even when the history load
        // fails.
        var surveyStack = NativeForms.Stack(NativeForms.Text(T("View or manage your saved STEM learning profile assessments.", "查看或管理已保存的 STEM 学习画像测评记录。", "Consulta o gestiona tus evaluaciones guardadas del perfil STEM."), "BodyMutedText"));
        try
        {
            var history = await _services.Account.StemSurveysAsync(accountId, null, token);
            if (history.Records.Count > 0)
            {
                // Only the first five records in the order returned are listed.
                foreach (var rec in history.Records.Take(5))
                {
                    var dateStr = Format.Date(rec.CreatedAt, _services.Settings.Language);
                    // A JSON object result with a version property is labelled "v" plus that
                    // value, so a version of 2 gives "v2 · date"; any other result is labelled
                    // "STEM".
                    var versionStr = rec.Result.ValueKind == JsonValueKind.Object && rec.Result.TryGetProperty("version", out var verVal) ? $"v{verVal}" : "STEM";
                    // The star column gives the label the remaining width, and the auto column
                    // sizes to the delete button.
                    var row = new Grid { ColumnSpacing = 12, Padding = new Thickness(0, 4, 0, 4) };
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    row.Children.Add(NativeForms.Text($"{versionStr} · {dateStr}", "BodyText"));
                    var delBtn = NativeForms.Button(T("Delete", "删除", "Eliminar"), async () =>
                    {
                        // Nothing is deleted unless the user confirms; cancelling returns at once.
                        if (!await NativeForms.ConfirmAsync(this, T("Delete record?", "确认删除？", "¿Eliminar registro?"), T("Delete this survey record?", "删除此测评记录？", "¿Eliminar este registro?"), T("Delete", "删除", "Eliminar"), T("Cancel", "取消", "Cancelar")))
                            return;
                        // A failed delete is shown in the status banner instead of leaving the
                        // click handler.
                        await RunGuardedAsync(async (id, ct) =>
                        {
                            // Order matters: the record is deleted, profile data is refreshed, and
                            // only then is the page reloaded, so the rebuilt list reflects both.
                            await _services.Account.DeleteStemSurveyAsync(id, rec.Id, ct);
                            await App.CurrentApp.RefreshProfileDataAsync();
                            // The whole privacy section is rebuilt, on a cleared pane, so the list
                            // reflects the deletion.
                            await LoadCategoryAsync();
                        });
                    })!;
                    // Puts the delete button in the auto-width second column, beside the label.
                    Grid.SetColumn(delBtn, 1);
                    row.Children.Add(delBtn);
                    surveyStack.Children.Add(row);
                }
            }
            else
            {
                // Shown only when the history loaded and held no records; a failed load shows
                // neither this nor any rows.
                surveyStack.Children.Add(NativeForms.Text(T("No saved STEM survey records yet.", "还没有保存过 STEM 测评记录。", "Aún no hay evaluaciones STEM guardadas."), "MetaText"));
            }
        }
        catch when (!token.IsCancellationRequested) { }
        // Added outside the try block, so the survey can be opened even when the history failed to
        // load.
        surveyStack.Children.Add(NativeForms.Button(T("Open STEM Profile Survey", "打开 STEM 画像测评", "Abrir encuesta STEM"), OpenDataPrivacyAsync));
        _detailPane.Children.Add(NativeForms.Card(
            T("STEM Profile Survey", "STEM 学习画像测评", "Perfil STEM"), surveyStack));
    }
}
