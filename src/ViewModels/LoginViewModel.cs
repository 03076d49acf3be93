/*
 * Backs the sign-in and sign-up screens: each action validates locally, holds IsBusy around the
 * auth service call, and turns failures into Error text instead of throwing. After a password
 * sign-in or a completed registration, the direct-message key is synced with the password through
 * DmService. Registration is split into sending a code, verifying it and creating the account; the
 * view model keeps no state between these steps. Google sign-in is split into a start call and a
 * poll call that the caller repeats.
 */
using QualeRen.Windows.Helpers;
using QualeRen.Windows.Models;
using QualeRen.Windows.Services;
using System.Net;

namespace QualeRen.Windows.ViewModels;

public sealed class LoginViewModel : ObservableObject
{
    private readonly AppServices _services;
    private bool _busy;
    private string _error = "";

    public LoginViewModel(AppServices services)
    {
        _services = services;
        L = new UiText(services.Settings.Language);
    }

    public UiText L { get; }
    public bool IsBusy { get => _busy; private set => Set(ref _busy, value); }
    /// <summary>
    /// Unlike the other properties, Error has a public setter, so the view can set or clear it.
    /// </summary>
    public string Error { get => _error; set => Set(ref _error, value); }

    public async Task<LoginResult?> SignInAsync(
        string email,
        string password,
        string? deviceCode = null,
        CancellationToken cancellationToken = default)
    {
        Error = "";
        // Email must be non-blank and password non-empty; the error text is just the two field
        // labels joined by " / ".
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrEmpty(password))
        {
            Error = L.EmailLabel + " / " + L.PasswordLabel;
            return null;
        }
        IsBusy = true;
        try
        {
            // Only the email is trimmed; the password is sent as typed.
            var result = await _services.Auth.LoginAsync(
                email.Trim(), password, deviceCode, cancellationToken);
            // The key sync runs only for the SignedIn outcome and only when a current user id
            // exists; other outcomes go back to the caller untouched.
            if (result.Outcome == LoginOutcome.SignedIn)
            {
                var userId = _services.Auth.CurrentUser?.Id;
                if (userId is not null)
                    await DmService.SyncAccountKeyWithPasswordAsync(
                        _services.Api, userId, password, cancellationToken);
            }
            return result;
        }
        catch (ApiException ex)
        {
            Error = ex.StatusCode == HttpStatusCode.Unauthorized
                ? L.LoginFailed
                : ex.Message;
            return null;
        }
        catch (Exception)
        {
            Error = L.LoginFailed;
            return null;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Checks whether a handle is available. Returns null on network error.</summary>
    public async Task<HandleCheckResponse?> CheckHandleAsync(
        string handle,
        CancellationToken cancellationToken = default)
    {
        // Every exception type is caught, not only network errors, and each one yields null.
        try
        {
            return await _services.Auth.CheckHandleAsync(handle, cancellationToken);
        }
        catch
        {
            return null; // network error: don't block user
        }
    }

    /// <summary>Send email verification code for registration. Returns true on success.</summary>
    public async Task<bool> SendRegisterCodeAsync(
        string email, string name, string handle,
        CancellationToken cancellationToken = default)
    {
        Error = "";
        // Checks run in order and stop at the first failure: trimmed name of at least 2
        // characters, handle of at least 2 after trimming and dropping leading '@' (so "@a"
        // fails), and a non-blank email containing '@'. The values are then sent untrimmed.
        if (name.Trim().Length < 2)
        {
            Error = L.T(
                "Enter a display name of 2–32 characters.",
                "请输入 2–32 个字符的昵称。",
                "Introduce un nombre de 2 a 32 caracteres.");
            return false;
        }
        if (handle.Trim().TrimStart('@').Length < 2)
        {
            Error = L.T(
                "Choose a user ID (@handle).",
                "请填写用户 ID（@handle）。",
                "Elige un identificador (@usuario).");
            return false;
        }
        if (string.IsNullOrWhiteSpace(email) || !email.Contains('@'))
        {
            Error = L.T(
                "Enter a valid email address.",
                "请输入有效的邮箱地址。",
                "Introduce un correo electrónico válido.");
            return false;
        }
        IsBusy = true;
        try
        {
            await _services.Auth.SendRegistrationCodeAsync(email, name, handle, cancellationToken);
            return true;
        }
        catch (ApiException ex)
        {
            Error = ex.Message;
            return false;
        }
        catch (Exception)
        {
            Error = L.Error;
            return false;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Verify email code only (no account creation). Returns true when code is valid.</summary>
    public async Task<bool> VerifyRegisterCodeAsync(
        string email, string code,
        CancellationToken cancellationToken = default)
    {
        Error = "";
        // The trimmed code must be exactly 6 characters, and the error shown is the
        // L.DeviceCodeLabel text; the untrimmed code is what gets sent.
        if (code.Trim().Length != 6)
        {
            Error = L.DeviceCodeLabel;
            return false;
        }
        IsBusy = true;
        try
        {
            await _services.Auth.VerifyRegistrationCodeAsync(email, code, cancellationToken);
            return true;
        }
        catch (ApiException ex)
        {
            Error = ex.Message;
            return false;
        }
        catch (Exception)
        {
            Error = L.Error;
            return false;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Create account with handle and extended profile fields.</summary>
    public async Task<bool> CompleteRegistrationAsync(
        string email,
        string password,
        string confirmPassword,
        string name,
        string handle,
        string code,
        string birthDate,
        string gender,
        bool foldEarlier,
        bool enablePersonalization,
        CancellationToken cancellationToken = default)
    {
        Error = "";
        // The pattern also rejects null, and both 8 and 128 are accepted; the confirmation must
        // then match exactly, case and spacing included.
        if (password is not { Length: >= 8 and <= 128 })
        {
            Error = L.T(
                "The password must be 8–128 characters.",
                "密码需要包含 8–128 个字符。",
                "La contraseña debe tener entre 8 y 128 caracteres.");
            return false;
        }
        if (password != confirmPassword)
        {
            Error = L.T(
                "The passwords do not match.",
                "两次输入的密码不一致。",
                "Las contraseñas no coinciden.");
            return false;
        }
        IsBusy = true;
        try
        {
            // The returned user's id feeds the key sync; if the sync throws, the account already
            // exists but the method returns false with Error set.
            var user = await _services.Auth.RegisterAsync(
                email, password, name, handle, code,
                birthDate, gender, foldEarlier, enablePersonalization,
                cancellationToken);
            // 注册后把本地身份密钥同步为当前账户。
            await DmService.SyncAccountKeyWithPasswordAsync(
                _services.Api, user.Id, password, cancellationToken);
            return true;
        }
        catch (ApiException ex)
        {
            Error = ex.Message;
            return false;
        }
        catch (Exception)
        {
            Error = L.Error;
            return false;
        }
        finally
        {
            IsBusy = false;
        }
    }

    public async Task<GoogleSignInRequest?> StartGoogleAsync(
        CancellationToken cancellationToken = default)
    {
        Error = "";
        IsBusy = true;
        try
        {
            // No catch here: exceptions reach the caller, and the finally only clears IsBusy.
            return await _services.Auth.StartGoogleAsync(cancellationToken);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Passes straight through without touching IsBusy or Error, so repeated polling leaves the
    /// busy state alone.
    /// </summary>
    public Task<GooglePollState> PollGoogleAsync(
        GoogleSignInRequest request,
        CancellationToken cancellationToken = default) =>
        _services.Auth.PollGoogleAsync(request, cancellationToken);
}
