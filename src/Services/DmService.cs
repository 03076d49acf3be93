/*
 * Runs end-to-end encrypted direct messages for one signed-in account. It fetches the account's
 * message key from the server and gets the private half from a local protected vault, a
 * server-held account copy or a passphrase. It then opens, decrypts, sends, edits, withdraws and
 * marks threads read. Each instance network call goes through Get or Post, which check that the
 * service is alive and the same account is still signed in, and discard results if Lock or Dispose
 * bumped the generation meanwhile. DmVault stores the private key encrypted with Windows data
 * protection, plus one pinned peer public key per account and peer, which is used to flag key
 * changes.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using QualeRen.Windows.Models;

namespace QualeRen.Windows.Services;

public sealed class DmService : IDisposable
{
    private readonly ApiClient _api;
    private readonly AuthService _auth;
    private readonly string _user;
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Holds "messageId:EditedAt" versions already reported as read, so an edited message counts as
    /// a new version; cleared when the peer changes or the thread closes.
    /// </summary>
    private readonly HashSet<string> _seen = [];
    /// <summary>
    /// Private key bytes owned by this instance; ClearPrivate zeroes them before dropping the
    /// reference, so any code that replaces them must go through it.
    /// </summary>
    private byte[]? _private;
    /// <summary>
    /// _generation is bumped by Lock and Dispose to invalidate in-flight work; _threadRequest is
    /// bumped by each OpenAsync and CloseThread so a late thread response is discarded.
    /// </summary>
    private int _generation, _threadRequest;
    public string AccountId => _user;
    public string Phase { get; private set; } = "loading";
    public DmKey? ActiveKey => _key;
    public List<DmConversation> Conversations { get; private set; } = [];
    private DmKey? _key;
    public DmThread? Thread { get; private set; }
    public Dictionary<string, DmContent> Plain { get; private set; } = [];
    public bool KeyChanged { get; private set; }
    /// <summary>
    /// Sending needs a ready key, an open thread with another person whose key is published and
    /// whose preferences allow it, and no unaccepted key change.
    /// </summary>
    public bool CanSend => Phase == "ready" && Thread is { Self: false, PeerKey: not null, Preferences.CanSend: true } && !KeyChanged;
    public bool PeerMissingKey => Phase == "ready" && Thread is { Self: false, PeerKey: null, Preferences.CanSend: true };
    /// <summary>
    /// Null unless both our key and the peer's key are known.
    /// </summary>
    public string? Safety => _key is null || Thread?.PeerKey is null ? null : DmCrypto.Safety(_key.PublicKey, Thread.PeerKey.PublicKey);

    public DmService(ApiClient api, AuthService auth, string user) => (_api, _auth, _user) = (api, auth, user);

    /// <summary>
    /// Throws after Dispose, or when the signed-in account differs from the one this instance was
    /// built for, so a service bound to an old account cannot act for a new one.
    /// </summary>
    private void Check()
    {
        _lifetime.Token.ThrowIfCancellationRequested();
        if (_auth.CurrentUser?.Id != _user) throw new OperationCanceledException("The signed-in account changed.");
    }
    private void CheckGeneration(int generation)
    {
        Check();
        if (_generation != generation) throw new OperationCanceledException("Messages were locked.");
    }
    /// <summary>
    /// The generation is captured before the await, so a Lock that lands during the request makes
    /// the result throw instead of being used.
    /// </summary>
    private async Task<T> Get<T>(string path)
    {
        Check();
        var generation = _generation;
        var result = await _api.GetAsync<T>(path, _lifetime.Token);
        CheckGeneration(generation);
        return result;
    }
    private async Task<T> Post<T>(string path, object body)
    {
        Check();
        var generation = _generation;
        // Serializes with web defaults (camelCase) into a JSON object and then sets accountId to
        // the bound user. The body must serialize to an object, which the anonymous types used
        // here do.
        var node = JsonSerializer.SerializeToNode(body, new JsonSerializerOptions(JsonSerializerDefaults.Web)).AsObject();
        node["accountId"] = _user;
        var result = await _api.PostAsync<T>(path, node, _lifetime.Token);
        CheckGeneration(generation);
        return result;
    }

    /// <summary>
    /// Phase ends as "setup" when the server has no key, "locked" when no private key could be
    /// recovered, and "ready" otherwise; conversations are loaded only when ready.
    /// </summary>
    public async Task RefreshAsync()
    {
        var active = (await Get<DmKeyResponse>("api/dm/keys"))?.Key;
        // A different key id means the cached private key and decrypted texts belong to the old
        // key, so both are dropped.
        if (_key?.Id != active?.Id) { ClearPrivate(); Plain.Clear(); }
        _key = active;
        if (active is null) { Phase = "setup"; return; }
        if (_private is null)
        {
            // The vault is tried first; the listed failure kinds count as no stored key, while
            // other exceptions propagate to the caller.
            try { _private = DmVault.Read(_user, active.Id, active.PublicKey); }
            catch (Exception error) when (error is CryptographicException or JsonException or IOException or PlatformNotSupportedException) { ClearPrivate(); }
        }
        // Falls back to the server-held account copy, which exists only for keys in "account" wrap
        // mode.
        if (_private is null && !string.IsNullOrEmpty(active.AccountKeyPkcs8))
        {
            try { _private = DmCrypto.ImportAccountKey(active.AccountKeyPkcs8!, active.PublicKey); }
            catch (CryptographicException) { ClearPrivate(); }
        }
        Phase = _private is null ? "locked" : "ready";
        if (Phase == "ready")
        {
            var inbox = await Get<DmInbox>("api/dm/conversations");
            Conversations = inbox?.Conversations ?? [];
        }
    }
    /// <summary>
    /// With a server key, the passphrase unwraps its sealed form on a worker thread. Without one, a
    /// new key pair is created and registered, but only if the last refresh also saw no key.
    /// </summary>
    public async Task UnlockAsync(string passphrase, bool remember, string wrapMode = "custom")
    {
        var generation = _generation;
        var current = (await Get<DmKeyResponse>("api/dm/keys"))?.Key;
        byte[] usable;
        if (current is not null)
        {
            usable = await Task.Run(() => DmCrypto.Unlock(current.Sealed, passphrase, _user), _lifetime.Token);
        }
        else
        {
            // Phase is not "setup" here, so the server's key vanished since the last refresh;
            // creating one now could replace state the user has not seen.
            if (Phase != "setup") throw new CryptographicException("The message key changed. Refresh and try again.");
            var created = await Task.Run(() => DmCrypto.Create(passphrase, _user), _lifetime.Token);
            try
            {
                CheckGeneration(generation);
                var sealedKey = created.Sealed;
                var mode = wrapMode == "account" ? "account" : "custom";
                var accountKeyPkcs8 = mode == "account" ? Convert.ToBase64String(created.PrivateKey) : null;
                var createdKey = (await Post<DmKeyResponse>("api/dm/keys", new { sealedKey.PublicKey, sealedKey.WrappedKey, sealedKey.WrapSalt, sealedKey.WrapIv, sealedKey.WrapIterations, wrapMode = mode, accountKeyPkcs8, replacesKeyId = (string?)null }))?.Key;
                // The server's reply must carry the public key generated here; otherwise another
                // key won and this private key is useless.
                if (createdKey?.PublicKey != sealedKey.PublicKey) throw new CryptographicException("The message key changed.");
                usable = created.PrivateKey;
                current = createdKey;
            }
            catch
            {
                // The new private key was never handed over, so it is wiped before the error
                // propagates.
                CryptographicOperations.ZeroMemory(created.PrivateKey);
                throw;
            }
        }
        try
        {
            CheckGeneration(generation);
            var active = current!;
            // Without remember, any stored copy is deleted so a later start cannot use it
            // silently.
            if (remember) DmVault.Write(_user, active.Id, usable);
            else DmVault.Forget(_user);
            ClearPrivate();
            _private = usable;
            _key = active;
            Phase = "ready";
            // The key id now matches the server's, so RefreshAsync keeps _private and just loads
            // the conversations.
            await RefreshAsync();
        }
        catch
        {
            // Once usable has become _private, ClearPrivate owns it; only an unadopted copy is
            // wiped here.
            if (!ReferenceEquals(_private, usable)) CryptographicOperations.ZeroMemory(usable);
            throw;
        }
    }
    /// <summary>
    /// Always creates a fresh key pair and registers it with replacesKeyId set to the current key.
    /// Old messages name the old key id, so Decrypt rejects them and they drop out of Plain.
    /// </summary>
    public async Task ResetKeyAsync(string newPassphrase, bool remember, string wrapMode = "custom")
    {
        // "short" (5 characters) is rejected; "longer123" (9) passes.
        if (newPassphrase.Length < 8) throw new ArgumentException("Choose at least 8 characters for the message passphrase.");
        var generation = _generation;
        var current = (await Get<DmKeyResponse>("api/dm/keys"))?.Key;
        var created = await Task.Run(() => DmCrypto.Create(newPassphrase, _user), _lifetime.Token);
        try
        {
            CheckGeneration(generation);
            var sealedKey = created.Sealed;
            var mode = wrapMode == "account" ? "account" : "custom";
            var accountKeyPkcs8 = mode == "account" ? Convert.ToBase64String(created.PrivateKey) : null;
            var active = (await Post<DmKeyResponse>("api/dm/keys", new
            {
                sealedKey.PublicKey,
                sealedKey.WrappedKey,
                sealedKey.WrapSalt,
                sealedKey.WrapIv,
                sealedKey.WrapIterations,
                wrapMode = mode,
                accountKeyPkcs8,
                replacesKeyId = current?.Id
            }))?.Key;
            if (active?.PublicKey != sealedKey.PublicKey) throw new CryptographicException("The message key changed during reset.");
            if (remember) DmVault.Write(_user, active.Id, created.PrivateKey);
            else DmVault.Forget(_user);
            ClearPrivate();
            Plain.Clear();
            _private = created.PrivateKey;
            _key = active;
            Phase = "ready";
            await RefreshAsync();
        }
        catch
        {
            if (!ReferenceEquals(_private, created.PrivateKey)) CryptographicOperations.ZeroMemory(created.PrivateKey);
            throw;
        }
    }
    public async Task<DmNudgeResponse?> NudgePeerAsync(string handle)
    {
        Check();
        return await Post<DmNudgeResponse>("api/dm/nudge", new { peerHandle = handle.Trim().TrimStart('@') });
    }
    /// <summary>
    /// Static, so it uses the ApiClient directly and sets accountId itself. There are three paths.
    /// With no key, one is created in account mode from the password. If an account copy exists, it
    /// is only cached in the vault. Otherwise the password unlocks the sealed key and the key is
    /// switched to account mode. Every exception is swallowed, so callers never see one.
    /// </summary>
    public static async Task SyncAccountKeyWithPasswordAsync(ApiClient api, string userId, string password, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrEmpty(userId) || string.IsNullOrEmpty(password) || password.Length < 8) return;
        try
        {
            var existing = (await api.GetAsync<DmKeyResponse>("api/dm/keys", cancellationToken))?.Key;
            if (existing is null)
            {
                var created = await Task.Run(() => DmCrypto.Create(password, userId), cancellationToken);
                try
                {
                    var sealedKey = created.Sealed;
                    var accountKeyPkcs8 = Convert.ToBase64String(created.PrivateKey);
                    var saved = (await api.PostAsync<DmKeyResponse>("api/dm/keys", new
                    {
                        accountId = userId,
                        publicKey = sealedKey.PublicKey,
                        wrappedKey = sealedKey.WrappedKey,
                        wrapSalt = sealedKey.WrapSalt,
                        wrapIv = sealedKey.WrapIv,
                        wrapIterations = sealedKey.WrapIterations,
                        wrapMode = "account",
                        accountKeyPkcs8,
                        replacesKeyId = (string?)null
                    }, cancellationToken))?.Key;
                    // Vault writes use Windows data protection, so they are attempted only on
                    // Windows, and their failures are ignored.
                    if (saved is not null && OperatingSystem.IsWindows())
                    {
                        try { DmVault.Write(userId, saved.Id, created.PrivateKey); }
                        catch { }
                    }
                    return;
                }
                finally { CryptographicOperations.ZeroMemory(created.PrivateKey); }
            }
            if (!string.IsNullOrEmpty(existing.AccountKeyPkcs8))
            {
                // Fails if the copy does not match the public key; the outer catch then ends the
                // method.
                var imported = DmCrypto.ImportAccountKey(existing.AccountKeyPkcs8!, existing.PublicKey);
                try
                {
                    if (OperatingSystem.IsWindows())
                    {
                        try { DmVault.Write(userId, existing.Id, imported); }
                        catch { }
                    }
                    return;
                }
                finally { CryptographicOperations.ZeroMemory(imported); }
            }
            var unlocked = await Task.Run(() => DmCrypto.Unlock(existing.Sealed, password, userId), cancellationToken);
            try
            {
                await api.PostAsync<DmKeyResponse>("api/dm/keys", new
                {
                    accountId = userId,
                    action = "wrap-mode",
                    keyId = existing.Id,
                    wrapMode = "account",
                    accountKeyPkcs8 = Convert.ToBase64String(unlocked)
                }, cancellationToken);
                if (OperatingSystem.IsWindows())
                {
                    try { DmVault.Write(userId, existing.Id, unlocked); }
                    catch { }
                }
            }
            finally { CryptographicOperations.ZeroMemory(unlocked); }
        }
        catch { }
    }
    /// <summary>
    /// Only keys in account mode, or with no mode reported, are rewrapped; custom-passphrase keys
    /// are left alone. The private key is recovered from the account copy, then the vault, then the
    /// current password, and the method stops silently if none works.
    /// </summary>
    public static async Task RewrapAccountKeyOnPasswordChangeAsync(ApiClient api, string userId, string currentPassword, string newPassword, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrEmpty(userId) || string.IsNullOrEmpty(newPassword) || newPassword.Length < 8) return;
        try
        {
            var existing = (await api.GetAsync<DmKeyResponse>("api/dm/keys", cancellationToken))?.Key;
            if (existing is null)
            {
                // Without a key there is nothing to rewrap, so a key is created under the new
                // password instead.
                await SyncAccountKeyWithPasswordAsync(api, userId, newPassword, cancellationToken);
                return;
            }
            if (existing.WrapMode is not null && existing.WrapMode != "account") return;
            byte[]? plain = null;
            if (!string.IsNullOrEmpty(existing.AccountKeyPkcs8))
            {
                try { plain = DmCrypto.ImportAccountKey(existing.AccountKeyPkcs8!, existing.PublicKey); }
                catch { plain = null; }
            }
            if (plain is null && OperatingSystem.IsWindows())
            {
                try { plain = DmVault.Read(userId, existing.Id, existing.PublicKey); }
                catch { plain = null; }
            }
            if (plain is null && !string.IsNullOrEmpty(currentPassword))
            {
                try { plain = await Task.Run(() => DmCrypto.Unlock(existing.Sealed, currentPassword, userId), cancellationToken); }
                catch { plain = null; }
            }
            if (plain is null) return;
            var key = plain;
            try
            {
                // The same private key is sealed under the new password, so its id and public key
                // stay unchanged.
                var resealed = await Task.Run(() => DmCrypto.Rewrap(key, existing.PublicKey, newPassword, userId), cancellationToken);
                await api.PostAsync<DmKeyResponse>("api/dm/keys", new
                {
                    accountId = userId,
                    action = "rewrap",
                    keyId = existing.Id,
                    wrapMode = "account",
                    wrappedKey = resealed.WrappedKey,
                    wrapSalt = resealed.WrapSalt,
                    wrapIv = resealed.WrapIv,
                    wrapIterations = resealed.WrapIterations,
                    accountKeyPkcs8 = Convert.ToBase64String(key)
                }, cancellationToken);
            }
            finally { CryptographicOperations.ZeroMemory(key); }
        }
        catch { }
    }
    /// <summary>
    /// Does nothing unless ready. A newer OpenAsync or CloseThread started during the fetch makes
    /// this one throw instead of overwriting the newer thread.
    /// </summary>
    public async Task OpenAsync(string handle)
    {
        if (Phase != "ready") return;
        var request = ++_threadRequest;
        var opened = await Get<DmThread>("api/dm/thread?with=" + Uri.EscapeDataString(handle));
        if (_threadRequest != request) throw new OperationCanceledException("The conversation changed.");
        if (opened is null) throw new InvalidDataException("No conversation returned.");
        if (Thread?.Peer.Id != opened.Peer.Id) _seen.Clear();
        var readable = new Dictionary<string, DmContent>();
        // Withdrawn messages are skipped, and a message that fails to decrypt is simply left out
        // of the readable map.
        foreach (var message in opened.Messages.Where(m => m.WithdrawnAt is null))
        {
            try { readable[message.Id] = Decrypt(message, opened.Keys); }
            catch (Exception error) when (error is CryptographicException or FormatException or KeyNotFoundException or DecoderFallbackException) { }
        }
        // Rechecked after the decrypt loop so a pin is never written for an account that signed
        // out meanwhile.
        Check();
        var pinned = DmVault.Pin(_user, opened.Peer.Id);
        // Trust on first use: with "A" pinned and "B" now published, KeyChanged is true. A pinned
        // key with no current peer key also counts as changed.
        KeyChanged = pinned is not null && pinned != opened.PeerKey?.PublicKey;
        // The first key seen for a peer is pinned without prompting.
        if (pinned is null && opened.PeerKey is not null) DmVault.Pin(_user, opened.Peer.Id, opened.PeerKey.PublicKey);
        Thread = opened;
        Plain = readable;
    }
    /// <summary>
    /// Our key id must be the one the message used on our side (sender id if mine, recipient id
    /// otherwise). The peer's public key is then looked up by the other side's id; a missing id
    /// throws KeyNotFoundException, which OpenAsync ignores.
    /// </summary>
    private DmContent Decrypt(DmMessage message, Dictionary<string, string> keys)
    {
        if (_private is null || _key is null || (message.Mine ? message.SenderKeyId : message.RecipientKeyId) != _key.Id) throw new CryptographicException();
        var peerKeyId = message.Mine ? message.RecipientKeyId : message.SenderKeyId;
        var key = DmCrypto.Conversation(_private, _key.Id, keys[peerKeyId], peerKeyId);
        try
        {
            // The label "senderKeyId>recipientKeyId" must match the one SendAsync encrypted with,
            // e.g. "k1>k2" for a message from key k1 to key k2.
            var bytes = DmCrypto.Decrypt(new DmCrypto.Envelope(message.Iv, message.Ciphertext), key, message.SenderKeyId + ">" + message.RecipientKeyId);
            // The strict UTF-8 decoder throws on invalid bytes instead of substituting characters.
            try { return DmContent.Decode(new UTF8Encoding(false, true).GetString(bytes)); }
            finally { CryptographicOperations.ZeroMemory(bytes); }
        }
        finally { CryptographicOperations.ZeroMemory(key); }
    }
    public void AcceptChangedKey()
    {
        Check();
        // Pins the currently published peer key, which makes it the reference for later checks.
        if (Thread?.PeerKey is not null) { DmVault.Pin(_user, Thread.Peer.Id, Thread.PeerKey.PublicKey); KeyChanged = false; }
    }
    public async Task SendAsync(DmContent content, DmMessage? editing = null)
    {
        Check();
        // Text must be 1 to 2000 characters and not only whitespace.
        if (!CanSend || _key is null || _private is null || Thread?.PeerKey is null || string.IsNullOrWhiteSpace(content.Text) || content.Text.Length > 2000)
            throw new InvalidOperationException("This message cannot be sent yet.");
        var handle = Thread.Peer.Handle;
        var request = _threadRequest;
        // An edit is encrypted to the same peer key id as the original. If the thread's key map
        // lacks that id, the current peer key's public key is used.
        var peerKeyId = editing?.RecipientKeyId ?? Thread.PeerKey.Id;
        var peerPublicKey = Thread.Keys.GetValueOrDefault(peerKeyId) ?? Thread.PeerKey.PublicKey;
        var key = DmCrypto.Conversation(_private, _key.Id, peerPublicKey, peerKeyId);
        try
        {
            var plaintext = Encoding.UTF8.GetBytes(content.Encode());
            var envelope = DmCrypto.Encrypt(plaintext, key, _key.Id + ">" + peerKeyId);
            await Post<DmMessageResponse>(editing is null ? "api/dm/send" : "api/dm/edit", new { handle, replacesId = editing?.Id, senderKeyId = _key.Id, recipientKeyId = peerKeyId, iv = envelope.Iv, ciphertext = envelope.Ciphertext });
            // The thread is reopened only if the same conversation is still the latest request.
            await RefreshThreadAsync(handle, request);
        }
        finally { CryptographicOperations.ZeroMemory(key); }
    }
    /// <summary>
    /// At most 40 unread, decrypted, unseen versions are sent per call. They are marked seen before
    /// posting so overlapping calls do not report them twice, and unmarked if the post fails.
    /// </summary>
    public async Task DisplayedAsync(IEnumerable<DmMessage> visible)
    {
        if (Thread is null) return;
        var unread = visible.Where(m => !m.Mine && m.ReadAt is null && !m.WithdrawnAt.HasValue && Plain.ContainsKey(m.Id) && !_seen.Contains(m.Id + ":" + m.EditedAt)).Take(40).ToArray();
        if (unread.Length == 0) return;
        var versions = unread.Select(m => m.Id + ":" + m.EditedAt).ToArray();
        foreach (var version in versions) _seen.Add(version);
        try { await Post<DmReadResponse>("api/dm/read", new { handle = Thread.Peer.Handle, messages = unread.Select(m => new { id = m.Id, edited_at = m.EditedAt }) }); }
        catch { foreach (var version in versions) _seen.Remove(version); throw; }
    }

    /// <summary>
    /// The handle and request are captured before the await so the refresh targets the thread this
    /// change was made in.
    /// </summary>
    public async Task PreferenceAsync(string choice, bool value)
    {
        if (Thread is null) return;
        var handle = Thread.Peer.Handle;
        var request = _threadRequest;
        await Post<object>("api/dm/preferences", new { handle, choice, value });
        await RefreshThreadAsync(handle, request);
    }
    public async Task WithdrawAsync(DmMessage message)
    {
        // Only the user's own messages can be withdrawn; other calls do nothing.
        if (Thread is null || !message.Mine) return;
        var handle = Thread.Peer.Handle;
        var request = _threadRequest;
        await Post<DmMessageResponse>("api/dm/withdraw", new { id = message.Id });
        await RefreshThreadAsync(handle, request);
    }
    private async Task RefreshThreadAsync(string handle, int request)
    {
        if (Phase == "ready" && _threadRequest == request && Thread?.Peer.Handle == handle) await OpenAsync(handle);
    }
    /// <summary>
    /// Bumping _threadRequest makes any OpenAsync still awaiting its response throw.
    /// </summary>
    public void CloseThread() { _threadRequest++; Thread = null; Plain.Clear(); _seen.Clear(); }
    /// <summary>
    /// The generation bump cancels in-flight calls and the vault copy is deleted. A later
    /// RefreshAsync can still recover the key from a server-held account copy.
    /// </summary>
    public void Lock()
    {
        Check();
        _generation++;
        ClearPrivate();
        CloseThread();
        Conversations.Clear();
        Phase = "locked";
        DmVault.Forget(_user);
    }
    private void ClearPrivate()
    {
        if (_private is not null) CryptographicOperations.ZeroMemory(_private);
        _private = null;
    }
    public void Dispose()
    {
        _generation++;
        // Cancelling the token aborts in-flight ApiClient calls, and later Check calls throw.
        _lifetime.Cancel();
        ClearPrivate();
        CloseThread();
        Conversations.Clear();
    }
}

public static class DmVault
{
    private static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QualeRen", "dm");
    /// <summary>
    /// File name is the hex SHA-256 of the account id, giving one key file per account; a new Write
    /// replaces the previous key.
    /// </summary>
    private static string PathFor(string user) => Path.Combine(Folder, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(user))) + ".key");
    public static byte[]? Read(string user, string keyId, string publicKey)
    {
        if (!File.Exists(PathFor(user))) return null;
        // The account id is passed as extra entropy, so a blob opens only for the same Windows
        // user and the same account id.
        var plain = ProtectedData.Unprotect(File.ReadAllBytes(PathFor(user)), Encoding.UTF8.GetBytes(user), DataProtectionScope.CurrentUser);
        try
        {
            var saved = JsonSerializer.Deserialize<Saved>(plain);
            if (saved is null) return null;
            // A stored key for another key id is stale; it is wiped and reported as missing.
            if (saved.Id != keyId) { CryptographicOperations.ZeroMemory(saved.Der); return null; }
            // VerifyPair throws when the stored key does not match the published public key; the
            // key is wiped before the error propagates.
            try { DmCrypto.VerifyPair(saved.Der, publicKey); return saved.Der; }
            catch { CryptographicOperations.ZeroMemory(saved.Der); throw; }
        }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }
    public static void Write(string user, string keyId, byte[] key)
    {
        Directory.CreateDirectory(Folder);
        var plain = JsonSerializer.SerializeToUtf8Bytes(new Saved(keyId, key));
        try
        {
            var data = ProtectedData.Protect(plain, Encoding.UTF8.GetBytes(user), DataProtectionScope.CurrentUser);
            var temporary = PathFor(user) + ".tmp";
            // Writes to a temporary file and then moves it over the target, so the key file is
            // replaced whole.
            File.WriteAllBytes(temporary, data);
            File.Move(temporary, PathFor(user), overwrite: true);
        }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }
    public static void Forget(string user) { if (File.Exists(PathFor(user))) File.Delete(PathFor(user)); }
    /// <summary>
    /// Reads the pinned key when replacement is null and stores it otherwise; the file name hashes
    /// "user|peer" so each account keeps its own pins.
    /// </summary>
    public static string? Pin(string user, string peer, string? replacement = null)
    {
        Directory.CreateDirectory(Folder);
        var path = Path.Combine(Folder, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(user + "|" + peer))) + ".public");
        if (replacement is null) return File.Exists(path) ? File.ReadAllText(path) : null;
        File.WriteAllText(path + ".tmp", replacement);
        File.Move(path + ".tmp", path, true);
        return replacement;
    }
    private sealed record Saved(string Id, byte[] Der);
}
