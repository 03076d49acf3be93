/*
 * Account actions for the settings page: each handler calls the account service, then on success
 * clears the entered secrets or codes, refreshes the signed-in state where account data changed,
 * and shows a status message in the chosen language. Handlers taking an id and a cancellation
 * token are run through RunGuardedAsync, which invokes them with both; an exception from a service
 * call stops the handler before any later step.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using QualeRen.Windows.Controls;
using QualeRen.Windows.Helpers;
using QualeRen.Windows.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace QualeRen.Windows.Views;

public sealed partial class SettingsPage : Page
{
    private async Task SendVerifyCodeAsync(string id, CancellationToken ct)
    {
        await _services.Account.SendPasswordCodeAsync(id, ct);
        ShowStatus(T("Verification code sent.", "验证码已发送。", "Código enviado."));
    }

    private async Task ChangePasswordAsync(string id, CancellationToken ct)
    {
        // The match check runs before any service call, so a mismatch changes nothing on the
        // server.
        if (nextPass.Password != repeatPass.Password)
            throw new ArgumentException(T("The passwords do not match.", "两次输入的密码不一致。", "Las contraseñas no coinciden."));
        // Both passwords are read before the awaits because the server change and the message key
        // rewrap each need the old and new value.
        var current = currentPass.Password;
        var next = nextPass.Password;
        await _services.Account.ChangePasswordAsync(id, current, next, passCode.Text, ct);
        // Runs only after the server accepted the new password; if the rewrap throws, the fields
        // below are not cleared.
        await DmService.RewrapAccountKeyOnPasswordChangeAsync(_services.Api, id, current, next, ct);
        // The password and code fields are emptied only after both calls succeed, so a failure
        // leaves the typed values in place.
        currentPass.Password = "";
        nextPass.Password = "";
        repeatPass.Password = "";
        passCode.Text = "";
        await _services.Auth.RefreshAsync(true);
        ShowStatus(T("Password updated and message key synced.", "密码已更新，私信密钥已同步。", "Contraseña actualizada y clave sincronizada."));
    }

    private async Task SendDeleteCodeAsync(string id, CancellationToken ct)
    {
        await _services.Account.SendDeleteAccountCodeAsync(id, ct);
        // The second deletion step is shown only if sending the code did not throw.
        deleteStep2.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
        ShowStatus(T("Confirmation code sent to your email.", "注销确认码已发送至邮箱。", "Código de confirmación enviado."));
    }

    private async Task DeleteAccountAsync()
    {
        // The confirmation comes before RunGuardedAsync, so cancelling makes no network call.
        var confirmed = await NativeForms.ConfirmAsync(this,
            T("Delete account permanently?", "确认永久注销账号？", "¿Eliminar cuenta permanentemente?"),
            T("All posts, comments, encrypted messages and learning data will be permanently erased.", "所有帖子、评论、加密私信与学习数据将被永久清除，无法恢复。", "Todas tus publicaciones, mensajes y datos se borrarán de forma irreversible."),
            T("Delete", "永久注销", "Eliminar"), T("Cancel", "取消", "Cancelar"));
        if (!confirmed) return;
        await RunGuardedAsync(async (id, ct) =>
        {
            await _services.Account.ConfirmDeleteAccountAsync(id, deleteCodeBox.Text, ct);
            // Reached only when the server accepted the code: the local session is dropped and the
            // user is marked signed out before navigating away.
            _services.Api.ClearSession(); _services.Auth.MarkSignedOut(); _services.Navigation.ShowForum();
        });
    }

    private async Task SendEmailVerificationCodeAsync(string id, CancellationToken ct)
    {
        await _services.Account.SendEmailVerificationCodeAsync(id, ct);
        ShowStatus(T("Verification code sent to your email.", "验证码已发送至邮箱。", "Código enviado a tu correo."));
    }

    private Task VerifyEmailGuardedAsync() => RunGuardedAsync(VerifyEmailAsync);

    private async Task VerifyEmailAsync(string id, CancellationToken ct)
    {
        await _services.Account.VerifyEmailCodeAsync(id, verifyCodeBox.Text, ct);
        await _services.Auth.RefreshAsync(true);
        // The category is reloaded after the refresh so it is drawn from the updated account.
        await LoadCategoryAsync();
        ShowStatus(T("Email verified.", "邮箱验证成功。", "Correo verificado."));
    }

    private Task ChangeEmailGuardedAsync() => RunGuardedAsync(ChangeEmailAsync);

    private async Task ChangeEmailAsync(string id, CancellationToken ct)
    {
        await _services.Account.ChangeEmailAsync(id, emailPassBox.Password, newEmailBox.Text, ct);
        // Only the password is cleared; the new email stays in its box.
        emailPassBox.Password = "";
        await _services.Auth.RefreshAsync(true);
        await LoadCategoryAsync();
        ShowStatus(T("Account email updated.", "账号邮箱已更新。", "Correo actualizado."));
    }

/// <summary>
/// Thin pass-throughs with no status message; the caller supplies the id and token.
/// </summary>
private Task SetPrivacyAsync(string id, bool val, CancellationToken ct)
    => _services.Account.SetPrivacyAsync(id, val, ct);

private Task SetLocaleAsync(string id, string preservedLocale, bool val, CancellationToken ct)
    => _services.Account.SetLocaleAsync(id, preservedLocale, val, ct);

private Task ClearRecommendationHistoryAsync() => RunGuardedAsync(ClearRecommendationHistoryCoreAsync);

private async Task ClearRecommendationHistoryCoreAsync(string id, CancellationToken ct)
{
    // Clearing history is sent as the personalization flag "clearHistory" set to true.
    await _services.Account.SetPersonalizationAsync(id, "clearHistory", true, ct);
    ShowStatus(T("Recommendation history cleared.", "推荐历史已清除。", "Historial borrado."));
}

private async Task SubmitAppealAsync(string id, CancellationToken ct)
{
    // The reason is cleared only after the appeal is accepted.
    await _services.Account.SubmitAppealAsync(id, user.Uid, appealReason.Text, ct);
    appealReason.Text = "";
    ShowStatus(T("Appeal submitted for review.", "申诉已提交，等待复核。", "Apelación enviada para revisión."));
}

private async Task OpenDataPrivacyAsync()
{
    // Builds the site address for the current language and opens it outside the app.
    var url = UriPolicy.SiteUri("/stem-profile-survey", _services.Settings.Language);
    await global::Windows.System.Launcher.LaunchUriAsync(url);
}
}
