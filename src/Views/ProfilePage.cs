/*
 * Builds the profile editor: each render fetches the signed-in account's profile and lays out a
 * banner and avatar card, an identity card and an action row. Banner and avatar uploads or
 * removals are recorded in a local changes dictionary, and the banner focal point lives in two
 * captured variables. On save, both are merged with the form values through
 * ProfileChanges.Between, and only that difference is sent. The handle field runs a debounced
 * availability check using a page-level token source, which is cancelled on each edit and on
 * unload. Button actions run through _screen.RunAsync, which supplies an account id and a token.
 */
using System.Globalization;
using QualeRen.Windows.Controls;
using QualeRen.Windows.Helpers;
using QualeRen.Windows.Models;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage;

namespace QualeRen.Windows.Views;

[Bindable]
public sealed class ProfilePage : Page
{
    /// <summary>
    /// Services are read once from the running app when the page is constructed.
    /// </summary>
    private readonly AppServices _services = App.CurrentApp.Services;
    private readonly AccountScreen _screen;
    /// <summary>
    /// Token source of the latest pending handle check; it is replaced on every handle edit and is
    /// null when no check is pending.
    /// </summary>
    private CancellationTokenSource? _handleDebounce;

    public ProfilePage()
    {
        // RenderAsync is handed to the screen as its render callback, so all form state below is
        // rebuilt on each render.
        _screen = new AccountScreen(
            this, _services,
            T("Edit profile", "编辑资料", "Editar perfil"),
            T("Drag the banner directly to frame its focal point, crop your circular photo, and manage your public identity.",
              "直接拖动横幅定位焦点、裁剪圆形头像，并管理你的公开身份名片。",
              "Arrastra el banner para ajustar el foco, recorta tu foto circular y gestiona tu identidad pública."),
            RenderAsync,
            T("IDENTITY", "公开资料", "IDENTIDAD"),
            820);
        // Buttons take a Func<Task>, so synchronous actions like this one return a completed task.
        _screen.HeaderActions.Children.Add(NativeForms.Button(T("← Back", "← 返回", "← Volver"),
            () => { _services.Navigation.GoBack(); return Task.CompletedTask; }));

        // Cancelling here makes a pending Task.Delay or CheckHandleAsync stop, so no check result
        // arrives after the page leaves.
        Unloaded += (_, _) =>
        {
            _handleDebounce?.Cancel();
            _handleDebounce?.Dispose();
            _handleDebounce = null;
        };
    }

    /// <summary>
    /// Picks the English, Chinese or Spanish string from the language setting at the moment of the
    /// call, so labels reflect the language when they are built.
    /// </summary>
    private string T(string en, string zh, string es) => UiText.Pick(_services.Settings.Language, en, zh, es);

    private async Task RenderAsync(CancellationToken token)
    {
        // Without a signed-in account nothing is fetched or built.
        if (!_screen.RequireSignIn()) return;

        // The profile is reassigned after a successful save, so later closures such as the handle
        // check and View public profile read the saved values.
        var profile = await _services.Account.ProfileAsync(_screen.AccountId, token);
        // Pending media edits keyed "bannerMediaId" or "avatarMediaId": a media id means replace,
        // null means remove, and an absent key means untouched.
        var changes = new Dictionary<string, object?>();

        // ── Banner + avatar ────────────────────────────────────────────
        var focusX = profile.Banner?.X ?? 50;
        var focusY = profile.Banner?.Y ?? 50;
        var banner = new ProfileBannerView { Height = 176, EnableDragFocus = true };
        banner.SetDragHint(T("Drag to reposition focal point", "拖动横幅调整焦点位置", "Arrastra para mover el foco"));
        banner.Set(profile.Banner?.Url, focusX, focusY);
        var focusLabel = NativeForms.Text(T(
            $"Focal point: {Math.Round(focusX)}% × {Math.Round(focusY)}%",
            $"当前焦点：{Math.Round(focusX)}% × {Math.Round(focusY)}%",
            $"Foco: {Math.Round(focusX)}% × {Math.Round(focusY)}%"),
            "MetaText");
        // Dragging updates the captured focus that save sends; the label rounds it, so 33.6 × 71.2
        // shows as 34% × 71%.
        banner.FocusChanged += (_, pt) =>
        {
            focusX = pt.X; focusY = pt.Y;
            focusLabel.Text = T($"Focal point: {Math.Round(focusX)}% × {Math.Round(focusY)}%",
                $"当前焦点：{Math.Round(focusX)}% × {Math.Round(focusY)}%",
                $"Foco: {Math.Round(focusX)}% × {Math.Round(focusY)}%");
        };

        // The image is uploaded at once, but the profile only points to it after Save; a cancelled
        // picker returns null and changes nothing.
        var uploadBanner = new Func<Task>(async () => await _screen.RunAsync(async (account, ct) =>
        {
            var bytes = await ProfileImage.PickAsync(banner: true, ct);
            // The account is re-checked after the picker's await, before any upload is made with
            // it.
            _services.Account.RequireAccount(account, ct);
            if (bytes is null) return;
            var media = await _services.Account.UploadImageAsync(account, bytes, "image/jpeg", ct);
            changes["bannerMediaId"] = media.Id;
            // A new banner restarts at the centre focus, so the old focal point is not applied to
            // a different image.
            focusX = 50; focusY = 50;
            banner.Set(UriPolicy.MediaUri(media.Id)!.AbsoluteUri, 50, 50);
            focusLabel.Text = T("Focal point: 50% × 50%", "当前焦点：50% × 50%", "Foco: 50% × 50%");
            _screen.Status(T("Banner uploaded. Drag to frame and click Save profile.",
                "横幅已上传，拖动调整构图后点击保存资料。", "Banner subido. Arrastra para encuadrar y guarda."));
        }));

        var avatar = new PersonPicture
        {
            Width = 78, Height = 78,
            DisplayName = profile.Name,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        // When ProfileImageUri yields null, no picture is set and PersonPicture falls back to the
        // display name.
        var avatarUri = UriPolicy.ProfileImageUri(profile.AvatarUrl);
        if (avatarUri != null) avatar.ProfilePicture = new BitmapImage(avatarUri);

        var uploadAvatar = new Func<Task>(async () => await _screen.RunAsync(async (account, ct) =>
        {
            // The cropping picker receives this page and the current language.
            var bytes = await ProfileImage.PickCroppedAvatarAsync(this, _services.Settings.Language, ct);
            _services.Account.RequireAccount(account, ct);
            if (bytes is null) return;
            var media = await _services.Account.UploadImageAsync(account, bytes, "image/jpeg", ct);
            changes["avatarMediaId"] = media.Id;
            avatar.ProfilePicture = new BitmapImage(UriPolicy.MediaUri(media.Id)!);
            _screen.Status(T("Cropped photo ready. Click Save profile to publish.",
                "裁剪后的头像已就绪，点击保存资料生效。", "Foto recortada lista. Pulsa Guardar perfil."));
        }));

        var removeBanner = new Func<Task>(() =>
        {
            // Null is stored rather than the key removed, so save knows to clear the banner
            // instead of leaving it unchanged.
            changes["bannerMediaId"] = null;
            focusX = 50; focusY = 50;
            banner.Set(null, 50, 50);
            return Task.CompletedTask;
        });
        var removeAvatar = new Func<Task>(() =>
        {
            changes["avatarMediaId"] = null;
            avatar.ProfilePicture = null;
            return Task.CompletedTask;
        });

        _screen.Body.Children.Add(NativeForms.Card(T("Banner & Avatar", "个人横幅与圆形头像", "Banner y foto de perfil"),
            new Border { CornerRadius = new CornerRadius(14), Child = banner },
            focusLabel,
            NativeForms.Row(
                NativeForms.Button(T("Upload banner", "上传横幅", "Subir banner"), uploadBanner),
                NativeForms.Button(T("Center focus", "居中焦点", "Centrar foco"), () =>
                {
                    // Centring changes only the focus values and the view; it does not touch
                    // changes, because the focus reaches the server through the ProfileDraft.
                    focusX = 50; focusY = 50;
                    banner.Focus(50, 50);
                    focusLabel.Text = T("Focal point: 50% × 50%", "当前焦点：50% × 50%", "Foco: 50% × 50%");
                    return Task.CompletedTask;
                }),
                NativeForms.Button(T("Remove banner", "移除横幅", "Quitar banner"), removeBanner)),
            NativeForms.Hairline(),
            NativeForms.Row(avatar, NativeForms.Stack(
                NativeForms.Row(
                    NativeForms.Button(T("Choose & crop photo", "选择并裁剪头像", "Elegir y recortar foto"), uploadAvatar, primary: true),
                    NativeForms.Button(T("Remove photo", "移除头像", "Quitar foto"), removeAvatar)),
                NativeForms.Text(T("Supports JPEG, PNG, WebP and GIF with interactive circular zoom.",
                    "支持 JPEG、PNG、WebP 与 GIF 交互式圆形缩放裁剪。",
                    "Admite JPEG, PNG, WebP y GIF con recorte circular interactivo."),
                    "MetaText")))));

        // ── Identity & demographics ────────────────────────────────────
        var name = NativeForms.Field(T("Display name", "昵称", "Nombre visible"), profile.Name, maxLength: 32);
        var handle = NativeForms.Field(T("User ID (@handle)", "用户 ID（@handle）", "Identificador (@usuario)"),
            profile.Handle ?? "", maxLength: 40, placeholder: "@handle");
        // Hidden until a check for a changed handle returns.
        var handleStatus = NativeForms.Text("", "MetaText");
        handleStatus.Visibility = Visibility.Collapsed;
        handle.TextChanged += async (_, _) =>
        {
            // Every edit first cancels the previous check, so at most one check can still update
            // the status line.
            _handleDebounce?.Cancel();
            _handleDebounce?.Dispose();
            _handleDebounce = null;
            // Normalises input, so "  @Alice" becomes "Alice"; a value equal to the current handle
            // ignoring case, such as "@ALICE" for "alice", hides the status without a request.
            var value = handle.Text.Trim().TrimStart('@');
            if (value.Length == 0 || string.Equals(value, profile.Handle, StringComparison.OrdinalIgnoreCase))
            {
                handleStatus.Visibility = Visibility.Collapsed;
                return;
            }
            var cts = new CancellationTokenSource();
            _handleDebounce = cts;
            try
            {
                // 300 ms debounce: another edit within that window cancels the delay, which throws
                // and is swallowed below.
                await Task.Delay(300, cts.Token);
                var result = await _services.Auth.CheckHandleAsync(value, cts.Token);
                // Drops a result that arrives after a newer edit cancelled this source.
                if (!cts.IsCancellationRequested && result != null)
                {
                    handleStatus.Visibility = Visibility.Visible;
                    handleStatus.Text = result.Available
                        ? $"@{result.Handle} · {T("Available", "可使用", "Disponible")}"
                        : result.Message ?? T("Unavailable", "已被占用或格式不符", "No disponible");
                    handleStatus.Foreground = Brushes.Resource(result.Available ? "SuccessBrush" : "DangerBrush");
                }
            }
            // A failed check, like a cancelled one, leaves the status line as it was.
            catch { }
        };
        // Dates run from 1900 to 13 years before the moment of rendering; MaxDate is not refreshed
        // while the page stays open.
        var birth = new CalendarDatePicker { Header = T("Date of birth (optional)", "出生日期（选填）", "Fecha de nacimiento (opcional)"),
            MinDate = new DateTimeOffset(1900, 1, 1, 0, 0, 0, TimeSpan.Zero), MaxDate = DateTimeOffset.Now.AddYears(-13),
            HorizontalAlignment = HorizontalAlignment.Stretch };
        // A missing or unparseable stored date leaves the picker empty.
        if (DateTimeOffset.TryParse(profile.BirthDate, out var parsedBirth)) birth.Date = parsedBirth;
        var region = NativeForms.Field(T("Region", "地区", "Región"), profile.Region ?? "", maxLength: 40);
        // Each option's tag holds the value sent on save; the empty tag means not set.
        var gender = Options(T("Gender", "性别", "Género"), profile.Gender,
            ("", T("Not set", "未填写", "Sin especificar")),
            ("male", T("Male", "男", "Hombre")),
            ("female", T("Female", "女", "Mujer")),
            ("other", T("Other", "其他", "Otro")),
            ("secret", T("Private", "不公开", "Privado")));
        var education = Options(T("Education", "学历", "Educación"), profile.Education,
            ("", T("Not set", "未填写", "Sin especificar")),
            ("highschool", T("High school or below", "高中及以下", "Secundaria o inferior")),
            ("college", T("Associate / College", "大专", "Técnico superior")),
            ("bachelor", T("Bachelor's degree", "本科", "Grado universitario")),
            ("master", T("Master's degree", "硕士", "Máster")),
            ("doctor", T("Doctorate", "博士", "Doctorado")),
            ("other", T("Other", "其他", "Otro")));
        // A 2 × 2 layout: gender and education on the top row, region and birth date below.
        var gridFields = new Grid { ColumnSpacing = 14, RowSpacing = 12 };
        gridFields.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        gridFields.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        gridFields.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        gridFields.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetRow(gender, 0); Grid.SetColumn(gender, 0);
        Grid.SetRow(education, 0); Grid.SetColumn(education, 1);
        Grid.SetRow(region, 1); Grid.SetColumn(region, 0);
        var birthPanel = NativeForms.Stack(birth,
            NativeForms.Button(T("Clear date", "清除日期", "Borrar fecha"), () => { birth.Date = null!; return Task.CompletedTask; }));
        Grid.SetRow(birthPanel, 1); Grid.SetColumn(birthPanel, 1);
        gridFields.Children.Add(gender); gridFields.Children.Add(education);
        gridFields.Children.Add(region); gridFields.Children.Add(birthPanel);

        _screen.Body.Children.Add(NativeForms.Card(T("About You", "基本信息", "Sobre ti"),
            NativeForms.Row(NativeForms.Pill($"UID {profile.Uid}", false, true),
                profile.Verified ? NativeForms.Pill(profile.Verification ?? "✓", true, false)
                                 : NativeForms.Pill(T("Standard account", "普通账号", "Cuenta estándar"), false, false)),
            name, handle, handleStatus, gridFields));

        // Builds a draft from the current control values, with the date as invariant yyyy-MM-dd
        // and combo tags as strings. It then asks ProfileChanges.Between for the difference from
        // the last loaded profile plus the pending media edits.
        Func<string, CancellationToken, Task> save = async (account, ct) =>
        {
            var values = new ProfileDraft(
                name.Text, handle.Text, birth.Date?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                (gender.SelectedItem as ComboBoxItem)?.Tag as string, region.Text,
                (education.SelectedItem as ComboBoxItem)?.Tag as string, focusX, focusY);
            var body = ProfileChanges.Between(profile, values, changes);
            // Nothing differs, so no request is made.
            if (body.Count == 0)
            {
                _screen.Status(T("No changes to save.", "没有需要保存的改动。", "No hay cambios para guardar."));
                return;
            }
            // The length rule applies only when the name is part of the change, and the throw
            // leaves save before any request is sent.
            if (body.ContainsKey("name") && name.Text.Trim().Length < 2)
                throw new ArgumentException(T("Display name needs at least 2 characters.",
                    "昵称至少需要 2 个字符。", "El nombre requiere al menos 2 caracteres."));
            var saved = await _services.Account.SaveProfileAsync(account, body, ct);
            // Replacing the profile and clearing changes makes the next diff start from the
            // server's state.
            profile = saved;
            changes.Clear();
            // Setting handle.Text fires TextChanged, but the value now equals profile.Handle, so
            // the status line is hidden rather than rechecked.
            name.Text = profile.Name; handle.Text = profile.Handle ?? ""; region.Text = profile.Region ?? "";
            birth.Date = DateTimeOffset.TryParse(profile.BirthDate, out var b) ? b : null!;
            Select(gender, profile.Gender);
            Select(education, profile.Education);
            focusX = profile.Banner?.X ?? 50; focusY = profile.Banner?.Y ?? 50;
            banner.Set(profile.Banner?.Url, focusX, focusY);
            avatar.DisplayName = profile.Name;
            avatar.ProfilePicture = UriPolicy.ProfileImageUri(profile.AvatarUrl) is { } u ? new BitmapImage(u) : null!;
            // Auth is refreshed with force, then the account is checked again before the success
            // message is shown.
            await _services.Auth.RefreshAsync(force: true);
            _services.Account.RequireAccount(account, ct);
            _screen.Status(T("Profile saved.", "资料已保存。", "Perfil guardado."));
        };
        _screen.Body.Children.Add(NativeForms.Row(
            NativeForms.Button(T("Save profile", "保存资料", "Guardar perfil"), () => _screen.RunAsync(save), primary: true),
            NativeForms.Button(T("View public profile", "查看公开主页", "Ver perfil público"), () =>
            {
                // Without a handle, there is no public profile to open and the button does
                // nothing.
                if (!string.IsNullOrWhiteSpace(profile.Handle))
                    _services.Navigation.OpenPublicProfile(profile.Handle);
                return Task.CompletedTask;
            }),
            NativeForms.Button(T("Apply for verification badge", "申请身份认证", "Solicitar verificación"),
                () => { _services.Navigation.OpenVerification(); return Task.CompletedTask; })));
    }

    /// <summary>
    /// Selects the item whose tag equals the value, with null treated as ""; when nothing matches,
    /// the selection becomes null.
    /// </summary>
    private static void Select(ComboBox box, string? value) =>
        box.SelectedItem = box.Items.OfType<ComboBoxItem>().FirstOrDefault(item => (item.Tag as string) == (value ?? ""));

    /// <summary>
    /// Builds a ComboBox from value and label pairs and preselects the matching value. An unknown
    /// stored value, such as "phd", selects nothing, and save then reads a null tag.
    /// </summary>
    private static ComboBox Options(string header, string? selected, params (string Value, string Label)[] choices)
    {
        var box = new ComboBox { Header = header, HorizontalAlignment = HorizontalAlignment.Stretch,
            CornerRadius = new CornerRadius(12) };
        foreach (var (value, label) in choices)
        {
            var item = new ComboBoxItem { Content = label, Tag = value };
            box.Items.Add(item);
            if (value == (selected ?? "")) box.SelectedItem = item;
        }
        return box;
    }
}
