/*
 * Shows the tracking web page for the signed-in account in a PolicyWebView, opened at the address
 * NativeTrackingPolicy.Location builds from the account, language, lowercased theme name and path.
 * Every navigation and user-initiated new window goes through NativeTrackingPolicy.Decide. Only a
 * Tracking decision loads in place; any other is cancelled and passed to Act, which goes back,
 * opens a lesson, starts the export or launches the browser.
 */
using QualeRen.Windows.Helpers;

namespace QualeRen.Windows.Controls;

/// <summary>
/// The website's knowledge-tracking surface for the signed-in account. Every navigation is checked
/// with NativeTrackingPolicy; the export link saves the account's progress file instead of
/// downloading in the view.
/// </summary>
public sealed class NativeTrackingView : PolicyWebView
{
    private readonly string? _account;

    public NativeTrackingView(AppServices services, string path) : base(services)
    {
        _account = services.Auth.CurrentUser?.Id;
        // Signed out, OpenAsync never runs, so the navigation handlers are never attached and the
        // _account! uses below are only reached with an account.
        if (_account is null) services.Navigation.OpenLogin();
        else _ = OpenAsync(() => NativeTrackingPolicy.Location(_account, services.Settings.Language, services.Settings.Theme.ToString().ToLowerInvariant(), path));
    }

    protected override bool LoadsInPlace(Uri? uri)
    {
        // An address the base could not parse arrives as null and becomes Blocked, which Act
        // ignores, so the navigation is just cancelled.
        var decision = uri is null ? new TrackingDecision(TrackingAction.Blocked) : NativeTrackingPolicy.Decide(uri, _account!, _services.Auth.CurrentUser?.Id);
        if (decision.Action == TrackingAction.Tracking) return true;
        Act(decision);
        return false;
    }

    /// <summary>
    /// A Tracking decision has no case in Act, so a new window for a tracking address opens
    /// nothing.
    /// </summary>
    protected override void OpenNewWindow(Uri uri) => Act(NativeTrackingPolicy.Decide(uri, _account!, _services.Auth.CurrentUser?.Id));

    private void Act(TrackingDecision decision)
    {
        switch (decision.Action)
        {
            case TrackingAction.Close: _services.Navigation.GoBack(); break;
            case TrackingAction.Lesson: _services.Navigation.OpenLesson(decision.ModelId!); break;
            case TrackingAction.Export: _ = ExportAsync(); break;
            case TrackingAction.External: _ = global::Windows.System.Launcher.LaunchUriAsync(decision.External!); break;
        }
    }

    /// <summary>
    /// Saves the account's progress export where the user picks.
    /// </summary>
    private async Task ExportAsync()
    {
        try
        {
            var export = await _services.Account.ExportTrackingProgressAsync(_account!);
            var picker = new global::Windows.Storage.Pickers.FileSavePicker
            {
                SuggestedStartLocation = global::Windows.Storage.Pickers.PickerLocationId.DocumentsLibrary,
                SuggestedFileName = "QualeRen-Tracking-" + DateTime.UtcNow.ToString("yyyy-MM-dd")
            };
            picker.FileTypeChoices.Add("JSON", new List<string> { ".json" });
            // A desktop WinUI picker must be tied to a window handle, here the shell's, before it
            // can be shown.
            WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(App.CurrentApp.Shell));
            var file = await picker.PickSaveFileAsync();
            // A cancelled picker gives null, and then nothing is written.
            if (file is not null) await global::Windows.Storage.FileIO.WriteTextAsync(file, export.GetRawText());
        }
        catch (Exception error)
        {
            App.CurrentApp.Shell.ShowStatus(error.Message, false);
        }
    }
}
