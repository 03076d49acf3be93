/*
 * Builds the friends page inside a shared AccountScreen, which calls RenderAsync to fill its Body
 * and redraws it through ReloadAsync after tab switches and friend actions. RenderAsync fetches
 * the signed-in account's friend data and draws a two-chip tab tray. It then draws either a search
 * card or cards for received requests, friends and sent requests. FriendRow builds one row per
 * person and picks its buttons from that person's relation. Each action goes through the screen's
 * RunAsync and then reloads the page. The selected tab and the last search text are the only page
 * state, and both survive reloads.
 */
using QualeRen.Windows.Controls;
using QualeRen.Windows.Helpers;
using QualeRen.Windows.Models;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace QualeRen.Windows.Views;

[Bindable]
public sealed class FriendsPage : Page
{
    /// <summary>
    /// The screen supplies the header actions, the Body panel, the sign-in check, the current
    /// account id and the cancellation token used below.
    /// </summary>
    private readonly AccountScreen _screen;
    private readonly AppServices _services = App.CurrentApp.Services;
    /// <summary>
    /// Holds "list" or "find". Only "find" branches off in RenderAsync, so any other value draws
    /// the list view.
    /// </summary>
    private string _tab = "list";
    /// <summary>
    /// Holds the last trimmed search text, which prefills the search field when the find tab is
    /// redrawn.
    /// </summary>
    private string _query = "";

    public FriendsPage()
    {
        // RenderAsync is passed as the render callback, so every ReloadAsync rebuilds the page
        // from scratch.
        _screen = new AccountScreen(this, _services, T("Friends", "好友", "Amigos"),
            T("Manage friend requests, message friends, or look someone up by UID or @handle.", "处理好友申请、发送加密私信，或通过 UID 与 @用户名 查找好友。", "Gestiona solicitudes, envía mensajes o busca a alguien por UID o @usuario."),
            RenderAsync, T("CONNECTIONS", "社交连接", "CONEXIONES"), 860);
        _screen.HeaderActions.Children.Add(NativeForms.Button(T("← Back", "← 返回", "← Volver"), () => { _services.Navigation.GoBack(); return Task.CompletedTask; }));
    }

    /// <summary>
    /// Chooses one of the three strings for the current language setting at each call, so text
    /// follows the setting at render time.
    /// </summary>
    string T(string en, string zh, string es) => UiText.Pick(_services.Settings.Language, en, zh, es);

    async Task RenderAsync(CancellationToken token)
    {
        // Nothing is rendered when sign-in is required. The non-null assertion on AccountId below
        // relies on this check.
        if (!_screen.RequireSignIn())
            return;
        var id = _screen.AccountId!;
        // Friend data is fetched even for the find tab, because the list tab's title needs the
        // incoming count.
        var data = await _services.Account.FriendsAsync(id, token);
        // The badge counts incoming requests, not friends. For example, 3 incoming requests give
        // "Friend list (3)", and zero gives the plain title.
        var listTitle = data.Incoming.Count > 0 ? $"{T("Friend list", "好友列表", "Lista de amigos")} ({data.Incoming.Count})" : T("Friend list", "好友列表", "Lista de amigos");
        var findTitle = T("Find a friend", "查找好友", "Buscar amigo");

        // The active tab gets the card background and ink text, while the other tab stays
        // transparent and muted.
        var listTab = new Button { Content = listTitle, Style = NativeForms.Style("ChipButtonStyle"), BorderThickness = new Thickness(0), Background = Brushes.Resource(_tab == "list" ? "CardBrush" : "TransparentBrush"), Foreground = Brushes.Resource(_tab == "list" ? "InkBrush" : "MutedBrush") };
        var findTab = new Button { Content = findTitle, Style = NativeForms.Style("ChipButtonStyle"), BorderThickness = new Thickness(0), Background = Brushes.Resource(_tab == "find" ? "CardBrush" : "TransparentBrush"), Foreground = Brushes.Resource(_tab == "find" ? "InkBrush" : "MutedBrush") };
        // A tab click sets the tab and re-runs the whole render, rather than toggling panels in
        // place.
        listTab.Click += async (_, _) => { _tab = "list"; await _screen.ReloadAsync(); };
        findTab.Click += async (_, _) => { _tab = "find"; await _screen.ReloadAsync(); };
        _screen.Body.Children.Add(new Border { Style = NativeForms.Style("SegmentedTrayBorder"), HorizontalAlignment = HorizontalAlignment.Left, Child = NativeForms.Row(listTab, findTab) });

        if (_tab == "find")
        {
            var search = NativeForms.Field(T("Numeric UID or @user ID", "数字 UID 或 @用户 ID", "UID numérico o @usuario"), _query, 41, "@handle");
            var result = new StackPanel { Spacing = 10 };
            async Task Search()
            {
                // The query is stored and old results are cleared before the lookup is awaited. A
                // failed lookup still keeps the typed text for the next render.
                await _screen.RunAsync(async (accountId, ct) =>
                {
                    _query = search.Text.Trim();
                    result.Children.Clear();
                    var found = await _services.Account.FindFriendAsync(accountId, _query, ct);
                    // When no account is found, a muted message takes the place of a row.
                    result.Children.Add(found is not null ? FriendRow(found) : NativeForms.Text(T("No matching account is available.", "未找到可添加的账号。", "No se encontró ninguna cuenta disponible."), "BodyMutedText"));
                });
            }
            // Enter runs the same search as the button and is marked handled.
            search.KeyDown += async (_, args) => { if (args.Key == global::Windows.System.VirtualKey.Enter) { args.Handled = true; await Search(); } };
            _screen.Body.Children.Add(NativeForms.Card(T("Find someone on QualeRen", "按 UID 或 @handle 精确查找", "Buscar por UID o @usuario"), search, NativeForms.Button(T("Search", "搜索", "Buscar"), Search, true), result));
            // Returning here keeps the request and friend cards off the find tab.
            return;
        }

        // The received and sent cards appear only when they have entries. The friends card is
        // always drawn, with a placeholder when it is empty.
        if (data.Incoming.Count > 0)
        {
            var list = new StackPanel { Spacing = 0 };
            // A hairline goes before every row except the first, so three rows get two separators.
            for (var i = 0; i < data.Incoming.Count; i++) { if (i > 0) list.Children.Add(NativeForms.Hairline()); list.Children.Add(FriendRow(data.Incoming[i])); }
            _screen.Body.Children.Add(NativeForms.Card($"{T("Requests received", "收到的好友申请", "Solicitudes recibidas")} · {data.Incoming.Count}", list));
        }
        var friends = new StackPanel { Spacing = 0 };
        if (data.Friends.Count == 0) friends.Children.Add(NativeForms.Text(T("No friends added yet.", "还没有添加好友。", "Aún no tienes amigos añadidos."), "BodyMutedText"));
        for (var i = 0; i < data.Friends.Count; i++) { if (i > 0) friends.Children.Add(NativeForms.Hairline()); friends.Children.Add(FriendRow(data.Friends[i])); }
        _screen.Body.Children.Add(NativeForms.Card($"{T("Your friends", "我的好友", "Tus amigos")} · {data.Friends.Count}", friends));
        if (data.Outgoing.Count > 0)
        {
            var outgoing = new StackPanel { Spacing = 0 };
            for (var i = 0; i < data.Outgoing.Count; i++) { if (i > 0) outgoing.Children.Add(NativeForms.Hairline()); outgoing.Children.Add(FriendRow(data.Outgoing[i])); }
            _screen.Body.Children.Add(NativeForms.Card($"{T("Requests sent", "已发出的申请", "Solicitudes enviadas")} · {data.Outgoing.Count}", outgoing));
        }
    }

    UIElement FriendRow(FriendCardDto friend)
    {
        var avatar = new PersonPicture { DisplayName = friend.Name, Width = 44, Height = 44, VerticalAlignment = VerticalAlignment.Center };
        // When the policy yields no URI, the avatar is left without a picture.
        var avatarUri = UriPolicy.ProfileImageUri(friend.AvatarUrl);
        if (avatarUri is not null)
            avatar.ProfilePicture = new BitmapImage(avatarUri);

        var identity = NativeForms.Row(NativeForms.Text(friend.Name, "BodyText"));
        // A verified person shows their verification label, or a check mark when the label is
        // null.
        if (friend.Verified)
            identity.Children.Add(NativeForms.Pill(friend.Verification ?? "✓", true));
        var textStack = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        textStack.Children.Add(identity);
        // A missing handle is shown as a dash.
        textStack.Children.Add(NativeForms.Text($"@{friend.Handle ?? "—"} · UID {friend.Uid}", "MetaText"));

        var nameStack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        nameStack.Children.Add(avatar);
        nameStack.Children.Add(textStack);

        var nameButton = new Button { Content = nameStack, Style = NativeForms.Style("GhostButtonStyle"), Padding = new Thickness(4, 4, 8, 4), HorizontalAlignment = HorizontalAlignment.Left };
        // The profile opens only for a non-blank handle, and the row's data is passed along with
        // it.
        nameButton.Click += (_, _) => { if (!string.IsNullOrWhiteSpace(friend.Handle)) _services.Navigation.OpenPublicProfile(friend.Handle!, null, friend); };

        // Act runs the server call inside RunAsync and then reloads the page, so the rows show the
        // state after the action.
        async Task Act(Func<string, CancellationToken, Task> action)
        {
            await _screen.RunAsync(async (accountId, ct) => { await action(accountId, ct); await _screen.ReloadAsync(); });
        }

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        // The checks run in order: self first, then incoming with a request id, then any non-blank
        // handle. A row with none of these gets no buttons.
        if (friend.Self) { actions.Children.Add(NativeForms.Pill(T("You", "你自己", "Tú"))); }
        else if (friend.Relation == "incoming" && friend.RequestId is { } request)
        {
            // Accept and Ignore both call RespondFriendAsync with the same request id, differing
            // only in the boolean.
            actions.Children.Add(NativeForms.Button(T("Accept", "接受", "Aceptar"), () => Act((id, ct) => _services.Account.RespondFriendAsync(id, request, true, ct)), true));
            actions.Children.Add(NativeForms.Button(T("Ignore", "忽略", "Ignorar"), () => Act((id, ct) => _services.Account.RespondFriendAsync(id, request, false, ct))));
        }
        else if (!string.IsNullOrWhiteSpace(friend.Handle))
        {
            if (friend.Relation == "friends")
            {
                actions.Children.Add(NativeForms.Button(T("Message", "发私信", "Mensaje"), () => { _services.Navigation.ShowMessages(friend.Handle); return Task.CompletedTask; }, true));
                actions.Children.Add(NativeForms.Button(T("Remove", "移除", "Eliminar"), async () =>
                {
                    // The account and token are captured before the dialog opens. Removal goes
                    // ahead only if nothing was cancelled and the same account is still current
                    // when the dialog closes.
                    var accountId = _screen.AccountId;
                    var ct = _screen.Token;
                    if (await NativeForms.ConfirmAsync(this, T("Remove friend?", "确认移除好友？", "¿Eliminar amigo?"), friend.Name, T("Remove", "移除", "Eliminar"), T("Cancel", "取消", "Cancelar")) && !ct.IsCancellationRequested && accountId == _screen.AccountId)
                        await Act((id, ct) => _services.Account.RemoveFriendAsync(id, friend.Handle, ct));
                }));
            }
            else if (friend.Relation == "outgoing")
            {
                actions.Children.Add(NativeForms.Pill(T("Pending", "等待通过", "Pendiente")));
                // Withdraw uses the same RemoveFriendAsync call as Remove on an accepted friend.
                actions.Children.Add(NativeForms.Button(T("Withdraw", "撤回", "Retirar"), () => Act((id, ct) => _services.Account.RemoveFriendAsync(id, friend.Handle, ct))));
            }
            else
            {
                // Any relation other than friends, outgoing or incoming gets an Add friend button.
                actions.Children.Add(NativeForms.Button(T("Add friend", "添加好友", "Añadir amigo"), () => Act((id, ct) => _services.Account.RequestFriendAsync(id, friend.Handle, ct)), true));
            }
        }

        // The star column gives the name the spare width, and the auto column keeps the buttons at
        // their natural size on the right.
        var grid = new Grid { ColumnSpacing = 12, Padding = new Thickness(0, 10, 0, 10) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(nameButton);
        actions.SetValue(Grid.ColumnProperty, 1);
        grid.Children.Add(actions);
        return grid;
    }
}
