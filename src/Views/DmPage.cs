using QualeRen.Windows.Controls;
using QualeRen.Windows.Helpers;
using QualeRen.Windows.Models;
using QualeRen.Windows.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Navigation;

namespace QualeRen.Windows.Views;

/// <summary>
/// End-to-end encrypted direct messages: the message key (set up, unlock, reset), the conversation
/// list and one thread with its composer. ShowMessages opens it, with a handle for its thread.
/// </summary>
[Bindable]
public sealed class DmPage : Page
{
    private readonly AccountScreen _screen;
    private readonly AppServices _services = App.CurrentApp.Services;
    /// <summary>
    /// One service per account. It is disposed when the page is left or the account changes.
    /// </summary>
    private DmService? _dm;
    /// <summary>
    /// Handle of the thread to open, without a leading @; null shows the conversation list. It
    /// outlives reloads, so each render reopens the same thread.
    /// </summary>
    private string? _handle;
    /// <summary>
    /// Reply and edit state live in fields because every reload rebuilds the controls. Only the
    /// composer text is lost on a reload.
    /// </summary>
    private DmReply? _reply;
    private DmMessage? _editing;

    public DmPage()
    {
        _screen = new AccountScreen(this, _services, T("Messages", "私信", "Mensajes"),
            T("Private messages are encrypted on your devices; the server never sees them.", "私信在你的设备上加密，服务器无法读取。", "Los mensajes privados se cifran en tus dispositivos; el servidor nunca los ve."),
            RenderAsync, T("PRIVATE MESSAGES", "加密私信", "MENSAJES PRIVADOS"), 860);
        _screen.HeaderActions.Children.Add(NativeForms.Button(T("← Back", "← 返回", "← Volver"), () => { _services.Navigation.GoBack(); return Task.CompletedTask; }));
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // A parameter that is not a string gives null and shows the list. All leading @ signs go
        // after trimming, so " @@ann " becomes "ann"; an empty string stays non-null.
        _handle = (e.Parameter as string)?.Trim().TrimStart('@');
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        base.OnNavigatedFrom(e);
        // Clearing the field makes the next render build a fresh service, even for the same
        // account.
        _dm?.Dispose();
        _dm = null;
    }

    string T(string en, string zh, string es) => UiText.Pick(_services.Settings.Language, en, zh, es);

    /// <summary>
    /// Runs a DmService action for the screen's account, then rebuilds the page from the service.
    /// </summary>
    Task Act(Func<Task> action) => _screen.RunAsync(async (_, _) => { await action(); await _screen.ReloadAsync(); });

    async Task RenderAsync(CancellationToken token)
    {
        // Without a signed-in account nothing is rendered and the current service is left as it
        // is.
        if (!_screen.RequireSignIn()) return;
        var accountId = _screen.AccountId!;
        // This is also true on the first render, when _dm is null.
        if (_dm?.AccountId != accountId)
        {
            _dm?.Dispose();
            _dm = new DmService(_services.Api, _services.Auth, accountId);
        }
        // The rest of the render uses this one instance, even if navigation clears _dm during an
        // await.
        var dm = _dm;
        // A locked service stays locked until it is unlocked here: a refresh would take the key
        // again from this device or the account.
        if (dm.Phase != "locked") await dm.RefreshAsync();
        // A thread is opened only once the key is usable. In the setup or locked phase the handle
        // waits for a later render.
        if (dm.Phase == "ready" && _handle is not null) await dm.OpenAsync(_handle);
        // This is checked after every service call and before anything is added to the body, so a
        // cancelled render adds nothing.
        token.ThrowIfCancellationRequested();

        if (dm.Phase == "setup") RenderSetup(dm);
        else if (dm.Phase == "locked") RenderLocked(dm);
        else if (dm.Thread is null) RenderConversations(dm);
        else
        {
            RenderThread(dm, dm.Thread);
            // Runs after the thread is built, with the same messages that were drawn.
            await dm.DisplayedAsync(dm.Thread.Messages);
        }
    }

    /// <summary>
    /// Shared by setup, unlock and reset. Each call makes a new box.
    /// </summary>
    PasswordBox Passphrase(string header) => new() { Header = header, MaxLength = 128, Style = NativeForms.Style("FieldPasswordStyle") };
    CheckBox Remember() => new() { Content = T("Remember on this device", "在此设备上记住", "Recordar en este dispositivo"), IsChecked = true };

    void RenderSetup(DmService dm)
    {
        var passphrase = Passphrase(T("Choose a message passphrase", "设置私信口令", "Elige una frase de contraseña"));
        var confirm = Passphrase(T("Repeat the passphrase", "再次输入口令", "Repite la frase de contraseña"));
        var remember = Remember();
        _screen.Body.Children.Add(NativeForms.Card(T("Set up private messages", "开启加密私信", "Configurar mensajes privados"),
            NativeForms.Text(T("Your messages are locked with this passphrase. Without it, they cannot be read on a new device.", "私信由此口令保护；没有口令，新设备将无法读取。", "Tus mensajes se protegen con esta frase; sin ella no se pueden leer en otro dispositivo."), "BodyMutedText"),
            passphrase, confirm, remember,
            NativeForms.Button(T("Set up", "开启", "Configurar"), () => Act(() =>
            {
                // Thrown inside Act, so a mismatch never reaches UnlockAsync and the page is not
                // reloaded.
                if (passphrase.Password != confirm.Password) throw new ArgumentException(T("The passphrases do not match.", "两次输入的口令不一致。", "Las frases de contraseña no coinciden."));
                return dm.UnlockAsync(passphrase.Password, remember.IsChecked == true);
            }), true)));
    }

    void RenderLocked(DmService dm)
    {
        var passphrase = Passphrase(T("Message passphrase", "私信口令", "Frase de contraseña"));
        var remember = Remember();
        _screen.Body.Children.Add(NativeForms.Card(T("Unlock your messages", "解锁私信", "Desbloquear mensajes"), passphrase, remember,
            NativeForms.Button(T("Unlock", "解锁", "Desbloquear"), () => Act(() => dm.UnlockAsync(passphrase.Password, remember.IsChecked == true)), true)));
        var fresh = Passphrase(T("New message passphrase (at least 8 characters)", "新的私信口令（至少 8 个字符）", "Nueva frase de contraseña (mínimo 8 caracteres)"));
        var rememberFresh = Remember();
        // Reset has its own passphrase box and checkbox, so text typed into the unlock card is
        // never used for a new key.
        _screen.Body.Children.Add(NativeForms.Card(T("Lost your passphrase?", "忘记口令？", "¿Olvidaste la frase?"),
            NativeForms.Text(T("A new key can be made, but messages sent before it will no longer be readable.", "可以生成新的密钥，但此前的私信将无法再读取。", "Puedes crear una clave nueva, pero los mensajes anteriores ya no se podrán leer."), "BodyMutedText"),
            fresh, rememberFresh,
            NativeForms.Button(T("Reset the key", "重置密钥", "Restablecer la clave"), () => Act(() => dm.ResetKeyAsync(fresh.Password, rememberFresh.IsChecked == true)), danger: true)));
    }

    void RenderConversations(DmService dm)
    {
        var list = new StackPanel { Spacing = 0 };
        if (dm.Conversations.Count == 0) list.Children.Add(NativeForms.Text(T("No conversations yet. Message a friend from their profile or your friends list.", "还没有会话。可以从好友列表或公开主页发起私信。", "Aún no hay conversaciones. Escribe a un amigo desde su perfil o tu lista de amigos."), "BodyMutedText"));
        for (var i = 0; i < dm.Conversations.Count; i++)
        {
            var conversation = dm.Conversations[i];
            // The separator goes between rows only, never before the first.
            if (i > 0) list.Children.Add(NativeForms.Hairline());
            var row = NativeForms.Row(NativeForms.Text(conversation.Peer.Name, "BodyText"), NativeForms.Text($"@{conversation.Peer.Handle} · {Format.RelativeTime(conversation.Last.CreatedAt, _services.Settings.Language)}", "MetaText"));
            if (conversation.Unread > 0) row.Children.Add(NativeForms.Pill(conversation.Unread.ToString(), true));
            if (conversation.Muted) row.Children.Add(NativeForms.Pill(T("Muted", "已静音", "Silenciado")));
            if (conversation.Blocked) row.Children.Add(NativeForms.Pill(T("Blocked", "已屏蔽", "Bloqueado")));
            var open = new Button { Content = row, Style = NativeForms.Style("GhostButtonStyle"), HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left };
            // Only the handle is set here; the reload opens the thread through RenderAsync.
            open.Click += async (_, _) => { _handle = conversation.Peer.Handle; await _screen.ReloadAsync(); };
            list.Children.Add(open);
        }
        _screen.Body.Children.Add(NativeForms.Card(T("Conversations", "会话", "Conversaciones"), list,
            NativeForms.Button(T("Lock", "锁定", "Bloquear"), () => Act(() => { dm.Lock(); return Task.CompletedTask; }))));
    }

    void RenderThread(DmService dm, DmThread thread)
    {
        var peer = thread.Peer;
        // The back button also clears reply and edit state, so a later thread does not start with
        // stale context.
        var header = new List<UIElement>
        {
            NativeForms.Text($"@{peer.Handle}", "MetaText"),
            NativeForms.Button(T("← Conversations", "← 会话列表", "← Conversaciones"), () => { dm.CloseThread(); _handle = null; _reply = null; _editing = null; return _screen.ReloadAsync(); })
        };
        if (dm.Safety is { } safety)
            header.Add(NativeForms.Row(NativeForms.Text(T("Safety number", "安全码", "Número de seguridad"), "MetaText"), NativeForms.Pill(safety, mono: true)));
        if (dm.KeyChanged)
            header.Add(NativeForms.Stack(
                NativeForms.Text(T($"{peer.Name}'s message key has changed. Compare the safety number with them before you send.", $"{peer.Name} 的私信密钥已更换。发送前请与对方核对安全码。", $"La clave de {peer.Name} cambió. Compara el número de seguridad antes de enviar."), "BodyText"),
                NativeForms.Button(T("Accept the new key", "接受新密钥", "Aceptar la clave nueva"), () => Act(() => { dm.AcceptChangedKey(); return Task.CompletedTask; }), true)));
        if (dm.PeerMissingKey)
            header.Add(NativeForms.Stack(
                NativeForms.Text(T($"{peer.Name} has not set up messages yet.", $"{peer.Name} 还没有开启私信。", $"{peer.Name} aún no ha configurado los mensajes."), "BodyMutedText"),
                NativeForms.Button(T("Ask them to set up messages", "提醒对方开启私信", "Pedirle que configure los mensajes"), () => _screen.RunAsync(async (_, _) =>
                {
                    await dm.NudgePeerAsync(peer.Handle);
                    _screen.Status(T("We let them know.", "已提醒对方。", "Se lo hemos avisado."));
                }))));
        // Mute and block are not offered on a thread with oneself.
        if (!thread.Self)
        {
            var mute = new ToggleSwitch { Header = T("Mute", "静音", "Silenciar"), IsOn = thread.Preferences.Muted };
            var block = new ToggleSwitch { Header = T("Block", "屏蔽", "Bloquear"), IsOn = thread.Preferences.Blocked };
            // IsOn is set before these handlers are attached, so building the switches sends
            // nothing. Each toggle sends the new state and then reloads.
            mute.Toggled += async (_, _) => await Act(() => dm.PreferenceAsync("mute", mute.IsOn));
            block.Toggled += async (_, _) => await Act(() => dm.PreferenceAsync("block", block.IsOn));
            header.Add(NativeForms.Row(mute, block));
        }
        _screen.Body.Children.Add(NativeForms.Card(peer.Name, header.ToArray()));

        var composer = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MaxLength = 2000, MinHeight = 72, Style = NativeForms.Style("FieldBoxStyle"), PlaceholderText = T("Write a message", "输入私信", "Escribe un mensaje") };
        var context = NativeForms.Text("", "MetaText");
        // Editing wins over replying, because Edit also copies the message's own reply into
        // _reply.
        void ShowContext() => context.Text = _editing is not null ? T("Editing your message", "正在编辑你的消息", "Editando tu mensaje")
            : _reply is not null ? T("Replying to: ", "回复：", "Respondiendo a: ") + _reply.Quote : "";
        // Shows any reply or edit state carried over from the previous render.
        ShowContext();

        var messages = new StackPanel { Spacing = 10 };
        if (thread.Messages.Count == 0) messages.Children.Add(NativeForms.Text(T("No messages yet.", "还没有消息。", "Aún no hay mensajes."), "BodyMutedText"));
        foreach (var message in thread.Messages)
        {
            var bubble = new StackPanel { Spacing = 4, HorizontalAlignment = message.Mine ? HorizontalAlignment.Right : HorizontalAlignment.Left };
            var meta = $"{(message.Mine ? T("You", "你", "Tú") : peer.Name)} · {Format.RelativeTime(message.CreatedAt, _services.Settings.Language)}";
            if (message.Mine && message.ReadAt is not null) meta += " · " + T("Read", "已读", "Leído");
            bubble.Children.Add(NativeForms.Text(meta, "MetaText"));
            // Withdrawal is checked first, so a withdrawn message shows the notice even when its
            // text was decrypted. A message missing from Plain shows the unreadable notice.
            if (message.WithdrawnAt is not null)
                bubble.Children.Add(NativeForms.Text(T("This message was withdrawn.", "此消息已撤回。", "Este mensaje fue retirado."), "BodyMutedText"));
            else if (!dm.Plain.TryGetValue(message.Id, out var content))
                bubble.Children.Add(NativeForms.Text(T("This message cannot be read on this device.", "此消息无法在此设备上读取。", "Este mensaje no se puede leer en este dispositivo."), "BodyMutedText"));
            else
            {
                if (content.Reply is { } quoted) bubble.Children.Add(new Border { Style = NativeForms.Style("SoftPanelBorder"), Padding = new Thickness(10, 6, 10, 6), Child = NativeForms.Text("↪ " + quoted.Quote, "MetaText") });
                bubble.Children.Add(NativeForms.Text(content.Text + (message.EditedAt is not null ? T(" (edited)", "（已编辑）", " (editado)") : "")));
                // This is the same gate as the composer below. Without CanSend there are no reply,
                // edit or withdraw buttons.
                if (dm.CanSend)
                {
                    // Replying ends any edit. The quote is the decrypted text of this message.
                    var actions = NativeForms.Row(NativeForms.Button(T("Reply", "回复", "Responder"), () => { _editing = null; _reply = new DmReply(message.Id, content.Text); ShowContext(); return Task.CompletedTask; }));
                    if (message.Mine)
                    {
                        // Editing keeps the reply the message already had and loads its text into
                        // the composer.
                        actions.Children.Add(NativeForms.Button(T("Edit", "编辑", "Editar"), () => { _editing = message; _reply = content.Reply; composer.Text = content.Text; ShowContext(); return Task.CompletedTask; }));
                        actions.Children.Add(NativeForms.Button(T("Withdraw", "撤回", "Retirar"), () => Act(() => dm.WithdrawAsync(message)), danger: true));
                    }
                    bubble.Children.Add(actions);
                }
            }
            messages.Children.Add(bubble);
        }
        _screen.Body.Children.Add(NativeForms.Card("", messages));

        if (!dm.CanSend) return;
        var send = NativeForms.Button(T("Send", "发送", "Enviar"), () => Act(async () =>
        {
            // Reply and edit state are cleared only after SendAsync succeeds. If it throws, Act
            // skips the reload, so the composer text and context stay for a retry. On success the
            // reload rebuilds an empty composer.
            await dm.SendAsync(new DmContent(composer.Text, _reply), _editing);
            _reply = null;
            _editing = null;
        }), true);
        // Cancel does not reload, so it clears the composer and context itself.
        var cancel = NativeForms.Button(T("Cancel", "取消", "Cancelar"), () => { _reply = null; _editing = null; composer.Text = ""; ShowContext(); return Task.CompletedTask; });
        _screen.Body.Children.Add(NativeForms.Card("", context, composer, NativeForms.Row(send, cancel)));
    }
}
