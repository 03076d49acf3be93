// Stand-in API server: the endpoints the client calls, over StubStore. Sessions are the cookies
// axiom_session and axiom_device; errors are a non-2xx status with { error, message }.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace QualeRen.Api.Stub;

public static partial class StubApi
{
    public static WebApplication Create(string[] args, StubStore store)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var api = app.MapGroup("/api");
        MapAuth(api, store);
        MapAccount(api, store);
        MapSocial(api, store);
        MapForum(api, store);
        MapLearning(api, store);
        MapMessages(api, store);
        MapContent(app, store);
        return app;
    }

    private sealed class Fail(int status, string message) : Exception(message) { public int Status { get; } = status; }

    private static IResult Error(int status, string message) => Results.Json(new { error = message, message }, statusCode: status);

    /// <summary>
    /// Runs a handler under the store's lock and turns a Fail into its error reply.
    /// </summary>
    private static async Task<IResult> Run(HttpContext context, StubStore store, Func<JsonObject, IResult> handler)
    {
        JsonObject body = [];
        if (context.Request.HasJsonContentType())
        {
            try { body = await context.Request.ReadFromJsonAsync<JsonObject>() ?? []; }
            catch (JsonException) { return Error(400, "The request body is not valid JSON."); }
        }
        try { lock (store) return handler(body); }
        catch (Fail fail) { return Error(fail.Status, fail.Message); }
    }

    private static void Handle(RouteGroupBuilder api, string method, string path, StubStore store, Func<HttpContext, JsonObject, IResult> handler)
        => api.MapMethods(path, [method], Endpoint(context => Run(context, store, body => handler(context, body))));

    /// <summary>
    /// Typed so that minimal APIs write the returned result; a plain HttpContext lambda would be
    /// taken as a RequestDelegate and its result dropped.
    /// </summary>
    private static Func<HttpContext, Task<IResult>> Endpoint(Func<HttpContext, Task<IResult>> handler) => handler;

    private static string? Str(JsonObject body, string name) => body[name] is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;
    private static bool? Flag(JsonObject body, string name) => body[name] is JsonValue value && value.TryGetValue<bool>(out var flag) ? flag : null;
    private static string Query(HttpContext context, string name) => context.Request.Query[name].ToString();

    /// <summary>
    /// The signed-in account; an ended or unknown session is 401, so the client signs out.
    /// </summary>
    private static Account User(HttpContext context, StubStore store)
    {
        var token = context.Request.Cookies["axiom_session"];
        if (token is not null && store.Sessions.TryGetValue(token, out var session) && store.Find(session.AccountId) is { } account)
        {
            if (store.Devices.FirstOrDefault(device => device.Id == session.DeviceId) is { } device) device.LastSeenAt = StubStore.Now;
            return account;
        }
        throw new Fail(401, "Your session has ended. Sign in again.");
    }

    /// <summary>
    /// The account named by a write must be the signed-in one.
    /// </summary>
    private static Account Owner(HttpContext context, StubStore store, string? accountId)
    {
        var user = User(context, store);
        return user.Id == accountId ? user : throw new Fail(403, "This request is for another account.");
    }

    private static IResult Ok() => Results.Json(new { ok = true });

    private static string Digits(string? code) => Regex.Replace(code ?? "", "\\D", "");

    // ---- Sessions and sign-in -------------------------------------------------------------

    private static void SignIn(HttpContext context, StubStore store, Account account, Device? device)
    {
        var token = StubStore.NewToken();
        store.Sessions[token] = new Session(account.Id, device?.Id);
        context.Response.Cookies.Append("axiom_session", token, new CookieOptions { HttpOnly = true, Path = "/", Expires = DateTimeOffset.UtcNow.AddDays(30) });
    }

    /// <summary>
    /// The device cookie of this client, issued on first use.
    /// </summary>
    private static string DeviceToken(HttpContext context)
    {
        if (context.Request.Cookies["axiom_device"] is { Length: > 0 } token) return token;
        token = StubStore.NewToken();
        context.Response.Cookies.Append("axiom_device", token, new CookieOptions { HttpOnly = true, Path = "/", Expires = DateTimeOffset.UtcNow.AddYears(1) });
        return token;
    }

    private static Device TrustDevice(HttpContext context, StubStore store, Account account, string token)
    {
        var device = store.Devices.FirstOrDefault(d => d.AccountId == account.Id && d.Token == token);
        if (device is null)
        {
            device = new Device { AccountId = account.Id, Token = token };
            store.Devices.Add(device);
        }
        device.UserAgent = context.Request.Headers.UserAgent.ToString();
        device.LastSeenAt = StubStore.Now;
        return device;
    }

    private static object UserJson(Account a) => new
    {
        id = a.Id, uid = a.Uid, name = a.Name, handle = a.Handle, email = a.Email, emailVerified = a.EmailVerified,
        hasPassword = a.Password.Length > 0, verified = false, verification = (string?)null, locale = a.Locale,
        friendSearchHidden = a.FriendSearchHidden, hideOtherLanguage = a.HideOtherLanguage
    };

    private static int Unread(Account a) => a.Messages.Count(m => !m.Read);

    private static void MapAuth(RouteGroupBuilder api, StubStore store)
    {
        Handle(api, "GET", "auth/session", store, (context, _) =>
        {
            // A guest is not an error: only a cookie for an ended session is.
            if (context.Request.Cookies["axiom_session"] is null) return Results.Json(new { user = (object?)null, unread = 0, features = new { tracking = false } });
            var user = User(context, store);
            return Results.Json(new { user = UserJson(user), unread = Unread(user), features = new { tracking = true } });
        });
        Handle(api, "GET", "auth/handle", store, (context, _) =>
        {
            var handle = Query(context, "handle").Trim().TrimStart('@');
            var problem = HandleProblem(store, handle, null);
            return Results.Json(new { handle, available = problem is null, message = problem });
        });
        Handle(api, "POST", "auth/register-code", store, (_, body) =>
        {
            var email = (Str(body, "email") ?? "").Trim().ToLowerInvariant();
            if (!Regex.IsMatch(email, "^[^\\s@]+@[^\\s@]+\\.[^\\s@]+$")) throw new Fail(400, "Enter a valid email address.");
            if (store.Accounts.Any(a => a.Email == email)) throw new Fail(409, "This email already has an account.");
            store.Mail(email, "register");
            return Results.Json(new { ok = true, remaining = 4 });
        });
        Handle(api, "POST", "auth/verify-code", store, (_, body) =>
        {
            var email = (Str(body, "email") ?? "").Trim().ToLowerInvariant();
            var ok = store.PendingCodes.TryGetValue("register|" + email, out var code) && code == Str(body, "code");
            return Results.Json(new { ok, remaining = 4 });
        });
        Handle(api, "POST", "auth/register", store, (context, body) =>
        {
            var email = (Str(body, "email") ?? "").Trim().ToLowerInvariant();
            var password = Str(body, "password") ?? "";
            var handle = (Str(body, "handle") ?? "").Trim().TrimStart('@');
            if (password.Length is < 8 or > 128) throw new Fail(400, "The password must be 8–128 characters.");
            if (HandleProblem(store, handle, null) is { } problem) throw new Fail(409, problem);
            if (store.Accounts.Any(a => a.Email == email)) throw new Fail(409, "This email already has an account.");
            if (!store.TakeCode(email, "register", Str(body, "code"))) throw new Fail(400, "That verification code is not valid.");
            var account = new Account
            {
                Uid = 10_000 + store.Accounts.Count + 1, Email = email, Password = password, Handle = handle,
                Name = (Str(body, "name") ?? "").Trim(), EmailVerified = true, BirthDate = Str(body, "birthDate"), Gender = Str(body, "gender")
            };
            account.Preferences["foldEarlier"] = Flag(body, "foldEarlier") ?? true;
            account.Preferences["personalizedFeed"] = Flag(body, "enablePersonalization") ?? false;
            store.Accounts.Add(account);
            store.Notify(account, "Welcome to QualeRen! Start with a lesson: /vis/animal_cell");
            SignIn(context, store, account, TrustDevice(context, store, account, DeviceToken(context)));
            return Results.Json(new { user = UserJson(account), deviceVerification = false });
        });
        Handle(api, "POST", "auth/login", store, (context, body) =>
        {
            var email = (Str(body, "email") ?? "").Trim().ToLowerInvariant();
            var account = store.Accounts.FirstOrDefault(a => a.Email == email);
            if (account is null || account.Password.Length == 0 || account.Password != Str(body, "password"))
                throw new Fail(401, "The email or password was not accepted.");
            var token = DeviceToken(context);
            var known = store.Devices.Any(d => d.AccountId == account.Id && d.Token == token);
            // A new device signs in only with the code mailed to the account for it.
            if (!known && !store.TakeCode(account.Email, "device|" + token, Digits(Str(body, "deviceCode"))))
            {
                if (Str(body, "deviceCode") is { Length: > 0 }) throw new Fail(400, "That device code is not valid.");
                store.Mail(account.Email, "device|" + token);
                return Results.Json(new { deviceVerification = true, sent = true, email = Mask(account.Email) });
            }
            SignIn(context, store, account, TrustDevice(context, store, account, token));
            return Results.Json(new { user = UserJson(account), deviceVerification = false });
        });
        Handle(api, "POST", "auth/logout", store, (context, _) =>
        {
            if (context.Request.Cookies["axiom_session"] is { } token) store.Sessions.Remove(token);
            context.Response.Cookies.Delete("axiom_session");
            return Results.Json(new { user = (object?)null, unread = 0 });
        });
        Handle(api, "POST", "auth/client/start", store, (_, body) =>
        {
            var challenge = Str(body, "challenge") ?? "";
            if (challenge.Length < 43) throw new Fail(400, "A code challenge is required.");
            var request = StubStore.NewToken();
            var expiresAt = StubStore.Now + (long)store.GoogleLifetime.TotalMilliseconds;
            store.GoogleRequests[request] = new GoogleRequest { Challenge = challenge, Code = StubStore.NewCode(), ExpiresAt = expiresAt };
            return Results.Json(new { request, code = store.GoogleRequests[request].Code, expiresAt, platform = Str(body, "device") ?? "" });
        });
        // The sign-in service is not rebuilt: this page approves the request for the account whose
        // email is entered, as the provider would after its own sign-in.
        api.MapGet("auth/client/browser", (HttpContext context) =>
        {
            lock (store)
            {
                if (!store.GoogleRequests.TryGetValue(Query(context, "request"), out var request)) return Results.Content("<p>This sign-in request is not known.</p>", "text/html", statusCode: 404);
                var escaped = System.Net.WebUtility.HtmlEncode(Query(context, "request"));
                return Results.Content($"<!doctype html><title>Sign in</title><p>Confirm that the app shows <b>{request.Code}</b>.</p>" +
                    $"<form method=post><input type=hidden name=request value=\"{escaped}\"><label>Email <input name=email type=email></label><button>Approve</button></form>", "text/html");
            }
        });
        api.MapPost("auth/client/browser", Endpoint(async context =>
        {
            var form = await context.Request.ReadFormAsync();
            lock (store)
            {
                var account = store.Accounts.FirstOrDefault(a => a.Email == form["email"].ToString().Trim().ToLowerInvariant());
                if (!store.GoogleRequests.TryGetValue(form["request"].ToString(), out var request) || request.ExpiresAt < StubStore.Now) return Results.Content("<p>This sign-in request has expired.</p>", "text/html", statusCode: 410);
                if (account is null) return Results.Content("<p>No account uses this email.</p>", "text/html", statusCode: 404);
                request.AccountId = account.Id;
                return Results.Content("<p>Approved. Return to the app.</p>", "text/html");
            }
        }));
        Handle(api, "POST", "auth/client/poll", store, (context, body) =>
        {
            if (!store.GoogleRequests.TryGetValue(Str(body, "request") ?? "", out var request) || request.ExpiresAt < StubStore.Now)
                throw new Fail(410, "This sign-in request has expired.");
            var challenge = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(Str(body, "verifier") ?? ""))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            if (challenge != request.Challenge) throw new Fail(401, "This sign-in request belongs to another device.");
            if (request.AccountId is null || store.Find(request.AccountId) is not { } account) return Results.Json(new { state = "pending" });
            store.GoogleRequests.Remove(Str(body, "request")!);
            SignIn(context, store, account, TrustDevice(context, store, account, DeviceToken(context)));
            return Results.Json(new { state = "ready" });
        });
        Handle(api, "POST", "auth/verify", store, (context, body) =>
        {
            var user = Owner(context, store, Str(body, "accountId"));
            if (Str(body, "code") is { } code)
            {
                if (!store.TakeCode(user.Email, "email", Digits(code))) return Results.Json(new { ok = false });
                user.EmailVerified = true;
                return Ok();
            }
            store.Mail(user.Email, Str(body, "scope") == "password" ? "password" : "email");
            return Ok();
        });
        api.MapPost("auth/password", Endpoint(context => Run(context, store, body =>
        {
            var user = Owner(context, store, Str(body, "accountId"));
            var byCode = store.TakeCode(user.Email, "password", Digits(Str(body, "code")));
            if (!byCode && (user.Password.Length == 0 || user.Password != Str(body, "currentPassword"))) throw new Fail(401, "The current password is not correct.");
            var next = Str(body, "newPassword") ?? "";
            if (next.Length is < 8 or > 128) throw new Fail(400, "The new password must be 8–128 characters.");
            user.Password = next;
            // Other sessions of the account end with a password change.
            var current = context.Request.Cookies["axiom_session"];
            foreach (var token in store.Sessions.Where(s => s.Value.AccountId == user.Id && s.Key != current).Select(s => s.Key).ToList()) store.Sessions.Remove(token);
            return Ok();
        })));
        api.MapPost("auth/email", Endpoint(context => Run(context, store, body =>
        {
            var user = Owner(context, store, Str(body, "accountId"));
            if (user.Password != Str(body, "currentPassword")) throw new Fail(401, "The current password is not correct.");
            var email = (Str(body, "newEmail") ?? "").Trim().ToLowerInvariant();
            if (store.Accounts.Any(a => a.Email == email && a != user)) throw new Fail(409, "This email already has an account.");
            user.Email = email;
            user.EmailVerified = false;
            return Ok();
        })));
    }

    private static string? HandleProblem(StubStore store, string handle, Account? owner)
    {
        if (!Regex.IsMatch(handle, "^[A-Za-z0-9_&?!]{2,40}$")) return "Use 2–40 letters, digits or _&?!.";
        return store.ByHandle(handle) is { } other && other != owner ? "This user ID is taken." : null;
    }

    private static string Mask(string email)
    {
        var at = email.IndexOf('@');
        return at <= 1 ? email : email[0] + new string('*', at - 1) + email[at..];
    }

    // ---- Account settings, tracking, devices -----------------------------------------------

    private static void MapAccount(RouteGroupBuilder api, StubStore store)
    {
        Handle(api, "GET", "account/personalization", store, (context, _) =>
        {
            var user = User(context, store);
            return Results.Json(new { accountId = user.Id, age = (int?)null, preferences = user.Preferences });
        });
        Handle(api, "POST", "account/personalization", store, (context, body) =>
        {
            var user = Owner(context, store, Str(body, "accountId"));
            foreach (var (name, value) in body)
            {
                if (name is "collectActivity" or "personalizedFeed" or "foldEarlier" && value is JsonValue flag && flag.TryGetValue<bool>(out var on)) user.Preferences[name] = on;
                else if (name == "curriculum" && Str(body, name) is "auto" or "western" or "eastern") user.Preferences[name] = Str(body, name);
                else if (name is not ("accountId" or "clearHistory")) throw new Fail(400, "Unknown preference.");
            }
            user.Preferences["updatedAt"] = StubStore.Now;
            return Results.Json(new { accountId = user.Id, age = (int?)null, preferences = user.Preferences });
        });
        Handle(api, "GET", "account/email-subscription", store, (context, _) => Results.Json(new { subscribed = User(context, store).EmailSubscribed }));
        Handle(api, "POST", "account/email-subscription", store, (context, body) =>
        {
            Owner(context, store, Str(body, "accountId")).EmailSubscribed = Flag(body, "subscribed") ?? true;
            return Ok();
        });
        Handle(api, "POST", "account/privacy", store, (context, body) =>
        {
            Owner(context, store, Str(body, "accountId")).FriendSearchHidden = Flag(body, "hidden") ?? false;
            return Ok();
        });
        Handle(api, "POST", "account/locale", store, (context, body) =>
        {
            var user = Owner(context, store, Str(body, "accountId"));
            if (Str(body, "locale") is not ("en" or "zh" or "zh-hant" or "es" or "de" or "fr" or "ja" or "ko")) throw new Fail(400, "Unknown language.");
            user.Locale = Str(body, "locale")!;
            user.HideOtherLanguage = Flag(body, "hideOtherLanguage") ?? false;
            return Ok();
        });
        Handle(api, "GET", "account/notifications", store, (context, _) =>
        {
            var user = User(context, store);
            var system = user.Messages.Where(m => !m.Read).MaxBy(m => (m.CreatedAt, m.Id));
            var direct = store.DirectMessages.Where(m => m.To == user.Id && m.ReadAt is null && m.WithdrawnAt is null).MaxBy(m => (m.CreatedAt, m.Id));
            return Results.Json(new
            {
                accountId = user.Id,
                system = new { unread = Unread(user), latestId = system?.Id, latestAt = system?.CreatedAt },
                direct = new { unread = store.DirectMessages.Count(m => m.To == user.Id && m.ReadAt is null && m.WithdrawnAt is null), latestId = direct?.Id, latestAt = direct?.CreatedAt }
            });
        });
        Handle(api, "POST", "account/delete", store, (context, body) =>
        {
            var user = Owner(context, store, Str(body, "accountId"));
            if (Str(body, "code") is null)
            {
                store.Mail(user.Email, "delete");
                return Ok();
            }
            if (!store.TakeCode(user.Email, "delete", Digits(Str(body, "code")))) return Results.Json(new { ok = false, deleted = false });
            store.Accounts.Remove(user);
            foreach (var token in store.Sessions.Where(s => s.Value.AccountId == user.Id).Select(s => s.Key).ToList()) store.Sessions.Remove(token);
            store.Posts.RemoveAll(p => p.AuthorId == user.Id);
            // The other side's friends and follows simply lose the account.
            store.FriendRequests.RemoveAll(r => r.From == user.Id || r.To == user.Id);
            store.Friendships.RemoveWhere(f => f.Item1 == user.Id || f.Item2 == user.Id);
            foreach (var account in store.Accounts) account.Following.Remove(user.Id);
            return Results.Json(new { ok = true, deleted = true });
        });
        Handle(api, "POST", "appeal", store, (context, body) =>
        {
            var user = User(context, store);
            var reason = (Str(body, "reason") ?? "").Trim();
            if (body["uid"]?.GetValue<int>() != user.Uid || reason.Length is < 10 or > 2000) return Results.Json(new { ok = false });
            store.Appeals.Add((user.Uid, reason));
            return Ok();
        });
        api.MapPost("verify", Endpoint(async context =>
        {
            if (!context.Request.HasFormContentType) return Error(400, "Send the application as a form.");
            var form = await context.Request.ReadFormAsync();
            lock (store)
            {
                try
                {
                    var user = User(context, store);
                    if (form["name"].ToString().Trim().Length < 2 || form.Files.Count > 3 || form.Files.Count == 0 && form["links"].ToString().Trim().Length == 0)
                        return Results.Json(new { ok = false });
                    store.VerificationApplications.Add(new JsonObject { ["accountId"] = user.Id, ["name"] = form["name"].ToString(), ["category"] = form["category"].ToString(), ["images"] = form.Files.Count });
                    return Ok();
                }
                catch (Fail fail) { return Error(fail.Status, fail.Message); }
            }
        }));
        Handle(api, "GET", "stem-profile-survey", store, (context, _) =>
        {
            var user = User(context, store);
            return Results.Json(new { accountId = user.Id, records = user.Surveys.OrderByDescending(s => s.CreatedAt).Select(s => new { id = s.Id, createdAt = s.CreatedAt, result = s.Result }) });
        });
        Handle(api, "DELETE", "stem-profile-survey", store, (context, _) =>
            Results.Json(new { deleted = User(context, store).Surveys.RemoveAll(s => s.Id == Query(context, "id")) > 0 }));
        Handle(api, "GET", "tracking/state", store, (context, _) =>
        {
            var user = User(context, store);
            var answered = user.TrackingProgress["answers"]?.AsArray().Count ?? 0;
            return Results.Json(new { state = new { trial = new { questionsUsed = answered, questionsTotal = 50, questionsRemaining = Math.Max(0, 50 - answered), teachingPercentUsed = 0.0, branchesUsed = 0, branchesTotal = 3, bankedResets = user.BankedResets } } });
        });
        Handle(api, "POST", "tracking/banked-resets", store, (context, body) =>
        {
            var user = Owner(context, store, Str(body, "accountId"));
            if (user.BankedResets == 0) return Results.Json(new { ok = false });
            user.BankedResets--;
            user.TrackingProgress = new JsonObject();
            return Ok();
        });
        Handle(api, "GET", "tracking/progress/export", store, (context, _) =>
        {
            var user = Owner(context, store, Query(context, "accountId"));
            return Results.Json(new { version = 1, accountId = user.Id, progress = user.TrackingProgress });
        });
        Handle(api, "POST", "tracking/progress/import", store, (context, body) =>
        {
            var user = Owner(context, store, Str(body, "accountId"));
            if (body["backup"] is not JsonObject backup || backup["version"]?.GetValue<int>() != 1 || backup["progress"] is not JsonObject progress)
                return Results.Json(new { ok = false });
            user.TrackingProgress = progress.DeepClone();
            return Ok();
        });
        Handle(api, "POST", "tracking/progress/clear", store, (context, body) =>
        {
            var user = Owner(context, store, Str(body, "accountId"));
            if (Flag(body, "confirm") != true) return Results.Json(new { ok = false });
            user.TrackingProgress = new JsonObject();
            return Ok();
        });
        Handle(api, "GET", "devices", store, (context, _) =>
        {
            var user = User(context, store);
            var current = store.Sessions.GetValueOrDefault(context.Request.Cookies["axiom_session"] ?? "")?.DeviceId;
            var sessions = store.Sessions.Values.Where(s => s.AccountId == user.Id).ToList();
            return Results.Json(new
            {
                devices = store.Devices.Where(d => d.AccountId == user.Id).Select(d => new { id = d.Id, name = d.Name, userAgent = d.UserAgent, lastSeenAt = d.LastSeenAt }),
                current,
                unmatched = sessions.Count(s => s.DeviceId is null || store.Devices.All(d => d.Id != s.DeviceId))
            });
        });
        Handle(api, "PATCH", "devices", store, (context, body) =>
        {
            var user = Owner(context, store, Str(body, "accountId"));
            var device = store.Devices.FirstOrDefault(d => d.AccountId == user.Id && d.Id == Str(body, "id"));
            if (device is null) return Results.Json(new { ok = false });
            device.Name = (Str(body, "name") ?? "").Trim() is { Length: > 0 } name ? name[..Math.Min(name.Length, 60)] : null;
            return Ok();
        });
        Handle(api, "DELETE", "devices", store, (context, _) =>
        {
            var user = Owner(context, store, Query(context, "accountId"));
            var removed = Query(context, "unmatched") == "1"
                ? []
                : store.Devices.Where(d => d.AccountId == user.Id && d.Id == Query(context, "id")).ToList();
            if (removed.Count == 0 && Query(context, "unmatched") != "1") return Results.Json(new { ok = false });
            foreach (var device in removed) store.Devices.Remove(device);
            // A removed device's sessions end; "unmatched" ends the sessions of no listed device.
            foreach (var token in store.Sessions.Where(s => s.Value.AccountId == user.Id && store.Devices.All(d => d.Id != s.Value.DeviceId)).Select(s => s.Key).ToList())
                store.Sessions.Remove(token);
            return Ok();
        });
        // Catalog: the sample course, titled in the requested language.
        Handle(api, "GET", "models", store, (context, _) => Results.Json(SampleCatalog.Response(Query(context, "locale"))));
    }

    // ---- Profile, media, friends, follows --------------------------------------------------

    private static object? BannerJson(Account a) => a.BannerMediaId is null ? null : new { url = "/api/media/" + a.BannerMediaId, x = a.BannerX, y = a.BannerY };
    private static string? AvatarUrl(Account a) => a.AvatarMediaId is null ? null : "/api/media/" + a.AvatarMediaId;

    private static object ProfileJson(Account a) => new
    {
        id = a.Id, uid = a.Uid, name = a.Name, handle = a.Handle, avatarUrl = AvatarUrl(a), banner = BannerJson(a),
        birthDate = a.BirthDate, gender = a.Gender, region = a.Region, education = a.Education,
        verified = false, verification = (string?)null, emailVerified = a.EmailVerified
    };

    private static object AuthorJson(Account? a) => a is null
        ? new { id = "", uid = 0, name = "Deleted account", handle = (string?)null, avatarUrl = (string?)null, verified = false, verification = (string?)null }
        : new { id = a.Id, uid = a.Uid, name = a.Name, handle = (string?)a.Handle, avatarUrl = AvatarUrl(a), verified = false, verification = (string?)null };

    private static object Card(StubStore store, Account viewer, Account a, string? requestId = null)
    {
        var incoming = store.FriendRequests.FirstOrDefault(r => r.From == a.Id && r.To == viewer.Id);
        var relation = a == viewer ? "none" : store.AreFriends(viewer.Id, a.Id) ? "friends" : incoming is not null ? "incoming"
            : store.FriendRequests.Any(r => r.From == viewer.Id && r.To == a.Id) ? "outgoing" : "none";
        return new
        {
            id = a.Id, uid = a.Uid, name = a.Name, handle = a.Handle, avatarUrl = AvatarUrl(a), banner = BannerJson(a), verified = false,
            verification = (string?)null, relation, requestId = requestId ?? incoming?.Id, self = a == viewer
        };
    }

    private static void MapSocial(RouteGroupBuilder api, StubStore store)
    {
        Handle(api, "GET", "profile", store, (context, _) => Results.Json(new { user = ProfileJson(User(context, store)) }));
        Handle(api, "PATCH", "profile", store, (context, body) =>
        {
            var user = Owner(context, store, Str(body, "accountId"));
            foreach (var (name, value) in body)
            {
                var text = value is JsonValue v && v.TryGetValue<string>(out var s) ? s.Trim() : null;
                switch (name)
                {
                    case "name" when text is { Length: >= 1 and <= 32 }: user.Name = text; break;
                    case "handle" when text is not null:
                        if (HandleProblem(store, text, user) is { } problem) throw new Fail(409, problem);
                        user.Handle = text;
                        break;
                    case "birthDate": user.BirthDate = text; break;
                    case "gender": user.Gender = text; break;
                    case "region": user.Region = text; break;
                    case "education": user.Education = text; break;
                    case "avatarMediaId" or "bannerMediaId":
                        if (text is not null && (!store.Media.TryGetValue(text, out var media) || media.OwnerId != user.Id)) throw new Fail(400, "Upload the image first.");
                        if (name == "avatarMediaId") user.AvatarMediaId = text; else user.BannerMediaId = text;
                        break;
                    case "bannerFocus" when value is JsonObject focus:
                        user.BannerX = Math.Clamp(focus["x"]?.GetValue<int>() ?? 50, 0, 100);
                        user.BannerY = Math.Clamp(focus["y"]?.GetValue<int>() ?? 50, 0, 100);
                        break;
                    case "accountId": break;
                    default: throw new Fail(400, "The field " + name + " cannot be changed.");
                }
            }
            return Results.Json(new { user = ProfileJson(user) });
        });
        Handle(api, "POST", "media", store, (context, body) =>
        {
            var user = Owner(context, store, Str(body, "accountId"));
            byte[] bytes;
            try { bytes = Convert.FromBase64String(Str(body, "dataBase64") ?? ""); }
            catch (FormatException) { throw new Fail(400, "The image is not valid base64."); }
            if (bytes.Length is < 24 or > 524_288 || Str(body, "mime") is not ("image/png" or "image/jpeg" or "image/gif" or "image/webp")) throw new Fail(400, "Choose a PNG, JPEG, GIF or WebP image up to 512 KB.");
            var id = Guid.NewGuid().ToString("D");
            store.Media[id] = new Media { OwnerId = user.Id, Mime = Str(body, "mime")!, Bytes = bytes };
            return Results.Json(new { media = new { id } });
        });
        api.MapGet("media/{id}", (string id) =>
        {
            lock (store) return store.Media.TryGetValue(id, out var media) ? Results.Bytes(media.Bytes, media.Mime) : Error(404, "No such image.");
        });
        Handle(api, "GET", "profile/publications", store, (context, _) =>
        {
            var author = store.ByHandle(Query(context, "handle"));
            var viewer = CurrentOrNull(context, store);
            return Results.Json(new { posts = author is null ? [] : store.Posts.Where(p => p.AuthorId == author.Id && Visible(store, p, viewer)).OrderByDescending(p => p.Sequence).Select(p => PostJson(store, p, viewer)).ToList() });
        });
        Handle(api, "GET", "friends", store, (context, _) =>
        {
            var user = User(context, store);
            return Results.Json(new
            {
                friends = store.Accounts.Where(a => store.AreFriends(user.Id, a.Id)).Select(a => Card(store, user, a)),
                incoming = store.FriendRequests.Where(r => r.To == user.Id).Select(r => Card(store, user, store.Find(r.From)!, r.Id)),
                outgoing = store.FriendRequests.Where(r => r.From == user.Id).Select(r => Card(store, user, store.Find(r.To)!))
            });
        });
        Handle(api, "GET", "friends/search", store, (context, _) =>
        {
            var user = User(context, store);
            var q = Query(context, "q").Trim();
            var found = Regex.IsMatch(q, "^[0-9]{1,10}$") ? store.Accounts.FirstOrDefault(a => a.Uid.ToString() == q) : store.ByHandle(q);
            // Hidden accounts are found only by people who already know them as friends.
            if (found is not null && found != user && found.FriendSearchHidden && !store.AreFriends(user.Id, found.Id)) found = null;
            return Results.Json(new { account = found is null ? null : Card(store, user, found) });
        });
        Handle(api, "POST", "friends", store, (context, body) =>
        {
            var user = Owner(context, store, Str(body, "accountId"));
            switch (Str(body, "action"))
            {
                case "request":
                    var target = store.ByHandle(Str(body, "handle") ?? "");
                    if (target is null || target == user || store.AreFriends(user.Id, target.Id)) return Results.Json(new { ok = false });
                    // A request to someone who already asked is their request accepted.
                    if (store.FriendRequests.FirstOrDefault(r => r.From == target.Id && r.To == user.Id) is { } mutual)
                    {
                        store.FriendRequests.Remove(mutual);
                        store.Friendships.Add((user.Id, target.Id));
                    }
                    else if (!store.FriendRequests.Any(r => r.From == user.Id && r.To == target.Id))
                    {
                        store.FriendRequests.Add(new FriendRequest { From = user.Id, To = target.Id });
                        store.Notify(target, $"{user.Name} sent you a friend request. /u/{user.Handle}");
                    }
                    return Ok();
                case "respond":
                    var request = store.FriendRequests.FirstOrDefault(r => r.Id == Str(body, "requestId") && r.To == user.Id);
                    if (request is null) return Results.Json(new { ok = false });
                    store.FriendRequests.Remove(request);
                    if (Flag(body, "accept") == true) store.Friendships.Add((request.From, user.Id));
                    return Ok();
                case "remove":
                    var other = store.ByHandle(Str(body, "with") ?? "");
                    if (other is null) return Results.Json(new { ok = false });
                    store.Friendships.Remove((user.Id, other.Id));
                    store.Friendships.Remove((other.Id, user.Id));
                    store.FriendRequests.RemoveAll(r => r.From == user.Id && r.To == other.Id || r.From == other.Id && r.To == user.Id);
                    return Ok();
                default: throw new Fail(400, "Unknown friend action.");
            }
        });
        Handle(api, "GET", "follows", store, (context, _) =>
        {
            if (Query(context, "profile") is not { Length: > 0 } profileId)
            {
                var user = User(context, store);
                return Results.Json(FollowState(user));
            }
            var profile = store.Find(profileId) ?? throw new Fail(404, "No such profile.");
            var viewer = CurrentOrNull(context, store);
            var own = viewer == profile;
            var followers = store.Accounts.Where(a => a.Following.Contains(profile.Id)).ToList();
            var following = profile.Following.Select(store.Find).OfType<Account>().ToList();
            var kind = Query(context, "kind");
            var shown = kind == "following" ? own || profile.ShowFollowing : kind == "followers" ? own || profile.ShowFollowers : true;
            var list = kind == "following" ? following : kind == "followers" ? followers : [];
            var offset = int.TryParse(Query(context, "offset"), out var n) ? Math.Max(0, n) : 0;
            return Results.Json(new
            {
                following = own || profile.ShowFollowing ? following.Count : (int?)null,
                followers = own || profile.ShowFollowers ? followers.Count : (int?)null,
                hidden = !shown,
                people = shown ? list.Skip(offset).Take(50).Select(a => new { name = a.Name, handle = a.Handle }) : []
            });
        });
        Handle(api, "POST", "follows", store, (context, body) =>
        {
            var user = Owner(context, store, Str(body, "accountId"));
            var target = store.Find(Str(body, "userId") ?? "");
            if (target is null || target == user) throw new Fail(400, "You cannot follow this account.");
            if (Flag(body, "following") == true) user.Following.Add(target.Id); else user.Following.Remove(target.Id);
            return Results.Json(FollowState(user));
        });
        Handle(api, "PATCH", "follows", store, (context, body) =>
        {
            var user = Owner(context, store, Str(body, "accountId"));
            user.ShowFollowing = Flag(body, "showFollowing") ?? user.ShowFollowing;
            user.ShowFollowers = Flag(body, "showFollowers") ?? user.ShowFollowers;
            return Results.Json(new { ok = true, accountId = user.Id, showFollowing = user.ShowFollowing, showFollowers = user.ShowFollowers });
        });
        MapDm(api, store);
    }

    private static object FollowState(Account user)
        => new { accountId = user.Id, following = user.Following, privacy = new { showFollowing = user.ShowFollowing, showFollowers = user.ShowFollowers } };

    private static Account? CurrentOrNull(HttpContext context, StubStore store)
    {
        try { return context.Request.Cookies["axiom_session"] is null ? null : User(context, store); }
        catch (Fail) { return null; }
    }

    private static bool Visible(StubStore store, Post post, Account? viewer)
        => post.Visibility == "public" || viewer is not null && (post.AuthorId == viewer.Id || post.Visibility == "friends" && store.AreFriends(post.AuthorId, viewer.Id));

    // ---- Learning records and system messages ----------------------------------------------

    private static void MapLearning(RouteGroupBuilder api, StubStore store)
    {
        Handle(api, "GET", "learning", store, (context, _) =>
        {
            var user = User(context, store);
            return Results.Json(new { userId = user.Id, records = user.Learning.Values });
        });
        Handle(api, "POST", "learning", store, (context, body) =>
        {
            var user = Owner(context, store, Str(body, "accountId"));
            var modelId = Str(body, "modelId") ?? "";
            if (!Regex.IsMatch(modelId, "^[a-z][a-z0-9_]{1,63}$")) throw new Fail(400, "Unknown lesson.");
            var at = body["at"]?.GetValue<long>() ?? StubStore.Now;
            if (!user.Learning.TryGetValue(modelId, out var record))
                user.Learning[modelId] = record = new JsonObject { ["modelId"] = modelId, ["openedAt"] = 0L, ["completed"] = false, ["completedAt"] = 0L, ["bookmarked"] = false, ["bookmarkedAt"] = 0L };
            // A change older than the one already recorded for a flag does not overwrite it.
            if (Flag(body, "opened") == true && record["openedAt"]!.GetValue<long>() < at) record["openedAt"] = at;
            foreach (var flag in new[] { "completed", "bookmarked" })
            {
                if (Flag(body, flag) is { } value && record[flag + "At"]!.GetValue<long>() <= at)
                {
                    record[flag] = value;
                    record[flag + "At"] = at;
                }
            }
            return Results.Json(new { userId = user.Id, record });
        });
    }

    /// <summary>
    /// The content host: a release built from the bundled library beside this server.
    /// </summary>
    private static void MapContent(WebApplication app, StubStore store)
    {
        var bundled = Path.Combine(AppContext.BaseDirectory, "offline");
        if (File.Exists(Path.Combine(bundled, "manifest.json"))) store.Content = ContentRelease.Build(bundled);
        var content = app.MapGroup("/downloads/content");
        IResult Serve(Func<ContentRelease, byte[]?> pick, string type)
        {
            lock (store) return store.Content is { } release && pick(release) is { } bytes ? Results.Bytes(bytes, type) : Error(404, "No such content.");
        }
        content.MapGet("latest.json", () => Serve(release => release.Descriptor, "application/json"));
        content.MapGet("manifests/{hash}.json", (string hash) => Serve(release => release.ManifestSha256 == hash ? release.Manifest : null, "application/json"));
        content.MapGet("files/{hash}", (string hash) => Serve(release => release.Files.GetValueOrDefault(hash), "application/octet-stream"));
    }

    private static void MapMessages(RouteGroupBuilder api, StubStore store)
    {
        const int Page = 20;
        Handle(api, "GET", "messages", store, (context, _) =>
        {
            var user = User(context, store);
            var ordered = user.Messages.OrderByDescending(m => m.CreatedAt).ThenByDescending(m => m.Id).ToList();
            // The cursor is the id of the last message of the previous page.
            var start = Query(context, "cursor") is { Length: > 0 } cursor ? ordered.FindIndex(m => m.Id == cursor) + 1 : 0;
            var page = ordered.Skip(start).Take(Page).ToList();
            return Results.Json(new
            {
                unread = Unread(user),
                messages = page.Select(m => new { id = m.Id, body = m.Body, createdAt = m.CreatedAt }),
                nextCursor = start + Page < ordered.Count ? page[^1].Id : null
            });
        });
        Handle(api, "POST", "messages/read", store, (context, _) =>
        {
            var user = User(context, store);
            foreach (var message in user.Messages) message.Read = true;
            return Results.Json(new { ok = true, unread = 0 });
        });
    }
}
