/*
 * Builds the URLs for the native progress-tracking view and judges each navigation inside it,
 * returning a TrackingDecision for lessons, external pages, progress export, closing or staying in
 * tracking. ValidAccount and ValidPath are shared by Location and Decide, so a path accepted for
 * building is also recognised when navigating. WebsitePath turns a public tracking or
 * privacy-settings link into the client path that Location accepts. StripLocalePrefix lets both
 * methods treat prefixed and unprefixed site paths alike.
 */
using System.Collections.Generic;

namespace QualeRen.Windows.Helpers;
public sealed record TrackingDecision(TrackingAction Action,string? ModelId=null,System.Uri? External=null);
public static class NativeTrackingPolicy
{
    public static bool ValidAccount(string account)
        => account?.Length is > 0 and <=128 && account!="anonymous" && System.Linq.Enumerable.All(account,c=>System.Char.IsAsciiLetterOrDigit(c)||c is '-' or '_');
    public static bool ValidPath(string path)
        => path is "" or "/" or "/settings" || System.Text.RegularExpressions.Regex.IsMatch(path,@"^/(?:test|branch|learn|lesson)/[A-Za-z0-9_-]{1,128}$",System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    public static System.Uri Location(string account,string locale,string theme,string path="")
    {
        if(!ValidAccount(account)||!ValidPath(path))throw new System.ArgumentException("Invalid tracking destination.");
        // TrimEnd makes "/" and "" build the same URL. Example: "u1", "en", "x", "/lesson/a1"
        // gives "/client/tracking/lesson/a1?accountId=u1&locale=…&nativeTheme=system".
        var localised=UiText.Normalize(locale);var route=path.TrimEnd('/');
        return new System.Uri("https://qualeren.com/client/tracking"+route+"?accountId="+System.Uri.EscapeDataString(account)+"&locale="+localised+"&nativeTheme="+(theme is "light" or "dark"?theme:"system"));
    }
    public static System.Uri Location(string account,bool chinese,string theme,string path="")
        => Location(account,chinese?"zh":"en",theme,path);
    public static string StripLocalePrefix(string absolutePath)
    {
        // Keeps the slash that follows the prefix, so "/de/tracking/test/x" becomes
        // "/tracking/test/x". A bare "/zh" without a trailing slash is left unchanged.
        foreach(var prefix in new[]{"/zh-hans/","/zh-hant/","/zh/","/de/","/es/","/fr/","/ja/","/ko/"})if(absolutePath.StartsWith(prefix,System.StringComparison.Ordinal))return absolutePath[(prefix.Length-1)..];
        return absolutePath;
    }
    public static string? WebsitePath(System.Uri uri)
    {
        // Returns null for any link outside the site, and for any path that is not a tracking or
        // privacy-settings route.
        if(!uri.IsAbsoluteUri||uri.Scheme!="https"||uri.Host!="qualeren.com"||uri.Port!=443||uri.UserInfo.Length!=0)return null;
        var authority=uri.OriginalString.IndexOf('/',uri.OriginalString.IndexOf("://",System.StringComparison.Ordinal)+3);
        if(authority<0)return null;
        string decoded=uri.OriginalString[authority..].Split('?','#')[0];
        // The raw path is checked before Uri normalisation can remove escapes, backslashes or dot
        // segments.
        if(decoded.Contains('%')||decoded.Contains('\\')||System.Linq.Enumerable.Any(decoded.Split('/'),part=>part is "."or".."))return null;
        var localeNeutral=StripLocalePrefix(uri.AbsolutePath);
        // Index 9 skips "/tracking", so "/tracking/learn/b2" yields "/learn/b2" and plain
        // "/tracking" yields "".
        if(localeNeutral.StartsWith("/tracking",System.StringComparison.Ordinal)&&ValidPath(localeNeutral[9..]))return localeNeutral[9..];
        return localeNeutral=="/settings/privacy"?"/settings":null;
    }
    public static TrackingDecision Decide(System.Uri uri,string account,string? currentAccount)
    {
        var blocked=new TrackingDecision(TrackingAction.Blocked);
        // Only the signed-in, valid, non-anonymous account may navigate. Other https hosts are
        // handed out as External, without any query checks.
        if(!ValidAccount(account)||account!=currentAccount||!uri.IsAbsoluteUri||uri.Scheme!="https"||uri.UserInfo.Length!=0||uri.Port!=443||uri.Host.Length==0)return blocked;
        if(uri.Host!="qualeren.com")return new TrackingDecision(TrackingAction.External,External:uri);
        var authority=uri.OriginalString.IndexOf('/',uri.OriginalString.IndexOf("://",System.StringComparison.Ordinal)+3);
        if(authority<0)return blocked;
        string decoded=uri.OriginalString[authority..].Split('?','#')[0];
        if(decoded.Contains('%')||decoded.Contains('\\')||System.Linq.Enumerable.Any(decoded.Split('/'),part=>part is "."or".."))return blocked;
        var route=StripLocalePrefix(uri.AbsolutePath);
        // Lesson links are routed before any query validation, so their parameters are not
        // inspected.
        var lesson=UriPolicy.ExtractLessonId(uri);
        if(lesson!=null)return new TrackingDecision(TrackingAction.Lesson,lesson);
        if(route is "/privacy" or "/terms" or "/ai-use" or "/tutorial" or "/policies"||route.StartsWith("/policies/",System.StringComparison.Ordinal))return new TrackingDecision(TrackingAction.External,External:uri);
        var query=new Dictionary<string,System.Collections.Generic.List<string>>(System.StringComparer.Ordinal);
        try{
            foreach(var part in uri.Query.TrimStart('?').Split('&',System.StringSplitOptions.RemoveEmptyEntries)){var kv=part.Split('=',2);var name=System.Uri.UnescapeDataString(kv[0].Replace('+',' '));var value=kv.Length==2?System.Uri.UnescapeDataString(kv[1].Replace('+',' ')):"";if(!query.TryGetValue(name,out var values))query[name]=values=new();values.Add(value);}
        }catch(System.UriFormatException){return blocked;}
        if(!query.TryGetValue("accountId",out var ids)||ids.Count!=1||ids[0]!=account)return blocked;
        // Every parameter must appear exactly once, not only accountId.
        if(System.Linq.Enumerable.Any(query,entry=>entry.Value.Count!=1))return blocked;
        if(route=="/api/tracking/progress/export"){
            // Export allows no parameter other than accountId and no fragment.
            if(uri.Fragment.Length!=0||query.Count!=1)return blocked;
            return new TrackingDecision(TrackingAction.Export);
        }
        // Pages in the view may carry only accountId, locale and nativeTheme, each limited to the
        // listed values.
        if(System.Linq.Enumerable.Any(query.Keys,key=>key is not ("accountId" or "locale" or "nativeTheme")))return blocked;
        if(query.TryGetValue("locale",out var locales)&&locales[0] is not ("en" or "zh" or "zh-hant" or "de" or "es" or "fr" or "ja" or "ko"))return blocked;
        if(query.TryGetValue("nativeTheme",out var themes)&&themes[0] is not ("light" or "dark" or "system"))return blocked;
        if(route=="/client/tracking/close"){
            // The close capability is exact-path, not a syntactic
            // prefix of the tracking surface.
            if(uri.Fragment.Length!=0)return blocked;
            return new TrackingDecision(TrackingAction.Close);
        }
        // Index 16 skips "/client/tracking". Because the route has already been stripped of its
        // locale prefix, a prefixed client path is accepted too.
        if(route.StartsWith("/client/tracking",System.StringComparison.Ordinal)&&ValidPath(route[16..]))return new TrackingDecision(TrackingAction.Tracking);
        return blocked;
    }
}
