/*
 * Adds learning-record backup to the settings page through the system file pickers, and builds the
 * account security view. ExportLearning and ImportLearning each pick a file and move JSON between
 * it and _services.Learning. They report the outcome, or any exception's message, through
 * ShowStatus. RenderVerification checks sign-in, reads the cached user plus an optional server
 * profile and subscription, then appends cards and expanders to _detailPane for email, password,
 * identity badge, moderation appeal and account deletion. It keeps its input controls in page
 * fields rather than locals, so they stay reachable after it returns.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using QualeRen.Windows.Controls;
using QualeRen.Windows.Models;

namespace QualeRen.Windows.Views;

public sealed partial class SettingsPage : Page
{
    private async Task ExportLearning()
    {
        try
        {
            // The JSON is built before the picker opens, so a failure here shows as an error
            // status without any dialog appearing.
            var json = _services.Learning.ExportJson();
            var picker = new global::Windows.Storage.Pickers.FileSavePicker
            {
                SuggestedStartLocation = global::Windows.Storage.Pickers.PickerLocationId.DocumentsLibrary,
                SuggestedFileName = "QualeRen-Learning-" + DateTime.UtcNow.ToString("yyyy-MM-dd")
            };
            picker.FileTypeChoices.Add("JSON", new List<string>{ ".json" });
            // Desktop WinUI pickers must be tied to an owner window handle before they are shown;
            // here that is the app shell's window.
            WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(App.CurrentApp.Shell));
            var file = await picker.PickSaveFileAsync();
            // A null file means the user cancelled, so nothing is written and no status is shown.
            if (file is not null)
            {
                await global::Windows.Storage.FileIO.WriteTextAsync(file, json);
                ShowStatus(T("Learning records exported.", "学习记录已导出。", "Registros exportados."), false);
            }
        }
        catch (Exception error)
        {
            // Exceptions from the export, the picker or the write all end here and are shown only
            // by their message text.
            ShowStatus(error.Message, true);
        }
    }

    private async Task ImportLearning()
    {
        try
        {
            var picker = new global::Windows.Storage.Pickers.FileOpenPicker
            {
                SuggestedStartLocation = global::Windows.Storage.Pickers.PickerLocationId.DocumentsLibrary
            };
            picker.FileTypeFilter.Add(".json");
            WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(App.CurrentApp.Shell));
            // As with export, a cancelled picker returns null and the import is skipped silently.
            var file = await picker.PickSingleFileAsync();
            if (file is not null)
            {
                var json = await global::Windows.Storage.FileIO.ReadTextAsync(file);
                // The count shown to the user is whatever the learning service reports as
                // imported.
                var count = await _services.Learning.ImportJsonAsync(json);
                ShowStatus(T($"Imported {count} learning records.", $"已导入 {count} 条学习记录。", $"Se importaron {count} registros."), false);
            }
        }
        catch (Exception error)
        {
            ShowStatus(error.Message, true);
        }
    }

    private async Task RenderVerification(CancellationToken token)
    {
        // When a sign-in prompt is added the method returns before rendering anything else, and
        // the non-null assertion on CurrentUser below relies on that early return.
        if (AddSignInPromptIfNeeded()) return;
        // The account id is captured once, so every awaited call below uses the same account.
        var accountId = _accountId;
        user = _services.Auth.CurrentUser!;
        ProfileDto? profile = null;
        // A failed profile fetch is swallowed on purpose, unless this load was cancelled; the page
        // still renders from the cached user.
        try
        {
            profile = await _services.Account.ProfileAsync(accountId, token);
        }
        catch when (!token.IsCancellationRequested)
        {
        }

        // The server profile wins, then the cached user, then false. For example, a failed profile
        // fetch leaves profile null and the cached user's flag decides.
        var verified = profile?.EmailVerified ?? user?.EmailVerified ?? false;
        var pill = NativeForms.Pill(verified ? T("Verified", "已验证", "Verificado") : T("Unverified", "未验证", "Sin verificar"), verified, false);
        var emailInfo = NativeForms.Row(NativeForms.Text(user!.Email, "BodyText"), pill);
        var stack = NativeForms.Stack(emailInfo);
        // The code field and the send and verify buttons appear only for unverified addresses.
        if (!verified)
        {
            verifyCodeBox = NativeForms.Field(T("6-digit email verification code", "6 位邮箱验证码", "Código de 6 dígitos"), "", 6, "");
            stack.Children.Add(NativeForms.Row(
                NativeForms.Button(T("Send verification code", "发送验证码", "Enviar código"), () => RunGuardedAsync(SendEmailVerificationCodeAsync)),
                NativeForms.Button(T("Verify email", "确认验证", "Verificar correo"), VerifyEmailGuardedAsync, true, false)
            ));
            stack.Children.Add(verifyCodeBox);
        }
        // Comparing with false makes an unknown (null) password state behave like having a
        // password; only an explicit false hides the email change.
        if (user.HasPassword != false)
        {
            newEmailBox = NativeForms.Field(T("Change email address", "更换绑定邮箱", "Cambiar correo electrónico"), "", 254, user.Email);
            emailPassBox = new PasswordBox { Header = T("Current password", "当前密码", "Contraseña actual"), MaxLength = 128, Style = NativeForms.Style("FieldPasswordStyle") };
            var changeExpander = new Expander { Header = T("Update email address", "修改邮箱地址", "Actualizar dirección de correo"), HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch, Content = NativeForms.Stack(newEmailBox, emailPassBox, NativeForms.Button(T("Save email", "保存新邮箱", "Guardar correo"), ChangeEmailGuardedAsync, true, false)) };
            stack.Children.Add(changeExpander);
        }
        try
        {
            // If this call fails and the load was not cancelled, the toggle is simply left out. On
            // cancellation the exception propagates and no cards are added.
            var subscription = await _services.Account.EmailSubscriptionAsync(accountId, token);
            // A missing code is sent as an empty string.
            stack.Children.Add(AccountToggle(T("Receive QualeRen announcements by email", "接收 QualeRen 邮件公告", "Recibir anuncios de QualeRen por correo"), subscription.Subscribed, async (code, value, ct) => await _services.Account.SetEmailSubscriptionAsync(code ?? "", value, ct)));
        }
        catch when (!token.IsCancellationRequested)
        {
        }
        // The email card goes in only after both awaits finish, so it is the first card this
        // method adds to the pane.
        _detailPane.Children.Add(NativeForms.Card(T("Email & Verification", "邮箱与验证", "Correo y verificación"), stack));

        // The same null-as-true rule decides whether the password card asks for the current
        // password or an emailed code.
        var hasPassword = user.HasPassword != false;
        currentPass = new PasswordBox { Header = T("Current password", "当前密码", "Contraseña actual"), MaxLength = 128, Style = NativeForms.Style("FieldPasswordStyle") };
        passCode = NativeForms.Field(T("Email verification code", "邮件验证码", "Código por correo"), "", 6, "");
        nextPass = new PasswordBox { Header = T("New password (8–128 characters)", "新密码（8–128 个字符）", "Nueva contraseña (8–128 caracteres)"), MaxLength = 128, Style = NativeForms.Style("FieldPasswordStyle") };
        repeatPass = new PasswordBox { Header = T("Repeat new password", "再次输入新密码", "Repetir nueva contraseña"), MaxLength = 128, Style = NativeForms.Style("FieldPasswordStyle") };
        var passStack = NativeForms.Stack(NativeForms.Text(T("Changing your password signs out other sessions and automatically re-wraps your account-mode encrypted message key.", "修改密码会退出其他登录设备，并自动重新封装账号模式的私信加密密钥。", "Cambiar la contraseña cierra otras sesiones y vuelve a proteger automáticamente tu clave de mensajes."), "BodyMutedText"));
        // With a password, the current one authorises the change. Without one, the user sends an
        // email code and enters it instead.
        if (hasPassword) passStack.Children.Add(currentPass);
        else { passStack.Children.Add(NativeForms.Button(T("Send email code to set password", "发送验证码以设置密码", "Enviar código para crear contraseña"), () => RunGuardedAsync(SendVerifyCodeAsync))); passStack.Children.Add(passCode); }
        passStack.Children.Add(nextPass);
        passStack.Children.Add(repeatPass);
        passStack.Children.Add(NativeForms.Button(hasPassword ? T("Update password", "更新密码", "Actualizar contraseña") : T("Set password", "设置密码", "Crear contraseña"), () => RunGuardedAsync(ChangePasswordAsync), true, false));
        _detailPane.Children.Add(NativeForms.Card(T("Password", "密码管理", "Contraseña"), passStack));

        // Only an explicit true for profile.Verified shows the active badge text; a null profile
        // falls into the application prompt.
        var badgeDetail = profile?.Verified != true ? T("Researchers, educators, creators and official organizations can apply for a verified identity badge.", "学者、教师、创作者与机构账号可申请身份认证徽章。", "Investigadores, docentes, creadores y organizaciones pueden solicitar la insignia verificada.") : T($"Verified badge active: {profile.Verification}", $"当前已认证：{profile.Verification}", $"Insignia verificada activa: {profile.Verification}");
        // The button checks sign-in again when clicked, because the session may end after
        // rendering; a signed-out user goes to login with a return to settings.
        _detailPane.Children.Add(NativeForms.Card(T("Identity Verification Badge", "身份认证申请", "Insignia de verificación"),
        [
            NativeForms.Text(badgeDetail, "BodyMutedText"),
            NativeForms.Button(T("Open verification application", "填写认证申请", "Solicitar verificación"), async () => { if (_services.Auth.CurrentUser is null) { await App.CurrentApp.Shell.NavigateAsync("/login?return=/settings"); return; } _services.Navigation.OpenVerification(); })
        ]));

        // MaxLength enforces the 2,000 upper bound from the header; the 10-character minimum is
        // not checked by this control.
        appealReason = new TextBox { Header = T("Appeal reason (10–2,000 characters)", "申诉说明（10–2000 字）", "Motivo de apelación (10–2000 caracteres)"), AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 84, MaxLength = 2000, Style = NativeForms.Style("FieldBoxStyle") };
        var appealExpander = new Expander
        {
            Header = T("Moderation appeal", "处罚申诉", "Apelación de moderación"),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Content = NativeForms.Stack(
                NativeForms.Text(T($"Submit an appeal for UID {user.Uid} if your account received a moderation penalty.", $"如果账号（UID {user.Uid}）收到社区处罚，可在此提交复核申诉。", $"Envía una apelación para UID {user.Uid} si tu cuenta recibió una sanción."), "BodyMutedText"),
                appealReason,
                NativeForms.Button(T("Submit appeal", "提交申诉", "Enviar apelación"), () => RunGuardedAsync(SubmitAppealAsync))
            )
        };
        _detailPane.Children.Add(appealExpander);

        deleteCodeBox = NativeForms.Field(T("6-digit deletion confirmation code", "6 位注销确认验证码", "Código de confirmación de 6 dígitos"), "", 6, "");
        // The second deletion step starts collapsed, so the code box and the final button stay
        // hidden until it is made visible.
        deleteStep2 = new StackPanel { Spacing = 10, Visibility = Visibility.Collapsed };
        deleteStep2.Children.Add(deleteCodeBox);
        // DeleteAccountAsync asks once more before sending the code.
        deleteStep2.Children.Add(NativeForms.Button(T("Permanently delete my account", "确认永久注销账号", "Eliminar mi cuenta permanentemente"), DeleteAccountAsync, false, danger: true));
        // The send-code button comes before the collapsed step, which puts requesting a code ahead
        // of confirming the deletion.
        var deleteExpander = new Expander
        {
            Header = T("Delete account", "注销账号", "Eliminar cuenta"),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Content = NativeForms.Stack(
                NativeForms.Text(T("Account deletion requires a 6-digit email confirmation code. Once confirmed, your data cannot be recovered.", "注销账号需通过邮箱 6 位验证码确认；执行后数据不可恢复。", "La eliminación requiere un código de 6 dígitos enviado a tu correo y es irreversible."), "BodyMutedText"),
                NativeForms.Button(T("Send deletion confirmation code", "发送注销验证码", "Enviar código de confirmación"), () => RunGuardedAsync(SendDeleteCodeAsync), false, danger: true),
                deleteStep2
            )
        };
        // The deletion expander is the last element added to the pane.
        _detailPane.Children.Add(deleteExpander);
    }
}
