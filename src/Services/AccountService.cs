/*
 * Wraps the account-related server endpoints (personalization, profile, friends, follows,
 * verification, tracking progress, devices) behind methods keyed by an account id. Nearly every
 * method calls RequireAccount before the request and again after the await, so a result that
 * arrives after the signed-in user has changed is thrown away as an OperationCanceledException.
 * Reads go through ReadAsync, which turns a null body into a BadGateway ApiException. Writes go
 * through WriteAsync or RequireOk, which demand an Ok confirmation. Input is validated locally
 * with ArgumentException before any request, and several responses must echo the caller's account
 * id.
 */
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using QualeRen.Windows.Helpers;
using QualeRen.Windows.Models;

namespace QualeRen.Windows.Services;

public sealed class AccountService
{
    private readonly ApiClient _api;
    /// <summary>
    /// Only CurrentUser is read from _auth, to compare the signed-in user's id against the id each
    /// call was started for.
    /// </summary>
    private readonly AuthService _auth;
    public AccountService(ApiClient api, AuthService auth) { _api = api; _auth = auth; }

    /// <summary>
    /// The check also fails when no user is signed in, since a null CurrentUser yields a null Id
    /// that differs from any non-empty accountId. Throwing OperationCanceledException with the
    /// token lets callers handle an account switch the same way as cancellation.
    /// </summary>
    public void RequireAccount(string accountId, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        if (string.IsNullOrEmpty(accountId) || _auth.CurrentUser?.Id != accountId) throw new OperationCanceledException("The account changed.", token);
    }
    /// <summary>
    /// ReadAsync already rejects an account switch on the client, and this extra AccountId
    /// comparison also rejects a body the server produced for a different account.
    /// </summary>
    public async Task<PersonalizationResponse> PersonalizationAsync(string accountId, CancellationToken token = default)
    { var r=await ReadAsync<PersonalizationResponse>(accountId,"api/account/personalization",token); if(r.AccountId!=accountId) throw new OperationCanceledException("The account changed.",token); return r; }
    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, a non-curriculum call fails when the field is not
    /// one of the four known names or when the value is not a bool. The body carries accountId plus
    /// one key named by field, so field "foldEarlier" with true sends
    /// {"accountId":id,"foldEarlier":true}.
    /// </summary>
    public async Task<PersonalizationResponse> SetPersonalizationAsync(string accountId,string field,object value,CancellationToken token=default)
    { RequireAccount(accountId,token); if(field=="curriculum"){if(value is not string s||s!="auto"&&s!="western"&&s!="eastern")throw new ArgumentException("Invalid curriculum.");} else if(field!="collectActivity"&&field!="personalizedFeed"&&field!="foldEarlier"&&field!="clearHistory"||value is not bool)throw new ArgumentException("Invalid preference."); var body=new Dictionary<string,object?>{["accountId"]=accountId,[field]=value}; var r=await _api.PostAsync<PersonalizationResponse>("api/account/personalization",body,token); RequireAccount(accountId,token); if(r?.AccountId!=accountId) throw new OperationCanceledException("The account changed.",token); return r; }
    /// <summary>
    /// The second RequireAccount runs after the response arrives, so even a successful GET for a
    /// previous account is discarded rather than returned. The where T:class constraint lets ??
    /// detect an empty body.
    /// </summary>
    private async Task<T> ReadAsync<T>(string accountId,string path,CancellationToken token) where T:class
    { RequireAccount(accountId,token); var r=await _api.GetAsync<T>(path,token); RequireAccount(accountId,token); return r??throw new ApiException(HttpStatusCode.BadGateway,"The server returned an empty response.",null); }
    /// <summary>
    /// A response with no User also fails here, because null never equals the non-empty accountId
    /// that RequireAccount has already verified.
    /// </summary>
    public async Task<ProfileDto> ProfileAsync(string accountId, CancellationToken token = default)
    { var r=await ReadAsync<ProfileResponse>(accountId,"api/profile",token); if(r.User?.Id!=accountId) throw new OperationCanceledException("The account changed.",token); return r.User; }
    /// <summary>
    /// The caller's dictionary is copied and not modified. An accountId key inside fields is
    /// overwritten with the verified id.
    /// </summary>
    public async Task<ProfileDto> SaveProfileAsync(string accountId, Dictionary<string,object?> fields, CancellationToken token=default)
    { RequireAccount(accountId,token); var body=new Dictionary<string,object?>(fields){["accountId"]=accountId}; var r=await _api.PatchAsync<ProfileResponse>("api/profile",body,token); RequireAccount(accountId,token); if(r?.User?.Id!=accountId) throw new OperationCanceledException("The account changed.",token); return r.User; }
    /// <summary>
    /// Accepts sizes from 24 to 524288 bytes inclusive and only the four exact MIME strings. The
    /// bytes travel as base64 in a JSON body, so a 524288-byte image becomes 4×⌈524288/3⌉ = 699052
    /// characters. The returned media must carry an Id that parses as a Guid.
    /// </summary>
    public async Task<UploadedMediaDto> UploadImageAsync(string accountId,byte[] bytes,string mime,CancellationToken token=default)
    { RequireAccount(accountId,token); if(bytes.Length<24||bytes.Length>524288) throw new ArgumentException("Choose an image between 24 bytes and 512 KB."); if(mime is not("image/png" or "image/jpeg" or "image/gif" or "image/webp")) throw new ArgumentException("Choose a PNG, JPEG, GIF or WebP image."); var body=new{accountId,mime,dataBase64=Convert.ToBase64String(bytes)}; var r=await _api.PostAsync<MediaUploadResponse>("api/media",body,token); RequireAccount(accountId,token); var media=r?.Media; if(media is null||!Guid.TryParse(media.Id,out _)) throw new ApiException(HttpStatusCode.BadGateway,"The upload returned no image.",null); return media; }
    public Task<FriendsResponse> FriendsAsync(string accountId,CancellationToken token=default)=>ReadAsync<FriendsResponse>(accountId,"api/friends",token);
    /// <summary>
    /// After trimming, the query must be 1–10 digits, or an optional @ followed by 1–40 characters
    /// from letters, digits, _, &amp;, ? and !. Escaping keeps &amp; and ? from splitting the query
    /// string. A null Account is returned as-is, with no exception.
    /// </summary>
    public async Task<FriendCardDto?> FindFriendAsync(string accountId,string query,CancellationToken token=default)
    { query=query.Trim(); if(!Regex.IsMatch(query,"^(?:[0-9]{1,10}|@?[A-Za-z0-9_&?!]{1,40})$",RegexOptions.CultureInvariant)) throw new ArgumentException("Enter a numeric UID or @user ID."); var r=await ReadAsync<FriendSearchResponse>(accountId,"api/friends/search?q="+Uri.EscapeDataString(query),token); return r.Account; }
    /// <summary>
    /// The three friend actions post to the same path and are told apart by the action field.
    /// </summary>
    public Task RequestFriendAsync(string accountId,string handle,CancellationToken token=default)=>WriteAsync(accountId,"api/friends",new{accountId,action="request",handle},token);
    public Task RespondFriendAsync(string accountId,string requestId,bool accept,CancellationToken token=default)=>WriteAsync(accountId,"api/friends",new{accountId,action="respond",requestId,accept},token);
    /// <summary>
    /// Here the handle is sent under the key "with".
    /// </summary>
    public Task RemoveFriendAsync(string accountId,string handle,CancellationToken token=default)=>WriteAsync(accountId,"api/friends",new Dictionary<string,object?>{["accountId"]=accountId,["action"]="remove",["with"]=handle},token);

    /// <summary>
    /// As with personalization, the echoed AccountId must match the id the call was made for.
    /// </summary>
    public async Task<FollowsStateResponse> FollowsStateAsync(string accountId,CancellationToken token=default)
    { var r=await ReadAsync<FollowsStateResponse>(accountId,"api/follows",token); if(r.AccountId!=accountId) throw new OperationCanceledException("The account changed.",token); return r; }
    /// <summary>
    /// Public profile read with no account checks. kind and offset are added only for "following"
    /// or "followers", and offset is clamped so -5 becomes 0. A null body yields an empty response
    /// object instead of an exception.
    /// </summary>
    public async Task<ProfileFollowsResponse> ProfileFollowsAsync(string targetUserId,string? kind=null,int offset=0,CancellationToken token=default)
    { var path="api/follows?profile="+Uri.EscapeDataString(targetUserId); if(kind is "following" or "followers") path+="&kind="+kind+"&offset="+Math.Max(0,offset); return await _api.GetAsync<ProfileFollowsResponse>(path,token)??new(); }
    /// <summary>
    /// Unlike FollowsStateAsync, the returned state is not compared against accountId. Only a null
    /// body is rejected.
    /// </summary>
    public async Task<FollowsStateResponse> SetFollowingAsync(string accountId,string targetUserId,bool active,CancellationToken token=default)
    { RequireAccount(accountId,token); var r=await _api.PostAsync<FollowsStateResponse>("api/follows",new{accountId,userId=targetUserId,following=active},token); RequireAccount(accountId,token); return r??throw new ApiException(HttpStatusCode.BadGateway,"The server returned an empty response.",null); }
    public async Task SetFollowPrivacyAsync(string accountId,bool showFollowing,bool showFollowers,CancellationToken token=default)
    { RequireAccount(accountId,token); var r=await _api.PatchAsync<AccountWriteResponse>("api/follows",new{accountId,showFollowing,showFollowers},token); RequireAccount(accountId,token); RequireOk(r); }

    public async Task<ProfilePublicationsResponse> ProfilePublicationsAsync(string handle,CancellationToken token=default)
    { var h=handle.Trim().TrimStart('@'); return await _api.GetAsync<ProfilePublicationsResponse>("api/profile/publications?handle="+Uri.EscapeDataString(h),token)??new(); }

    public Task<EmailSubscriptionDto> EmailSubscriptionAsync(string accountId,CancellationToken token=default)=>ReadAsync<EmailSubscriptionDto>(accountId,"api/account/email-subscription",token);
    public Task SetPrivacyAsync(string accountId,bool hidden,CancellationToken token=default)=>WriteAsync(accountId,"api/account/privacy",new{accountId,hidden},token);
    public Task SetEmailSubscriptionAsync(string accountId,bool subscribed,CancellationToken token=default)=>WriteAsync(accountId,"api/account/email-subscription",new{accountId,subscribed},token);
    /// <summary>
    /// The locale goes through UiText.Normalize before it is posted.
    /// </summary>
    public Task SetLocaleAsync(string accountId,string locale,bool hideOtherLanguage,CancellationToken token=default)
        {var l=UiText.Normalize(locale);return WriteAsync(accountId,"api/account/locale",new{accountId,locale=l,hideOtherLanguage},token);}
    /// <summary>
    /// Shares the verify endpoint with the email methods. The scope field marks this request as a
    /// password code.
    /// </summary>
    public Task SendPasswordCodeAsync(string accountId,CancellationToken token=default)=>WriteAsync(accountId,"api/auth/verify",new{accountId,scope="password"},token);
    /// <summary>
    /// A body without a code asks the endpoint to send one. Anything but Ok == true is reported as
    /// BadGateway.
    /// </summary>
    public async Task<EmailVerifyResponse> SendEmailVerificationCodeAsync(string accountId,CancellationToken token=default)
    { RequireAccount(accountId,token); var r=await _api.PostAsync<EmailVerifyResponse>("api/auth/verify",new{accountId},token); RequireAccount(accountId,token); return r?.Ok==true?r:throw new ApiException(HttpStatusCode.BadGateway,"Could not send verification code.",null); }
    /// <summary>
    /// Every non-digit is stripped, so "123-456" and "123 456" both become "123456". A null code
    /// becomes empty and fails the exact six-digit rule. A rejected code is reported as BadRequest,
    /// not BadGateway.
    /// </summary>
    public async Task<EmailVerifyResponse> VerifyEmailCodeAsync(string accountId,string code,CancellationToken token=default)
    { RequireAccount(accountId,token); var c=Regex.Replace(code??"","\\D",""); if(c.Length!=6) throw new ArgumentException("Enter the 6-digit verification code."); var r=await _api.PostAsync<EmailVerifyResponse>("api/auth/verify",new{accountId,code=c},token); RequireAccount(accountId,token); return r?.Ok==true?r:throw new ApiException(HttpStatusCode.BadRequest,"Verification code was not accepted.",null); }
    /// <summary>
    /// Posting to the delete endpoint without a code requests the confirmation code.
    /// ConfirmDeleteAccountAsync then sends it.
    /// </summary>
    public async Task SendDeleteAccountCodeAsync(string accountId,CancellationToken token=default)
    { RequireAccount(accountId,token); var r=await _api.PostAsync<AccountWriteResponse>("api/account/delete",new{accountId},token); RequireAccount(accountId,token); RequireOk(r); }
    /// <summary>
    /// There is no RequireAccount after this await, so a confirmed deletion result is returned even
    /// if the signed-in user changed meanwhile. Both Ok and Deleted must be true.
    /// </summary>
    public async Task<AccountDeleteResponse> ConfirmDeleteAccountAsync(string accountId,string code,CancellationToken token=default)
    { RequireAccount(accountId,token); var c=Regex.Replace(code??"","\\D",""); if(c.Length!=6) throw new ArgumentException("Enter the 6-digit confirmation code."); var r=await _api.PostAsync<AccountDeleteResponse>("api/account/delete",new{accountId,code=c},token); if(r?.Ok!=true||!r.Deleted) throw new ApiException(HttpStatusCode.BadRequest,"Account deletion was not confirmed.",null); return r; }
    /// <summary>
    /// The reason is trimmed before the 10–2000 character check. The body carries uid and reason
    /// but not accountId, so the account check guards only the local session.
    /// </summary>
    public async Task SubmitAppealAsync(string accountId,int uid,string reason,CancellationToken token=default)
    { RequireAccount(accountId,token); var r=(reason??"").Trim(); if(r.Length<10||r.Length>2000) throw new ArgumentException("Appeal reason must be 10–2,000 characters."); var write=await _api.PostAsync<AccountWriteResponse>("api/appeal",new{uid,reason=r},token); RequireAccount(accountId,token); RequireOk(write); }
    /// <summary>
    /// The checks run in order: name of at least 2 characters, achievements of at least 5, at most
    /// 3 images, and at least one image or a non-blank link. Text parts are trimmed and consent is
    /// always "yes". Each image is added under "images" with its own content type and file name.
    /// Disposing the form at the end also disposes the parts it holds.
    /// </summary>
    public async Task<VerificationApplyResponse> SubmitVerificationAsync(string accountId,string realName,string category,string title,string achievements,string links,IReadOnlyList<(string FileName,string Mime,byte[] Bytes)> images,CancellationToken token=default)
    { RequireAccount(accountId,token); if(realName.Trim().Length<2) throw new ArgumentException("Enter your full name or organization (at least 2 characters)."); if(achievements.Trim().Length<5) throw new ArgumentException("Describe your background or achievements (at least 5 characters)."); if(images.Count>3) throw new ArgumentException("Upload at most 3 proof images."); if(images.Count==0&&string.IsNullOrWhiteSpace(links)) throw new ArgumentException("Provide at least one proof link or one proof image."); using var form=new MultipartFormDataContent(){{new StringContent(realName.Trim()),"name"},{new StringContent(category.Trim()),"category"},{new StringContent(title.Trim()),"title"},{new StringContent(achievements.Trim()),"achievements"},{new StringContent(links.Trim()),"links"},{new StringContent("yes"),"consent"}}; foreach(var image in images){var content=new ByteArrayContent(image.Bytes);content.Headers.ContentType=new System.Net.Http.Headers.MediaTypeHeaderValue(image.Mime);form.Add(content,"images",image.FileName);} var r=await _api.PostMultipartAsync<VerificationApplyResponse>("api/verify",form,token); RequireAccount(accountId,token); return r?.Ok==true?r!:throw new ApiException(HttpStatusCode.BadGateway,"The verification application was not accepted.",null); }
    /// <summary>
    /// The before cursor is added only when it is non-blank. The echoed AccountId must match.
    /// </summary>
    public async Task<StemSurveyHistoryResponse> StemSurveysAsync(string accountId,string? before=null,CancellationToken token=default)
    { var path="api/stem-profile-survey"+(string.IsNullOrWhiteSpace(before)?"":"?before="+Uri.EscapeDataString(before)); var r=await ReadAsync<StemSurveyHistoryResponse>(accountId,path,token); if(r.AccountId!=accountId) throw new OperationCanceledException("The account changed.",token); return r; }
    /// <summary>
    /// Success requires Deleted == true, so a null body or Deleted false both throw.
    /// </summary>
    public async Task DeleteStemSurveyAsync(string accountId,string id,CancellationToken token=default)
    { RequireAccount(accountId,token); var r=await _api.DeleteAsync<StemSurveyDeleteResponse>("api/stem-profile-survey?id="+Uri.EscapeDataString(id),token); RequireAccount(accountId,token); if(r?.Deleted!=true) throw new ApiException(HttpStatusCode.BadGateway,"Could not delete the survey record.",null); }
    /// <summary>
    /// A missing body or a missing state returns null rather than throwing.
    /// </summary>
    public async Task<TrackingStateDto?> TrackingStateAsync(string accountId,CancellationToken token=default)
    { RequireAccount(accountId,token); var r=await _api.GetAsync<TrackingStateResponse>("api/tracking/state",token); RequireAccount(accountId,token); return r?.State; }
    /// <summary>
    /// A blank resetId sends only accountId. Otherwise the trimmed id is included. The server must
    /// answer Ok == true.
    /// </summary>
    public async Task ConsumeBankedResetAsync(string accountId,string? resetId=null,CancellationToken token=default)
    { RequireAccount(accountId,token); object body=string.IsNullOrWhiteSpace(resetId)?new{accountId}:new{accountId,id=resetId.Trim()}; var r=await _api.PostAsync<BankedResetConsumeResponse>("api/tracking/banked-resets",body,token); RequireAccount(accountId,token); if(r?.Ok!=true) throw new ApiException(HttpStatusCode.BadGateway,"No Banked Reset could be applied.",null); }
    /// <summary>
    /// The export is returned as raw JSON with no typed model. The account id travels in the query
    /// string.
    /// </summary>
    public async Task<JsonElement> ExportTrackingProgressAsync(string accountId,CancellationToken token=default)
    { RequireAccount(accountId,token); var r=await _api.GetAsync<JsonElement>("api/tracking/progress/export?accountId="+Uri.EscapeDataString(accountId),token); RequireAccount(accountId,token); return r; }
    /// <summary>
    /// The backup element is posted unchanged inside the body next to accountId.
    /// </summary>
    public async Task ImportTrackingProgressAsync(string accountId,JsonElement backup,CancellationToken token=default)
    { RequireAccount(accountId,token); var r=await _api.PostAsync<AccountWriteResponse>("api/tracking/progress/import",new{accountId,backup},token); RequireAccount(accountId,token); RequireOk(r); }
    public async Task ClearTrackingProgressAsync(string accountId,CancellationToken token=default)
    { RequireAccount(accountId,token); var r=await _api.PostAsync<AccountWriteResponse>("api/tracking/progress/clear",new{accountId,confirm=true},token); RequireAccount(accountId,token); RequireOk(r); }
    /// <summary>
    /// Only the new password's length (8–128) is checked locally. The code may be null. Like
    /// ChangeEmailAsync, this call goes through PostCredentialAsync rather than PostAsync.
    /// </summary>
    public async Task ChangePasswordAsync(string accountId,string currentPassword,string newPassword,string? code,CancellationToken token=default)
    { RequireAccount(accountId,token); if(newPassword.Length is<8 or>128) throw new ArgumentException("The new password must be 8–128 characters."); var r=await _api.PostCredentialAsync<AccountWriteResponse>("api/auth/password",new{accountId,currentPassword,newPassword,code},token); RequireAccount(accountId,token); RequireOk(r); }
    public Task<DevicesResponse> DevicesAsync(string accountId,CancellationToken token=default)=>ReadAsync<DevicesResponse>(accountId,"api/devices",token);
    public async Task ChangeEmailAsync(string accountId,string currentPassword,string newEmail,CancellationToken token=default)
    { RequireAccount(accountId,token); newEmail=newEmail.Trim().ToLowerInvariant(); if(newEmail.Length>254||!Regex.IsMatch(newEmail,"^[^\\s@]+@[^\\s@]+\\.[^\\s@]+$",RegexOptions.CultureInvariant)) throw new ArgumentException("Enter a valid email address."); var r=await _api.PostCredentialAsync<AccountWriteResponse>("api/auth/email",new{accountId,currentPassword,newEmail},token); RequireAccount(accountId,token); RequireOk(r); }
    /// <summary>
    /// The new device name is trimmed before sending.
    /// </summary>
    public async Task RenameDeviceAsync(string accountId,string id,string name,CancellationToken token=default)
    { RequireAccount(accountId,token); var r=await _api.PatchAsync<AccountWriteResponse>("api/devices",new{accountId,id,name=name.Trim()},token); RequireAccount(accountId,token); RequireOk(r); }
    /// <summary>
    /// A null id selects with unmatched=1 instead of a specific device. The delete carries no body,
    /// so accountId goes into the query string.
    /// </summary>
    public async Task RemoveDeviceAsync(string accountId,string? id,CancellationToken token=default)
    { RequireAccount(accountId,token); var selector=id is null?"unmatched=1":"id="+Uri.EscapeDataString(id); var r=await _api.DeleteAsync<AccountWriteResponse>("api/devices?"+selector+"&accountId="+Uri.EscapeDataString(accountId),token); RequireAccount(accountId,token); RequireOk(r); }
    /// <summary>
    /// This is the shared write path: check the account, POST, check again, then require Ok.
    /// </summary>
    private async Task WriteAsync(string accountId,string path,object body,CancellationToken token){RequireAccount(accountId,token);var r=await _api.PostAsync<AccountWriteResponse>(path,body,token);RequireAccount(accountId,token);RequireOk(r);}
    /// <summary>
    /// A null response, or an Ok that is false or null, counts as unconfirmed and throws
    /// BadGateway.
    /// </summary>
    private static void RequireOk(AccountWriteResponse? response)
    { if(response?.Ok!=true) throw new ApiException(HttpStatusCode.BadGateway,"The server did not confirm this change.",null); }
}
