// Stand-in API server: direct messages. The server keeps public keys, wrapped private keys and
// ciphertext; it never sees a plain message.
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace QualeRen.Api.Stub;

public static partial class StubApi
{
    private static readonly string[] KeyFields = ["publicKey", "wrappedKey", "wrapSalt", "wrapIv", "wrapIterations", "wrapMode", "accountKeyPkcs8"];

    private static JsonObject KeyJson(DmKeyRecord key)
    {
        var json = new JsonObject { ["id"] = key.Id };
        foreach (var field in KeyFields) json[field] = key.Fields[field]?.DeepClone();
        return json;
    }

    private static object MessageJson(DmMessageRecord m, Account viewer) => new
    {
        id = m.Id, mine = m.From == viewer.Id, senderKeyId = m.SenderKeyId, recipientKeyId = m.RecipientKeyId,
        iv = m.WithdrawnAt is null ? m.Iv : "", ciphertext = m.WithdrawnAt is null ? m.Ciphertext : "",
        createdAt = m.CreatedAt, readAt = m.ReadAt, editedAt = m.EditedAt, withdrawnAt = m.WithdrawnAt
    };

    private static object PeerJson(Account a) => new { id = a.Id, name = a.Name, handle = a.Handle, avatarUrl = AvatarUrl(a) ?? "" };

    private static bool Chose(StubStore store, Account viewer, Account peer, string choice)
        => store.DmChoices.TryGetValue((viewer.Id, peer.Id), out var choices) && choices.Contains(choice);

    private static IEnumerable<DmMessageRecord> Between(StubStore store, Account a, Account b)
        => store.DirectMessages.Where(m => m.From == a.Id && m.To == b.Id || m.From == b.Id && m.To == a.Id).OrderBy(m => m.CreatedAt);

    private static Dictionary<string, string> PublicKeys(StubStore store, IEnumerable<string> ids)
    {
        var all = store.Accounts.SelectMany(a => a.DmKeys).ToDictionary(k => k.Id);
        return ids.Distinct().Where(all.ContainsKey).ToDictionary(id => id, id => all[id].Fields["publicKey"]!.ToString());
    }

    private static void MapDm(RouteGroupBuilder api, StubStore store)
    {
        Handle(api, "GET", "dm/keys", store, (context, _) =>
        {
            var key = User(context, store).ActiveKey;
            return Results.Json(new { key = key is null ? null : KeyJson(key) });
        });
        Handle(api, "POST", "dm/keys", store, (context, body) =>
        {
            var user = Owner(context, store, Str(body, "accountId"));
            var active = user.ActiveKey;
            switch (Str(body, "action"))
            {
                case null:
                    // A new key replaces exactly the active one, so two devices cannot race past each other.
                    if (active?.Id != Str(body, "replacesKeyId")) throw new Fail(409, "The message key changed. Refresh and try again.");
                    byte[] spki;
                    try { spki = Convert.FromBase64String(Str(body, "publicKey") ?? ""); }
                    catch (FormatException) { throw new Fail(400, "The public key is not valid."); }
                    if (spki.Length != 91) throw new Fail(400, "The public key is not valid.");
                    if (active is not null) active.Active = false;
                    var key = new DmKeyRecord();
                    foreach (var field in KeyFields) key.Fields[field] = body[field]?.DeepClone();
                    user.DmKeys.Add(key);
                    return Results.Json(new { key = KeyJson(key) });
                case "wrap-mode" or "rewrap":
                    if (active is null || active.Id != Str(body, "keyId")) throw new Fail(409, "The message key changed.");
                    foreach (var field in KeyFields.Skip(1).Where(body.ContainsKey)) active.Fields[field] = body[field]?.DeepClone();
                    return Results.Json(new { key = KeyJson(active) });
                default: throw new Fail(400, "Unknown key action.");
            }
        });
        Handle(api, "GET", "dm/conversations", store, (context, _) =>
        {
            var user = User(context, store);
            var peers = store.DirectMessages.Where(m => m.From == user.Id || m.To == user.Id).Select(m => m.From == user.Id ? m.To : m.From).Distinct()
                .Select(store.Find).OfType<Account>().ToList();
            var conversations = peers.Select(peer => (peer, last: Between(store, user, peer).Last())).OrderByDescending(c => c.last.CreatedAt).ToList();
            return Results.Json(new
            {
                conversations = conversations.Select(c => new
                {
                    peer = PeerJson(c.peer), last = MessageJson(c.last, user),
                    unread = Between(store, user, c.peer).Count(m => m.To == user.Id && m.ReadAt is null && m.WithdrawnAt is null),
                    muted = Chose(store, user, c.peer, "mute"), blocked = Chose(store, user, c.peer, "block")
                }),
                keys = PublicKeys(store, conversations.SelectMany(c => new[] { c.last.SenderKeyId, c.last.RecipientKeyId }))
            });
        });
        Handle(api, "GET", "dm/thread", store, (context, _) =>
        {
            var user = User(context, store);
            var peer = store.ByHandle(Query(context, "with")) ?? throw new Fail(404, "No account uses this user ID.");
            var messages = Between(store, user, peer).ToList();
            var peerKey = peer.ActiveKey;
            var ids = messages.SelectMany(m => new[] { m.SenderKeyId, m.RecipientKeyId }).Concat(new[] { peerKey?.Id, user.ActiveKey?.Id }.OfType<string>());
            return Results.Json(new
            {
                peer = PeerJson(peer), peerKey = peerKey is null ? null : new { id = peerKey.Id, publicKey = peerKey.Fields["publicKey"]!.ToString() },
                messages = messages.Select(m => MessageJson(m, user)), keys = PublicKeys(store, ids),
                preferences = new { muted = Chose(store, user, peer, "mute"), blocked = Chose(store, user, peer, "block"), canSend = !Chose(store, user, peer, "block") && !Chose(store, peer, user, "block") },
                now = StubStore.Now, self = peer == user
            });
        });
        foreach (var path in new[] { "dm/send", "dm/edit" })
        {
            Handle(api, "POST", path, store, (context, body) =>
            {
                var user = Owner(context, store, Str(body, "accountId"));
                var peer = store.ByHandle(Str(body, "handle") ?? "") ?? throw new Fail(404, "No account uses this user ID.");
                if (peer == user || Chose(store, user, peer, "block") || Chose(store, peer, user, "block")) throw new Fail(403, "You cannot message this account.");
                if (Str(body, "senderKeyId") != user.ActiveKey?.Id || Str(body, "recipientKeyId") is not { } recipient || peer.DmKeys.All(k => k.Id != recipient))
                    throw new Fail(409, "A message key changed. Refresh and try again.");
                DmMessageRecord message;
                if (path == "dm/edit")
                {
                    message = store.DirectMessages.FirstOrDefault(m => m.Id == Str(body, "replacesId") && m.From == user.Id && m.To == peer.Id && m.WithdrawnAt is null)
                        ?? throw new Fail(404, "This message can no longer be edited.");
                    message.EditedAt = StubStore.Now;
                    message.ReadAt = null;
                }
                else store.DirectMessages.Add(message = new DmMessageRecord { From = user.Id, To = peer.Id, CreatedAt = StubStore.Now });
                message.SenderKeyId = Str(body, "senderKeyId")!;
                message.RecipientKeyId = recipient;
                message.Iv = Str(body, "iv") ?? "";
                message.Ciphertext = Str(body, "ciphertext") ?? "";
                return Results.Json(new { message = MessageJson(message, user) });
            });
        }
        Handle(api, "POST", "dm/read", store, (context, body) =>
        {
            var user = Owner(context, store, Str(body, "accountId"));
            var peer = store.ByHandle(Str(body, "handle") ?? "") ?? throw new Fail(404, "No account uses this user ID.");
            var ids = (body["messages"] as JsonArray ?? []).Select(item => item?["id"]?.ToString()).ToHashSet();
            var read = Between(store, user, peer).Where(m => m.To == user.Id && ids.Contains(m.Id) && m.ReadAt is null).ToList();
            foreach (var message in read) message.ReadAt = StubStore.Now;
            return Results.Json(new { messages = read.Select(m => MessageJson(m, user)) });
        });
        Handle(api, "POST", "dm/preferences", store, (context, body) =>
        {
            var user = Owner(context, store, Str(body, "accountId"));
            var peer = store.ByHandle(Str(body, "handle") ?? "") ?? throw new Fail(404, "No account uses this user ID.");
            if (Str(body, "choice") is not ("mute" or "block") || Flag(body, "value") is not { } value) throw new Fail(400, "Unknown preference.");
            if (!store.DmChoices.TryGetValue((user.Id, peer.Id), out var choices)) store.DmChoices[(user.Id, peer.Id)] = choices = [];
            if (value) choices.Add(Str(body, "choice")!); else choices.Remove(Str(body, "choice")!);
            return Ok();
        });
        Handle(api, "POST", "dm/withdraw", store, (context, body) =>
        {
            var user = Owner(context, store, Str(body, "accountId"));
            var message = store.DirectMessages.FirstOrDefault(m => m.Id == Str(body, "id") && m.From == user.Id) ?? throw new Fail(404, "No such message.");
            message.WithdrawnAt ??= StubStore.Now;
            return Results.Json(new { message = MessageJson(message, user) });
        });
        Handle(api, "POST", "dm/nudge", store, (context, body) =>
        {
            var user = Owner(context, store, Str(body, "accountId"));
            var peer = store.ByHandle(Str(body, "peerHandle") ?? "") ?? throw new Fail(404, "No account uses this user ID.");
            if (peer.ActiveKey is null) store.Notify(peer, $"{user.Name} wants to send you a private message. Set up messages to read it.");
            return Results.Json(new { ok = true, ready = peer.ActiveKey is not null });
        });
    }
}
