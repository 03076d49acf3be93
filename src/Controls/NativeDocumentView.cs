using QualeRen.Windows.Helpers;

namespace QualeRen.Windows.Controls;

/// <summary>
/// The website's post reader and writer. Every navigation and new window is checked with
/// NativeDocumentPolicy; only the document itself loads in place, and every other decision
/// becomes the app navigation or browser launch it names.
/// </summary>
public sealed class NativeDocumentView : PolicyWebView
{
    private readonly string _account;
    private readonly string? _readPostId;

    public NativeDocumentView(AppServices services, string? postId, bool edit = false, string? kind = null, string? editLanguage = null)
        : base(services)
    {
        // Reading works signed out; writing needs the account.
        _account = services.Auth.CurrentUser?.Id ?? "anonymous";
        _readPostId = edit ? null : postId;
        if (_readPostId is null && _account == "anonymous") services.Navigation.OpenLogin();
        else _ = OpenAsync(() => NativeDocumentPolicy.Location(_account, services.Settings.Language, services.Settings.Theme.ToString().ToLowerInvariant(), postId, edit, kind, editLanguage));
    }

    protected override bool LoadsInPlace(Uri? uri)
    {
        var decision = uri is null ? new DocumentDecision(DocumentAction.Blocked) : NativeDocumentPolicy.Decide(uri, _account, _services.Auth.CurrentUser?.Id, _readPostId);
        if (decision.Action == DocumentAction.Document) return true;
        Act(decision);
        return false;
    }

    protected override void OpenNewWindow(Uri uri) => Act(NativeDocumentPolicy.ExternalNavigation(uri));

    private void Act(DocumentDecision decision)
    {
        var navigation = _services.Navigation;
        switch (decision.Action)
        {
            case DocumentAction.Close: navigation.GoBack(); break;
            case DocumentAction.Published or DocumentAction.Post: navigation.OpenPost(decision.PostId!); break;
            case DocumentAction.Edit: navigation.OpenCompose(decision.PostId); break;
            case DocumentAction.SignIn: navigation.OpenLogin(); break;
            case DocumentAction.Lesson: navigation.OpenLesson(decision.LessonId!); break;
            case DocumentAction.Profile: navigation.OpenPublicProfile(decision.AccountId!); break;
            case DocumentAction.External: _ = global::Windows.System.Launcher.LaunchUriAsync(decision.External!); break;
        }
    }
}
