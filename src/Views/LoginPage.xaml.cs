/*
 * Code-behind for a WinUI page that handles both signing in and signing up, switching between two
 * root panels with a mode flag. Sign-in sends email and password through the view model. A
 * NewDevice outcome swaps in a device-code panel, and the saved credentials are sent again
 * together with the code. Sign-up moves through three step panels: send an email code, verify it,
 * then submit the password and profile, with a debounced check on the handle. Google sign-in opens
 * a browser and polls until the request is ready or expires. Every successful path refreshes the
 * shell chrome and returns to where login was requested, and leaving the page cancels pending
 * polling and handle checks.
 */
using QualeRen.Windows.Helpers;
using QualeRen.Windows.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using System;
using System.Threading;
using System.Threading.Tasks;
using Windows.System;

namespace QualeRen.Windows.Views;

public sealed partial class LoginPage : Page
{
    private readonly LoginViewModel _viewModel;
    /// <summary>
    /// Stops the running Google poll loop. It is created after the browser launches and cancelled
    /// by the cancel button or on navigating away.
    /// </summary>
    private CancellationTokenSource? _googleCancel;
    /// <summary>
    /// Source for the newest handle check. Each keystroke cancels and replaces it, so only a result
    /// for the latest text is shown.
    /// </summary>
    private CancellationTokenSource? _handleDebounce;
    /// <summary>
    /// Set once the server asks for a device code. From then on the sign-in button does nothing,
    /// and only the verify button sends the saved credentials again.
    /// </summary>
    private bool _needsDeviceCode;
    /// <summary>
    /// Decides which root panel UpdateModeUi shows and which mode tab is highlighted.
    /// </summary>
    private bool _signUpMode;

    public LoginPage()
    {
        InitializeComponent();
        // Created before ConfigureLocalizedFields and UpdateModeUi run, since both read
        // _viewModel.L.
        _viewModel = new LoginViewModel(App.CurrentApp.Services);
        DataContext = _viewModel;
        ConfigureLocalizedFields();
        UpdateModeUi();
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // Only the string parameter "signup" opens the sign-up panel. Any other parameter, or
        // none, keeps the sign-in mode set by the constructor.
        if (e.Parameter is string mode && mode == "signup")
        {
            _signUpMode = true;
            UpdateModeUi();
        }
    }

    private void ConfigureLocalizedFields()
    {
        var ui = _viewModel.L;
        // Each label is passed to T as three language variants, always in the same order.
        RegNameBox.Header = ui.T("Display name", "昵称", "Nombre visible");
        RegHandleBox.Header = ui.T("User ID (@handle)", "用户 ID（@handle）", "Identificador (@usuario)");
        RegBirthPicker.Header = ui.T("Date of birth (optional, 13+)", "出生日期（选填，需满 13 岁）", "Fecha de nacimiento (opcional, 13+)");
        RegBirthPicker.MinDate = new DateTimeOffset(1900, 1, 1, 0, 0, 0, TimeSpan.Zero);
        // The latest date the picker allows is today minus 13 years, so under-13 dates cannot be
        // picked. The limit is computed once, when the page is built.
        RegBirthPicker.MaxDate = DateTimeOffset.Now.AddYears(-13);
        RegGenderBox.Header = ui.T("Gender (optional)", "性别（选填）", "Género (opcional)");
        // Tag carries the value that OnCompleteRegClick later reads. Content is only the label
        // shown to the user.
        foreach (var (value, label) in new[]
        {
            ("", ui.T("Prefer not to set", "暂不填写", "Sin especificar")),
            ("male", ui.T("Male", "男", "Hombre")),
            ("female", ui.T("Female", "女", "Mujer")),
            ("other", ui.T("Other", "其他", "Otro")),
            ("secret", ui.T("Private", "不公开", "Privado"))
        })
            RegGenderBox.Items.Add(new ComboBoxItem { Content = label, Tag = value });
        RegGenderBox.SelectedIndex = 0;
        RegFoldCheck.Content = ui.T("Fold earlier foundational lessons automatically", "自动折叠较早的基础课程", "Plegar lecciones básicas anteriores");
        RegPersonalizeCheck.Content = ui.T("Enable personalized recommendations (18+)", "开启学习活动与个性化推荐（需满 18 岁）", "Activar recomendaciones personalizadas (18+)");
        SendRegCodeBtn.Content = ui.T("Send verification code", "发送邮箱验证码", "Enviar código de verificación");
        VerifyRegCodeBtn.Content = ui.T("Verify code", "校验验证码", "Verificar código");
        ResendRegCodeBtn.Content = ui.T("Resend code", "重新发送", "Reenviar código");
        RegPasswordBox.Header = ui.T("New password (8–128 characters)", "设置密码（8–128 个字符）", "Contraseña (8–128 caracteres)");
        RegPasswordConfirmBox.Header = ui.T("Repeat password", "确认密码", "Repetir contraseña");
    }

    /// <summary>
    /// Recomputes the heading, panel visibility and tab styling from _signUpMode; the active tab
    /// gets CardBrush/InkBrush and the other gets TransparentBrush/MutedBrush. It also hides any
    /// error left over from the other mode.
    /// </summary>
    private void UpdateModeUi()
    {
        HeadingTitle.Text = _signUpMode ? _viewModel.L.SignUpTitle : _viewModel.L.LoginTitle;
        SignInRootPanel.Visibility = _signUpMode ? Visibility.Collapsed : Visibility.Visible;
        SignUpRootPanel.Visibility = _signUpMode ? Visibility.Visible : Visibility.Collapsed;
        ModeSignInBtn.Background = Brushes.Resource(_signUpMode ? "TransparentBrush" : "CardBrush");
        ModeSignInBtn.Foreground = Brushes.Resource(_signUpMode ? "MutedBrush" : "InkBrush");
        ModeSignUpBtn.Background = Brushes.Resource(_signUpMode ? "CardBrush" : "TransparentBrush");
        ModeSignUpBtn.Foreground = Brushes.Resource(_signUpMode ? "InkBrush" : "MutedBrush");
        HideError();
    }

    private void OnModeSignInClick(object sender, RoutedEventArgs e) { _signUpMode = false; UpdateModeUi(); }
    private void OnModeSignUpClick(object sender, RoutedEventArgs e) { _signUpMode = true; UpdateModeUi(); }

    private void OnRegBirthChanged(CalendarDatePicker sender, CalendarDatePickerDateChangedEventArgs args)
    {
        // Clearing the date disables and unchecks both options, because neither age gate can be
        // checked without a birth date.
        if (args.NewDate is not { } d)
        {
            RegFoldCheck.IsEnabled = false; RegFoldCheck.IsChecked = false;
            RegPersonalizeCheck.IsEnabled = false; RegPersonalizeCheck.IsChecked = false;
            return;
        }
        var now = DateTimeOffset.Now;
        // Counts whole years and subtracts one if this year's birthday has not come yet. For a
        // birthday on the 15th of a month, checked on the 14th of that month fourteen years later:
        // 14 - 1 = 13.
        int age = now.Year - d.Year; if (now.Month < d.Month || (now.Month == d.Month && now.Day < d.Day)) age--;
        // Folding needs age 14 or more and personalization 18 or more. An option that is not
        // allowed is also unchecked, so no earlier tick survives.
        bool eligibleFold = age >= 14;
        RegFoldCheck.IsEnabled = eligibleFold;
        if (!eligibleFold) RegFoldCheck.IsChecked = false;
        bool eligiblePersonalize = age >= 18;
        RegPersonalizeCheck.IsEnabled = eligiblePersonalize;
        if (!eligiblePersonalize) RegPersonalizeCheck.IsChecked = false;
    }

    private async void OnRegHandleChanged(object sender, TextChangedEventArgs e)
    {
        // Cancels any check still waiting or in flight, so an older result cannot overwrite a
        // newer one.
        _handleDebounce?.Cancel(); _handleDebounce?.Dispose(); _handleDebounce = null;
        var raw = RegHandleBox.Text.Trim().TrimStart('@');
        // Whitespace and leading '@' are stripped first. For example, "@a" leaves "a", which has
        // length 1, so the hint is hidden and no check is made.
        if (raw.Length < 2) { RegHandleHint.Visibility = Visibility.Collapsed; return; }
        var cts = new CancellationTokenSource(); _handleDebounce = cts;
        try
        {
            // Waits 320 ms. Typing again in that time cancels the token, and the catch below
            // swallows the resulting OperationCanceledException.
            await Task.Delay(320, cts.Token);
            var result = await _viewModel.CheckHandleAsync(raw, cts.Token);
            // Checks cancellation again after the await, because a newer keystroke may have
            // cancelled this source after the request finished. A null result leaves the hint as
            // it was.
            if (cts.IsCancellationRequested || result is null) return;
            RegHandleHint.Visibility = Visibility.Visible;
            // An available handle is shown in the form the server returned, in the success colour.
            // Otherwise the server's message, or a fallback, is shown in the danger colour.
            if (result.Available) { RegHandleHint.Text = "@" + result.Handle + " · " + _viewModel.L.T("Available", "可使用", "Disponible"); RegHandleHint.Foreground = Brushes.Resource("SuccessBrush"); }
            else { RegHandleHint.Text = result.Message ?? _viewModel.L.T("Unavailable", "不可用", "No disponible"); RegHandleHint.Foreground = Brushes.Resource("DangerBrush"); }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Sign-up step 1 sends a code for the given email, name and handle. Only on success does step
    /// 2 appear, showing the trimmed email.
    /// </summary>
    private async void OnSendRegCodeClick(object sender, RoutedEventArgs e)
    {
        SetBusy(true); HideError();
        var ok = await _viewModel.SendRegisterCodeAsync(RegEmailBox.Text, RegNameBox.Text, RegHandleBox.Text);
        SetBusy(false);
        if (!ok) { ShowError(_viewModel.Error); return; }
        SignUpStep1Panel.Visibility = Visibility.Collapsed; SignUpStep2Panel.Visibility = Visibility.Visible; SignUpStep3Panel.Visibility = Visibility.Collapsed;
        RegCodeBody.Text = _viewModel.L.T("Enter the 6-digit verification code sent to " + RegEmailBox.Text.Trim() + ".", "请输入发送至 " + RegEmailBox.Text.Trim() + " 的六位验证码。", "Introduce el código de 6 dígitos enviado a " + RegEmailBox.Text.Trim() + ".");
        RegCodeBox.Focus(FocusState.Programmatic);
    }

    /// <summary>
    /// Goes back so the step 1 fields can be edited and a code sent again from there.
    /// </summary>
    private void OnBackToStep1Click(object sender, RoutedEventArgs e)
    {
        HideError();
        SignUpStep1Panel.Visibility = Visibility.Visible; SignUpStep2Panel.Visibility = Visibility.Collapsed; SignUpStep3Panel.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Step 2: the password step is shown only after the code is accepted.
    /// </summary>
    private async void OnVerifyRegCodeClick(object sender, RoutedEventArgs e)
    {
        SetBusy(true); HideError();
        var ok = await _viewModel.VerifyRegisterCodeAsync(RegEmailBox.Text, RegCodeBox.Text);
        SetBusy(false);
        if (!ok) { ShowError(_viewModel.Error); return; }
        SignUpStep1Panel.Visibility = Visibility.Collapsed; SignUpStep2Panel.Visibility = Visibility.Collapsed; SignUpStep3Panel.Visibility = Visibility.Visible;
        RegPasswordBox.Focus(FocusState.Programmatic);
    }

    /// <summary>
    /// Step 3 sends every field, including the code verified in step 2, in a single call.
    /// </summary>
    private async void OnCompleteRegClick(object sender, RoutedEventArgs e)
    {
        SetBusy(true); HideError();
        // The birth date is formatted as invariant yyyy-MM-dd, or null when no date is picked.
        string? birth = RegBirthPicker.Date is { } d ? d.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) : null;
        // The Tag of the selected item, or null if no item is selected.
        string? gender = (RegGenderBox.SelectedItem as ComboBoxItem)?.Tag as string;
        // Each option is sent as true only when it is both enabled and checked, so the age gates
        // hold whatever the checkbox state.
        var ok = await _viewModel.CompleteRegistrationAsync(RegEmailBox.Text, RegPasswordBox.Password, RegPasswordConfirmBox.Password,
            RegNameBox.Text, RegHandleBox.Text, RegCodeBox.Text, birth, gender,
            RegFoldCheck.IsEnabled && (RegFoldCheck.IsChecked ?? false),
            RegPersonalizeCheck.IsEnabled && (RegPersonalizeCheck.IsChecked ?? false));
        SetBusy(false);
        if (!ok) { ShowError(_viewModel.Error); return; }
        App.CurrentApp.Shell.UpdateChrome();
        App.CurrentApp.Services.Navigation.ReturnAfterLogin();
    }

    /// <summary>
    /// Captured when sign-in is clicked, so the later device-code verify sends the same credentials
    /// even if the boxes have changed since.
    /// </summary>
    private string _email = "", _password = "";

    private async void OnSignInClick(object sender, RoutedEventArgs e)
    {
        // Once a device code is required, credentials are sent only through the verify button.
        if (_needsDeviceCode) return;
        _email = EmailBox.Text.Trim();
        _password = PasswordBox.Password;
        await SignInAsync();
    }

    private async void OnVerifyClick(object sender, RoutedEventArgs e)
    {
        // A blank code shows the device-code label as the error and makes no request.
        if (string.IsNullOrWhiteSpace(CodeBox.Text)) { ShowError(_viewModel.L.DeviceCodeLabel); return; }
        await SignInAsync(CodeBox.Text.Trim());
    }

    /// <summary>
    /// A null result means failure, with the message in _viewModel.Error. For NewDevice, a failed
    /// send shows an error; otherwise the device panel appears. Any other outcome counts as signed
    /// in.
    /// </summary>
    private async Task SignInAsync(string? code = null)
    {
        SetBusy(true);
        HideError();
        var result = await _viewModel.SignInAsync(_email, _password, code);
        SetBusy(false);
        if (result is null)
        {
            ShowError(_viewModel.Error);
            return;
        }
        if (result.Outcome == Services.LoginOutcome.NewDevice)
        {
            if (!result.Sent)
            {
                ShowError(_viewModel.L.DeviceCodeSentFailed);
                return;
            }
            _needsDeviceCode = true;
            CredentialsPanel.Visibility = Visibility.Collapsed;
            DevicePanel.Visibility = Visibility.Visible;
            // Prefers the masked address from the server and falls back to the typed email.
            DeviceBody.Text = _viewModel.L.DeviceCodeBody(result.MaskedEmail ?? _email);
            CodeBox.Focus(FocusState.Programmatic);
            return;
        }
        App.CurrentApp.Shell.UpdateChrome();
        App.CurrentApp.Services.Navigation.ReturnAfterLogin();
    }

    private async void OnGoogleClick(object sender, RoutedEventArgs e)
    {
        // An ApiException from start or polling shows its own message. Any other exception shows
        // the generic login-failed text.
        try
        {
            HideError();
            // The request supplies a code to show and a browser URI. The code is displayed before
            // the browser opens.
            var request = await _viewModel.StartGoogleAsync();
            GooglePanel.Visibility = Visibility.Visible;
            GoogleBody.Text = _viewModel.L.GoogleBody(request.Code);
            await Launcher.LaunchUriAsync(request.BrowserUri);
            _googleCancel = new CancellationTokenSource();
            await PollGoogleAsync(request, _googleCancel.Token);
        }
        catch (Services.ApiException ex) { ShowError(ex.Message); }
        catch (Exception) { ShowError(_viewModel.L.LoginFailed); }
    }

    /// <summary>
    /// Cancels and disposes both sources, which ends Google polling and any pending handle check.
    /// </summary>
    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        base.OnNavigatedFrom(e);
        _googleCancel?.Cancel(); _googleCancel?.Dispose(); _googleCancel = null;
        _handleDebounce?.Cancel(); _handleDebounce?.Dispose(); _handleDebounce = null;
    }

    /// <summary>
    /// Polls every 5 seconds until a 10-minute deadline or cancellation. Ready navigates away,
    /// Expired shows an error, and any other state keeps polling. Cancellation returns silently,
    /// while an ApiException hides the panel and shows its message.
    /// </summary>
    private async Task PollGoogleAsync(Services.GoogleSignInRequest request, CancellationToken cancellationToken)
    {
        var deadline = DateTimeOffset.UtcNow.AddMinutes(10);
        while (DateTimeOffset.UtcNow < deadline && !cancellationToken.IsCancellationRequested)
        {
            // The delay comes before each poll, so the first request is made about 5 seconds after
            // launch. That allows at most about 120 polls.
            try { await Task.Delay(TimeSpan.FromSeconds(5), cancellationToken); }
            catch (OperationCanceledException) { return; }
            Services.GooglePollState state;
            try { state = await _viewModel.PollGoogleAsync(request, cancellationToken); }
            catch (OperationCanceledException) { return; }
            catch (Services.ApiException ex) { ShowError(ex.Message); GooglePanel.Visibility = Visibility.Collapsed; return; }
            if (state == Services.GooglePollState.Ready)
            {
                GooglePanel.Visibility = Visibility.Collapsed;
                App.CurrentApp.Shell.UpdateChrome();
                App.CurrentApp.Services.Navigation.ReturnAfterLogin();
                return;
            }
            if (state == Services.GooglePollState.Expired)
            {
                GooglePanel.Visibility = Visibility.Collapsed;
                ShowError(_viewModel.L.GoogleExpired);
                return;
            }
        }
        // Leaving the loop because of the deadline rather than cancellation is reported as expiry.
        if (!cancellationToken.IsCancellationRequested)
        {
            GooglePanel.Visibility = Visibility.Collapsed;
            ShowError(_viewModel.L.GoogleExpired);
        }
    }

    /// <summary>
    /// Only signals the token. PollGoogleAsync notices the cancellation and returns without an
    /// error.
    /// </summary>
    private void OnCancelGoogleClick(object sender, RoutedEventArgs e)
    {
        _googleCancel?.Cancel();
        GooglePanel.Visibility = Visibility.Collapsed;
    }

    private void OnBackClick(object sender, RoutedEventArgs e)
    {
        App.CurrentApp.Services.Navigation.GoBack();
    }

    /// <summary>
    /// Turns the progress ring on or off and disables the four listed action buttons while a
    /// request runs, so none of them can be clicked again mid-request.
    /// </summary>
    private void SetBusy(bool busy)
    {
        BusyRing.IsActive = busy;
        BusyRing.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        SignInButton.IsEnabled = !busy;
        SendRegCodeBtn.IsEnabled = !busy;
        VerifyRegCodeBtn.IsEnabled = !busy;
        CompleteRegBtn.IsEnabled = !busy;
    }

    private void ShowError(string message)
    {
        // A blank message is ignored, so the error area stays as it was.
        if (string.IsNullOrWhiteSpace(message)) return;
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }

    private void HideError() => ErrorText.Visibility = Visibility.Collapsed;
}
