/*
 * Builds the in-app addresses for reading or writing a post and judges every navigation inside
 * that document view, returning a DocumentDecision that says whether to show the page, close it,
 * hand off to a lesson, profile, post, sign-in or edit screen, or block it. Location produces the
 * URLs that Decide later accepts, so both must agree on paths and query names. Decide checks the
 * account and host first, then splits into write mode when no post is being read and read mode
 * otherwise. Outbound links pass through SafeExternal and then RouteTarget, which maps site links
 * back to native destinations.
 */
using System.Collections.Generic;

namespace QualeRen.Windows.Helpers;
public sealed record DocumentDecision(DocumentAction Action, string? PostId=null, System.Uri? External=null, string? LessonId=null, string? AccountId=null);
public static class NativeDocumentPolicy
{
    /// <summary>
    /// Validates every argument before building anything, then chooses the read page only when a
    /// post is given without edit; otherwise it builds the write page, which may carry an edit
    /// target, kind and language. Example: account "a1", theme "dark" and a post GUID without edit
    /// give the locale prefix plus
    /// "/client/read?accountId=a1&amp;nativeTheme=dark&amp;post=&lt;guid&gt;".
    /// </summary>
    public static System.Uri Location(string account, string locale, string theme, string? postId=null, bool edit=false, string? kind=null, string? editLanguage=null)
    {
        if (string.IsNullOrEmpty(account) || account.Length>128) throw new System.ArgumentException("Invalid account.");
        if (postId is not null && !System.Guid.TryParseExact(postId,"D",out _)) throw new System.ArgumentException("Invalid post.");
        if (edit && account=="anonymous") throw new System.ArgumentException("Editing requires an account.");
        if (kind is not null && kind is not "post" and not "article") throw new System.ArgumentException("Invalid publication kind.");
        if (editLanguage is not null && editLanguage is not "en" and not "zh") throw new System.ArgumentException("Invalid publication language.");
        var read=postId is not null && !edit;
        // Any theme other than light or dark is sent as "system".
        var query="accountId="+System.Uri.EscapeDataString(account)+"&nativeTheme="+(theme is "light" or "dark"?theme:"system");
        if(postId is not null) query+=(read?"&post=":"&edit=")+System.Uri.EscapeDataString(postId);
        if(!read && kind is "post" or "article") query+="&kind="+kind;
        if(!read && editLanguage is "en" or "zh") query+="&language="+editLanguage;
        var localePath=UriPolicy.LocalePrefix(locale);
        return new System.Uri("https://qualeren.com"+localePath+(read?"/client/read?":"/client/write?")+query);
    }
    /// <summary>
    /// Maps the flag to "zh" or "en" and leaves kind and language unset.
    /// </summary>
    public static System.Uri Location(string account, bool chinese, string theme, string? postId=null, bool edit=false)
        => Location(account, chinese ? "zh" : "en", theme, postId, edit);
    /// <summary>
    /// Every branch not explicitly allowed ends in Blocked. The account passed in must match the
    /// signed-in one, or be "anonymous" when nobody is signed in.
    /// </summary>
    public static DocumentDecision Decide(System.Uri uri,string account,string? currentAccount,string? readPostId)
    {
        var blocked=new DocumentDecision(DocumentAction.Blocked);
        // Comparing the escaped and unescaped path rejects any path that contains a percent escape
        // or a character that would need escaping.
        if(account!=(currentAccount??"anonymous") || string.IsNullOrEmpty(account) || !uri.IsAbsoluteUri || uri.Scheme!="https" || uri.Host!="qualeren.com" || uri.Port!=443 || uri.UserInfo.Length!=0 || uri.GetComponents(System.UriComponents.Path,System.UriFormat.UriEscaped)!=uri.GetComponents(System.UriComponents.Path,System.UriFormat.Unescaped)) return blocked;
        // This finds the first slash after the scheme separator, so the raw path below is taken
        // from the original text before Uri normalises it.
        var authority=uri.OriginalString.IndexOf('/',uri.OriginalString.IndexOf("://",System.StringComparison.Ordinal)+3);
        if(authority>=0 && uri.OriginalString[authority..].Split('?','#')[0].Contains('%')) return blocked;
        var query=new System.Collections.Generic.Dictionary<string,System.Collections.Generic.List<string>>(System.StringComparer.Ordinal);
        // Repeated names are collected into lists rather than overwritten, and '+' is read as a
        // space.
        try{foreach(var part in uri.Query.TrimStart('?').Split('&',System.StringSplitOptions.RemoveEmptyEntries)){var kv=part.Split('=',2);var name=System.Uri.UnescapeDataString(kv[0].Replace('+',' '));var value=kv.Length==2?System.Uri.UnescapeDataString(kv[1].Replace('+',' ')):"";if(!query.TryGetValue(name,out var values))query[name]=values=new();values.Add(value);}}catch(System.UriFormatException){return blocked;}
        // Returns the value only when the name occurs exactly once, so a duplicated accountId or
        // post yields null and fails the comparisons below.
        string? One(string name)=>query.TryGetValue(name,out var values)&&values.Count==1?values[0]:null;
        if(One("accountId")!=account)return blocked;
        var path=uri.AbsolutePath;
        // Write mode is signed-in only and refuses fragments. Cancel and done are accepted only
        // without a locale prefix.
        if(readPostId is null){
            if(account=="anonymous"||uri.Fragment.Length!=0)return blocked;
            var write=path is "/client/write" or "/zh/client/write" or "/de/client/write" or "/es/client/write" or "/fr/client/write" or "/ja/client/write" or "/ko/client/write" or "/zh-hans/client/write" or "/zh-hant/client/write";
            if(write){
                if(query.TryGetValue("kind",out var kinds)&&(kinds.Count!=1||kinds[0] is not ("post" or "article")))return blocked;
                if(query.TryGetValue("language",out var languages)&&(languages.Count!=1||languages[0] is not ("en" or "zh")))return blocked;
                return new DocumentDecision(DocumentAction.Document);
            }
            if(path=="/client/write/cancel")return new DocumentDecision(DocumentAction.Close);
            // The done page must carry a post id in hyphenated GUID form, which is passed on as
            // the published post.
            if(path=="/client/write/done"&&System.Guid.TryParseExact(One("post"),"D",out _))return new DocumentDecision(DocumentAction.Published,One("post"));
            return blocked;
        }
        var read=path is "/client/read" or "/zh/client/read" or "/de/client/read" or "/es/client/read" or "/fr/client/read" or "/ja/client/read" or "/ko/client/read" or "/zh-hans/client/read" or "/zh-hant/client/read";
        // The read page itself may carry a fragment, because the fragment check comes after this
        // return.
        if(read)return One("post")==readPostId?new DocumentDecision(DocumentAction.Document):blocked;
        if(uri.Fragment.Length!=0)return blocked;
        if(path=="/client/read/close")return new DocumentDecision(DocumentAction.Close);
        // Edit is offered only to a signed-in account and sign-in only to the anonymous one, and
        // both must name the post being read.
        if(path=="/client/read/edit"&&account!="anonymous"&&One("post")==readPostId)return new DocumentDecision(DocumentAction.Edit,readPostId);
        if(path=="/client/read/signin"&&account=="anonymous"&&One("post")==readPostId)return new DocumentDecision(DocumentAction.SignIn);
        // The target URL must be 1 to 4096 characters, absolute and pass SafeExternal before it is
        // routed.
        if(path=="/client/read/open"){var url=One("url");if(url is{Length:>0 and <=4096}&&System.Uri.TryCreate(url,System.UriKind.Absolute,out var target)&&SafeExternal(target))return RouteTarget(target);}
        return blocked;
    }
    public static DocumentDecision ExternalNavigation(System.Uri uri)
        => uri.IsAbsoluteUri && SafeExternal(uri)?RouteTarget(uri):new DocumentDecision(DocumentAction.Blocked);
    /// <summary>
    /// The host is compared case-insensitively here, unlike in Decide. A GUID is normalised to
    /// lowercase hyphenated form, so "/zh/forum/posts/ABCD…" yields the lowercase id. Anything
    /// unmatched falls through to External.
    /// </summary>
    public static DocumentDecision RouteTarget(System.Uri target)
    {
        if(target.Scheme=="https"&&string.Equals(target.Host,"qualeren.com",System.StringComparison.OrdinalIgnoreCase)&&target.Port==443&&target.UserInfo.Length==0){
            var lesson=UriPolicy.ExtractLessonId(target);if(lesson is not null)return new DocumentDecision(DocumentAction.Lesson,External:target,LessonId:lesson);
            var profile=ProfileRoute.Match(target.AbsolutePath);if(profile.Success)return new DocumentDecision(DocumentAction.Profile,External:target,AccountId:profile.Groups[1].Value);
            // The regex only checks 36 hex-or-hyphen characters, so TryParseExact enforces the
            // real GUID layout.
            var post=PostRoute.Match(target.AbsolutePath);if(post.Success&&System.Guid.TryParseExact(post.Groups[1].Value,"D",out var id))return new DocumentDecision(DocumentAction.Post,id.ToString("D"),target);
        }
        return new DocumentDecision(DocumentAction.External,External:target);
    }
    private static readonly System.Text.RegularExpressions.Regex ProfileRoute=new(@"^/(?:(?:zh-hans|zh-hant|zh|de|es|fr|ja|ko)/)?u/([A-Za-z0-9_-]{1,40})/?$",System.Text.RegularExpressions.RegexOptions.CultureInvariant|System.Text.RegularExpressions.RegexOptions.Compiled);
    private static readonly System.Text.RegularExpressions.Regex PostRoute=new(@"^/(?:(?:zh-hans|zh-hant|zh|de|es|fr|ja|ko)/)?forum/posts/([0-9a-fA-F-]{36})/?$",System.Text.RegularExpressions.RegexOptions.CultureInvariant|System.Text.RegularExpressions.RegexOptions.Compiled);
    /// <summary>
    /// Allows only https links with a host and no user info, and mailto links with a usable
    /// address.
    /// </summary>
    private static bool SafeExternal(System.Uri uri)
    {
        if(uri.Scheme=="https")return uri.UserInfo.Length==0&&uri.Host.Length>0;
        if(uri.Scheme!="mailto")return false;
        // Skips the seven characters "mailto:" and keeps the unescaped address before any '?' or
        // '#'.
        var text=uri.OriginalString;var value=System.Uri.UnescapeDataString(text[7..].Split('?','#')[0]);
        // Rejects an empty address, one starting with "//", and any CR or LF that would split the
        // header.
        return value.Length>0&&!value.StartsWith("//",System.StringComparison.Ordinal)&&!value.Contains('\r')&&!value.Contains('\n');
    }
}
