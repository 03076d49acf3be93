/*
 * Shows a member's public profile: the banner, the identity card, follow counts, actions suited to
 * the viewer, and the member's publications. Navigation stores a normalized handle and optional
 * hints. RenderAsync is handed to the AccountScreen constructor as its render delegate and fills
 * the screen's Body. RenderAsync runs the publications fetch alongside a friend lookup, then
 * merges identity fields by precedence: friend card first, then the first post's author, then the
 * hints. It adds follow data and builds the controls. The follow and friend buttons run through
 * the screen's RunAsync and then call ReloadAsync, and the follow counts open
 * ShowFollowListDialogAsync.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using QualeRen.Windows.Controls;
using QualeRen.Windows.Helpers;
using QualeRen.Windows.Models;
using QualeRen.Windows.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace QualeRen.Windows.Views;

[Microsoft.UI.Xaml.Data.Bindable]
public sealed class PublicProfilePage : Page
{
    /// <summary>
    /// Built in the constructor; supplies Body, HeaderActions, AccountId, Token, Status and the
    /// RunAsync/ReloadAsync helpers that this page uses.
    /// </summary>
    private readonly AccountScreen _screen;
    private readonly AppServices _services = App.CurrentApp.Services;
    /// <summary>
    /// Holds the handle with no leading '@'; when blank, RenderAsync shows a not-found card and
    /// makes no service calls.
    /// </summary>
    private string _handle = "";
    /// <summary>
    /// Fallback identity from navigation, used when the member has no posts to take an author from.
    /// </summary>
    private AuthorDto? _authorHint;
    /// <summary>
    /// Fallback relation card, kept when the live friend lookup returns null or throws.
    /// </summary>
    private FriendCardDto? _friendHint;

    public PublicProfilePage()
    {
        // RenderAsync goes in as the delegate that builds the body; the title, eyebrow and back
        // button text are localized once, at construction.
        _screen = new AccountScreen(this, _services, T("Profile", "公开主页", "Perfil público"), "", RenderAsync, T("MEMBER PROFILE", "社区名片", "PERFIL DE MIEMBRO"), 880);
        _screen.HeaderActions.Children.Add(NativeForms.Button(T("← Back", "← 返回", "← Volver"), () => { _services.Navigation.GoBack(); return Task.CompletedTask; }));
    }

    protected override void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        if (e.Parameter is PublicProfileNavigationArgs args)
        {
            _handle = args.Handle.Trim().TrimStart('@');
            _authorHint = args.AuthorHint;
            _friendHint = args.FriendHint;
            return;
        }
        if (e.Parameter is string s)
            _handle = s.Trim().TrimStart('@');
    }

    /// <summary>
    /// Returns the English, Chinese or Spanish text based on the current language setting.
    /// </summary>
    private string T(string en, string zh, string es) => UiText.Pick(_services.Settings.Language, en, zh, es);

    private async Task RenderAsync(System.Threading.CancellationToken token)
    {
        if (string.IsNullOrWhiteSpace(_handle))
        {
            _screen.Body.Children.Add(NativeForms.Card(T("Account not found", "未找到该用户", "Cuenta no encontrada")));
            return;
        }

        // Started before the friend lookup is awaited so that both requests overlap; it sits
        // outside any try, so its failure surfaces at the await below.
        var publicationsTask = _services.Account.ProfilePublicationsAsync(_handle, token);
        FriendCardDto? friend = _friendHint;
        if (_screen.AccountId is { } self)
        {
            // Runs only for a signed-in viewer; a null result or an exception both fall back to
            // the navigation hint.
            try { friend = await _services.Account.FindFriendAsync(self, "@" + _handle, token) ?? _friendHint; } catch { /* keep public hint */ }
        }
        var profiles = await publicationsTask;
        var first = profiles.Posts.FirstOrDefault()?.Author ?? _authorHint;
        // Each field takes the first non-null source, e.g. with no friend and a post author with
        // Id "u1" the id is "u1"; with neither it is "", which turns off follow counts, follow
        // state and the Follow button.
        var userId = friend?.Id ?? first?.Id ?? "";
        var uid = friend?.Uid ?? first?.Uid ?? 0;
        var name = friend?.Name ?? first?.Name ?? "@" + _handle;
        var handle = friend?.Handle ?? first?.Handle ?? _handle;
        var avatarUrl = friend?.AvatarUrl ?? first?.AvatarUrl;
        var banner = friend?.Banner;
        var verified = friend?.Verified ?? first?.Verified ?? false;
        var verification = friend?.Verification ?? first?.Verification;
        // Counts as self when the signed-in user's id matches or the handle matches ignoring case.
        var isSelf = (_services.Auth.CurrentUser?.Id is { } currentId && currentId == userId)
                     || string.Equals(_services.Auth.CurrentUser?.Handle, handle, StringComparison.OrdinalIgnoreCase);
        // When viewing yourself without a banner, your own profile fills only the gaps: the
        // banner, a missing avatar, uid 0 and an empty id, and it can only turn verified on.
        if (isSelf && _screen.AccountId is { } selfId && banner is null)
        {
            try { var mine = await _services.Account.ProfileAsync(selfId, token); banner = mine.Banner; avatarUrl ??= mine.AvatarUrl; if (uid == 0) uid = mine.Uid; if (string.IsNullOrEmpty(userId)) userId = mine.Id; verified = verified || mine.Verified; verification ??= mine.Verification; } catch { /* local profile remains best-effort only */ }
        }

        ProfileFollowsResponse? follows = null;
        bool isFollowing = false;
        if (!string.IsNullOrEmpty(userId))
        {
            // A null kind and page 0 fetch the summary counts; on failure follows stays null and
            // no count buttons appear.
            try { follows = await _services.Account.ProfileFollowsAsync(userId, null, 0, token); } catch { /* best-effort */ }
            if (_screen.AccountId is { } viewerId && !isSelf)
            {
                // Skipped for yourself and for anonymous viewers; isFollowing stays false if the
                // state call fails.
                try { var state = await _services.Account.FollowsStateAsync(viewerId, token); isFollowing = state.Following.Contains(userId); } catch { /* ignore */ }
            }
        }

        // Banner + identity card.
        var profileCard = new StackPanel { Spacing = 0 };
        var bannerView = new QualeRen.Windows.Controls.ProfileBannerView { Height = 156 };
        // Both banner offsets default to 50 when there is no banner.
        bannerView.Set(banner?.Url, banner?.X ?? 50, banner?.Y ?? 50);
        profileCard.Children.Add(new Border { CornerRadius = new CornerRadius(15, 15, 0, 0), Child = bannerView });

        var avatar = new PersonPicture { Width = 68, Height = 68, DisplayName = name, VerticalAlignment = VerticalAlignment.Center };
        // The image is set only if UriPolicy yields a Uri; otherwise PersonPicture shows initials
        // from DisplayName.
        if (UriPolicy.ProfileImageUri(avatarUrl) is { } avatarUri) avatar.ProfilePicture = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(avatarUri);

        var nameRow = NativeForms.Row(NativeForms.Text(name, "PageTitleText"));
        // Shows the verification label, or "✓" when none is given.
        if (verified) nameRow.Children.Add(NativeForms.Pill(verification ?? "✓", true));
        var handleRow = NativeForms.Row(NativeForms.Text("@" + handle, "BodyMutedText"));
        // A UID of 0 (unknown) is not shown.
        if (uid > 0) handleRow.Children.Add(NativeForms.Pill("UID " + uid, false, true));

        var countsRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        // Counts only the posts that the publications call returned.
        countsRow.Children.Add(NativeForms.Pill($"{profiles.Posts.Count} " + T("publications", "篇内容", "publicaciones")));
        if (!string.IsNullOrEmpty(userId) && follows is not null)
        {
            // A count button appears only when the response carries that number; clicking it opens
            // the matching list dialog.
            if (follows.Following is int followingCount) countsRow.Children.Add(NativeForms.Button($"{followingCount} " + T("Following", "关注", "Siguiendo"), async () => await ShowFollowListDialogAsync(userId, "following", T("Following", "关注列表", "Siguiendo"))));
            if (follows.Followers is int followerCount) countsRow.Children.Add(NativeForms.Button($"{followerCount} " + T("Followers", "粉丝", "Seguidores"), async () => await ShowFollowListDialogAsync(userId, "followers", T("Followers", "粉丝列表", "Seguidores"))));
        }

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        if (isSelf)
        {
            actions.Children.Add(NativeForms.Button(T("Edit profile", "编辑资料", "Editar perfil"), () => { _services.Navigation.OpenProfile(); return Task.CompletedTask; }, true));
        }
        else
        {
            // The button captures isFollowing at render time and sends its negation, so the label
            // stays accurate only because each toggle reloads the screen.
            if (!string.IsNullOrEmpty(userId))
                actions.Children.Add(NativeForms.Button(isFollowing ? T("Following", "已关注", "Siguiendo") : T("Follow", "关注", "Seguir"), async () =>
                {
                    // Anonymous viewers are sent to login rather than getting an error.
                    if (_screen.AccountId is null) { _services.Navigation.OpenLogin(); return; }
                    await _screen.RunAsync(async (id, ct) => { await _services.Account.SetFollowingAsync(id, userId, !isFollowing, ct); await _screen.ReloadAsync(); });
                }, !isFollowing));
            actions.Children.Add(NativeForms.Button(T("Message", "发私信", "Mensaje"), () =>
            {
                if (_screen.AccountId is null) { _services.Navigation.OpenLogin(); return Task.CompletedTask; }
                _services.Navigation.ShowMessages(handle); return Task.CompletedTask;
            }));
            // Relation "none" or no card offers Add friend; "friends" and "outgoing" show pills,
            // and any other relation value shows nothing.
            if (friend is null || friend.Relation == "none")
                actions.Children.Add(NativeForms.Button(T("Add friend", "加好友", "Añadir amigo"), async () =>
                {
                    if (_screen.AccountId is null) { _services.Navigation.OpenLogin(); return; }
                    await _screen.RunAsync(async (id, ct) => { await _services.Account.RequestFriendAsync(id, handle, ct); await _screen.ReloadAsync(); _screen.Status(T("Friend request sent.", "好友申请已发送。", "Solicitud de amistad enviada.")); });
                }));
            else if (friend.Relation == "friends") actions.Children.Add(NativeForms.Pill(T("Friends", "已是好友", "Amigos"), true));
            else if (friend.Relation == "outgoing") actions.Children.Add(NativeForms.Pill(T("Request sent", "申请已发送", "Solicitud enviada")));
        }

        // The avatar sits in the auto-width first column and the info stack fills the star column.
        var grid = new Grid { Padding = new Thickness(22, 18, 22, 20), ColumnSpacing = 16, RowSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.Children.Add(avatar);
        var info = NativeForms.Stack(nameRow, handleRow, countsRow, actions);
        Grid.SetColumn(info, 1);
        grid.Children.Add(info);
        profileCard.Children.Add(grid);

        _screen.Body.Children.Add(new Border { Style = NativeForms.Style("FramedTrayBorder"), Padding = new Thickness(0), Child = profileCard });

        // Publications list
        var language = _services.Settings.Language;
        var list = new StackPanel { Spacing = 10 };
        if (profiles.Posts.Count == 0)
        {
            list.Children.Add(NativeForms.Text(T("No public publications yet.", "还没有公开内容。", "Aún no hay publicaciones públicas."), "BodyMutedText"));
        }
        else
        {
            foreach (var p in profiles.Posts)
            {
                var title = BlockRenderer.Title(p, language);
                // Bodies are cut to a 170-length excerpt to keep cards compact.
                var body = BlockRenderer.BodyExcerpt(p, language, 170);
                var meta = $"{Format.Date(p.CreatedAt, language)} · ♥ {p.Counts.Like} · {p.Counts.Comment} {T("comments", "评论", "comentarios")}";
                var content = new StackPanel { Spacing = 4 };
                content.Children.Add(NativeForms.Text(title, "CardTitleText"));
                // The body line is left out when empty or identical to the title, which avoids a
                // duplicate line.
                if (!string.IsNullOrWhiteSpace(body) && body != title) content.Children.Add(NativeForms.Text(body, "BodyMutedText"));
                content.Children.Add(NativeForms.Text(meta, "MetaText"));
                var btn = new Button { Content = content, Style = NativeForms.Style("SecondaryButtonStyle"), CornerRadius = new CornerRadius(14), Padding = new Thickness(16, 14, 16, 14), HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch, HorizontalContentAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Left };
                // Copied per iteration so each click handler opens its own post.
                var capturedId = p.Id;
                btn.Click += (_, _) => _services.Navigation.OpenPost(capturedId);
                list.Children.Add(btn);
            }
        }
        _screen.Body.Children.Add(NativeForms.Card(T("Publications", "发表的内容", "Publicaciones"), list));
    }

    /// <summary>
    /// Loads page 0 of the "following" or "followers" list with the screen's token; there is no try
    /// here, so errors reach the calling button.
    /// </summary>
    private async Task ShowFollowListDialogAsync(string targetUserId, string kind, string title)
    {
        var response = await _services.Account.ProfileFollowsAsync(targetUserId, kind, 0, _screen.Token);
        var panel = new StackPanel { Spacing = 6 };
        panel.MinWidth = 300;
        // Declared before the rows are built so their click handlers can close the dialog; it is
        // assigned after the rows exist.
        ContentDialog? dialog = null;
        // A hidden list takes priority over the empty check, so a private list never reads as
        // empty.
        if (response.Hidden)
        {
            panel.Children.Add(NativeForms.Text(T("This list is private.", "对方已将该列表设为私密。", "Esta lista es privada."), "BodyMutedText"));
        }
        else if (response.People.Count == 0)
        {
            panel.Children.Add(NativeForms.Text(T("No accounts yet.", "列表为空。", "Aún no hay cuentas."), "BodyMutedText"));
        }
        else
        {
            foreach (var person in response.People)
            {
                // e.g. Name "Ana" with handle "ana" gives "Ana  (@ana)"; without a handle only the
                // name is shown.
                var label = !string.IsNullOrWhiteSpace(person.Handle) ? person.Name + "  (@" + person.Handle + ")" : person.Name;
                var targetHandle = person.Handle;
                var row = new Button { Content = label, Style = NativeForms.Style("GhostButtonStyle"), HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch, HorizontalContentAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Left };
                row.Click += (_, _) =>
                {
                    dialog?.Hide();
                    // Rows with no handle close the dialog but navigate nowhere.
                    if (!string.IsNullOrWhiteSpace(targetHandle)) _services.Navigation.OpenPublicProfile(targetHandle);
                };
                panel.Children.Add(row);
            }
        }
        dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = title,
            Content = new ScrollViewer { Content = panel, MaxHeight = 380 },
            CloseButtonText = T("Close", "关闭", "Cerrar")
        };
        // Completes when the dialog closes, whether by Close or by a row click hiding it.
        await dialog.ShowAsync();
    }
}
