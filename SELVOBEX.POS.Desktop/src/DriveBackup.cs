/*
 * Links a Google Drive account through a browser OAuth sign-in with PKCE, keeps the resulting
 * settings encrypted for the current Windows user, and moves backup archives to and from Drive.
 * ConnectAsync runs first to obtain a refresh token, which the caller persists with Save.
 * UploadAsync, ListAsync and DownloadForRestoreAsync each reload the settings with Load and trade
 * the refresh token for a short-lived access token before calling Drive. Uploads are encrypted
 * with the recovery password and tagged with an app property, and listing filters on that tag.
 * Downloads are decrypted and handed to BackupManager.StageArchive through a temporary file.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Text.Json.Serialization;
using SELVOBEX.POS.Infrastructure.Security;
namespace SELVOBEX.POS.Desktop;
internal static class DriveBackup
{
    /// <summary>
    /// One client is shared by every call, and its three-minute timeout also covers whole-archive
    /// uploads and downloads sent as a single request.
    /// </summary>
    private static readonly HttpClient Http=new(){Timeout=TimeSpan.FromMinutes(3)};
    /// <summary>
    /// Any failure here returns default settings instead of an exception, so callers see an
    /// unconnected account. That includes a missing file, data protected by another Windows user,
    /// or unreadable JSON.
    /// </summary>
    internal static DriveConfiguration Load(){try{var p=Path.Combine(BackupManager.Root,"drive-settings.bin");var plain=ProtectedData.Unprotect(File.ReadAllBytes(p),null,DataProtectionScope.CurrentUser);return JsonSerializer.Deserialize<DriveConfiguration>(plain)??new();}catch{return new();}}
    /// <summary>
    /// The serialized settings, including the refresh token and recovery password, are protected
    /// with DPAPI under the current Windows user, so Load can read them back only under that same
    /// user.
    /// </summary>
    internal static void Save(DriveConfiguration settings){Directory.CreateDirectory(BackupManager.Root);File.WriteAllBytes(Path.Combine(BackupManager.Root,"drive-settings.bin"),ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(settings),null,DataProtectionScope.CurrentUser));}
    /// <summary>
    /// Produces unpadded base64url as PKCE expects; for example, 32 random bytes make 44 base64
    /// characters ending in one '=', which leaves a 43-character verifier.
    /// </summary>
    private static string Base64Url(byte[] bytes)=>Convert.ToBase64String(bytes).TrimEnd('=').Replace('+','-').Replace('/','_');
    internal static async Task<DriveConfiguration> ConnectAsync(DriveConfiguration config,CancellationToken ct=default)
    {
        if(string.IsNullOrWhiteSpace(config.ClientId))throw new ArgumentException("Google Desktop OAuth client ID required");
        // Binding to port 0 lets the OS pick a free loopback port, which is read and released so
        // HttpListener can claim it for the redirect URI.
        var free=new TcpListener(IPAddress.Loopback,0);free.Start();var port=((IPEndPoint)free.LocalEndpoint).Port;free.Stop();
        var redirect=$"http://127.0.0.1:{port}/";
        using var listener=new HttpListener();listener.Prefixes.Add(redirect);listener.Start();
        // The verifier stays in memory and only its SHA-256 challenge goes into the browser URL;
        // the later token exchange sends the verifier to prove it is the same client. The random
        // state ties the callback to this sign-in.
        var verifier=Base64Url(RandomNumberGenerator.GetBytes(32));var challenge=Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));var state=Base64Url(RandomNumberGenerator.GetBytes(24));
        // The drive.file scope limits access to files this app creates. Offline access with a
        // forced consent prompt is what makes Google return the refresh token required below.
        var query=string.Join("&",new Dictionary<string,string>{["client_id"]=config.ClientId,["redirect_uri"]=redirect,["response_type"]="code",["scope"]="https://www.googleapis.com/auth/drive.file",["code_challenge"]=challenge,["code_challenge_method"]="S256",["state"]=state,["access_type"]="offline",["prompt"]="consent"}.Select(x=>Uri.EscapeDataString(x.Key)+"="+Uri.EscapeDataString(x.Value)));
        Process.Start(new ProcessStartInfo("https://accounts.google.com/o/oauth2/v2/auth?"+query){UseShellExecute=true});
        // The wait for the browser callback ends after three minutes or when the caller cancels,
        // whichever comes first.
        using var timeout=CancellationTokenSource.CreateLinkedTokenSource(ct);timeout.CancelAfter(TimeSpan.FromMinutes(3));
        var context=await listener.GetContextAsync().WaitAsync(timeout.Token);
        var valid=context.Request.QueryString["state"]==state;
        var code=context.Request.QueryString["code"];
        // The browser gets a reply before validation, so the tab shows a message even when the
        // sign-in is then rejected.
        var done=Encoding.UTF8.GetBytes("You can close this window and return to SELVOBEX POS.");
        context.Response.ContentType="text/plain; charset=utf-8";
        await context.Response.OutputStream.WriteAsync(done,ct);context.Response.Close();
        if(!valid||string.IsNullOrWhiteSpace(code))throw new InvalidOperationException("Google authorization failed or state mismatch");
        var form=new Dictionary<string,string>{["client_id"]=config.ClientId,["code"]=code!,["redirect_uri"]=redirect,["grant_type"]="authorization_code",["code_verifier"]=verifier};
        // The client secret is sent only when one is configured.
        if(!string.IsNullOrWhiteSpace(config.ClientSecret))form["client_secret"]=config.ClientSecret;
        using var token=await Http.PostAsync("https://oauth2.googleapis.com/token",new FormUrlEncodedContent(form),ct);
        if(!token.IsSuccessStatusCode)throw new InvalidOperationException("Google token exchange failed: "+((int)token.StatusCode).ToString());
        using var document=JsonDocument.Parse(await token.Content.ReadAsStringAsync(ct));
        // Later operations need a refresh token to get access tokens, so without one the
        // connection is refused here rather than returned half-working.
        if(!document.RootElement.TryGetProperty("refresh_token",out var refreshToken))throw new InvalidOperationException("Google did not return an offline refresh token");
        // Only RefreshToken changes in the returned copy.
        return config with{RefreshToken=refreshToken.GetString()??""};
    }
    private static async Task<string> AccessAsync(DriveConfiguration config,CancellationToken ct)
    {
        // Every Drive operation calls this again, so no access token is kept between calls.
        var form=new Dictionary<string,string>{["client_id"]=config.ClientId,["refresh_token"]=config.RefreshToken,["grant_type"]="refresh_token"};
        if(!string.IsNullOrWhiteSpace(config.ClientSecret))form["client_secret"]=config.ClientSecret;
        using var response=await Http.PostAsync("https://oauth2.googleapis.com/token",new FormUrlEncodedContent(form),ct);
        if(!response.IsSuccessStatusCode)throw new InvalidOperationException("Google access token refresh failed: "+((int)response.StatusCode).ToString());
        using var document=JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
        return document.RootElement.GetProperty("access_token").GetString()!;
    }
    private static HttpRequestMessage Request(HttpMethod method,string url,string access)=>new(method,url){Headers={Authorization=new AuthenticationHeaderValue("Bearer",access)}};
    internal static async Task<string> UploadAsync(string archive,CancellationToken ct=default)
    {
        var config=Load();
        // Both checks run before any network traffic, so a missing link or a short recovery
        // password stops the upload immediately.
        if(!config.Enabled||string.IsNullOrWhiteSpace(config.RefreshToken))throw new InvalidOperationException(UiLanguage.T("اربط قوقل درايف أولًا","Connect and enable Google Drive first"));
        if(config.RecoveryPassword.Length<12)throw new InvalidOperationException(UiLanguage.T("اختر كلمة استعادة من 12 حرفًا","Set a recovery password of at least 12 characters"));
        var access=await AccessAsync(config,ct);
        var folder=config.FolderId;
        // On the first upload a folder is created and its id is saved at once, so later uploads
        // reuse it even if this upload then fails.
        if(string.IsNullOrWhiteSpace(folder)){using var request=Request(HttpMethod.Post,"https://www.googleapis.com/drive/v3/files?fields=id",access);request.Content=JsonContent.Create(new{name="SELVOBEX POS Backups",mimeType="application/vnd.google-apps.folder"});using var response=await Http.SendAsync(request,ct);if(!response.IsSuccessStatusCode)throw new InvalidOperationException("Drive folder creation failed");using var document=JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));folder=document.RootElement.GetProperty("id").GetString()!;config=config with{FolderId=folder};Save(config);}
        // The whole archive is read into memory and encrypted before anything is sent.
        var plain=await File.ReadAllBytesAsync(archive,ct);var encrypted=Encrypt(plain,config.RecoveryPassword);
        using var upload=Request(HttpMethod.Post,"https://www.googleapis.com/upload/drive/v3/files?uploadType=multipart&fields=id,name,md5Checksum",access);
        // Drive's multipart upload takes the JSON metadata as the first part and the file bytes as
        // the second, so the order of these Add calls matters.
        using var multipart=new MultipartContent("related");
        // The extension is replaced, so "daily.zip" becomes "daily.smcobackup". The appProperties
        // tag is the marker that ListAsync searches for.
        multipart.Add(JsonContent.Create(new{name=Path.GetFileNameWithoutExtension(archive)+".smcobackup",parents=new[]{folder},appProperties=new Dictionary<string,string>{["selvobex_backup_version"]="1"}}));
        var file=new ByteArrayContent(encrypted);file.Headers.ContentType=new MediaTypeHeaderValue("application/octet-stream");multipart.Add(file);upload.Content=multipart;
        using var uploaded=await Http.SendAsync(upload,ct);if(!uploaded.IsSuccessStatusCode)throw new InvalidOperationException("Drive upload failed: "+((int)uploaded.StatusCode).ToString());
        // Drive reports the MD5 of the bytes it stored. Comparing it with the lowercase hex MD5 of
        // the encrypted bytes catches an upload that arrived truncated or altered.
        using var result=JsonDocument.Parse(await uploaded.Content.ReadAsStringAsync(ct));var hash=Convert.ToHexString(MD5.HashData(encrypted)).ToLowerInvariant();if(result.RootElement.GetProperty("md5Checksum").GetString()!=hash)throw new InvalidOperationException("Drive upload checksum mismatch");
        return result.RootElement.GetProperty("id").GetString()!;
    }
    internal static async Task<IReadOnlyList<(string Id,string Name)>> ListAsync(CancellationToken ct=default)
    {
        // The search filters on the app-property tag rather than the folder and excludes trashed
        // files. Only the first page of at most 100 results is read, ordered newest first.
        var access=await AccessAsync(Load(),ct);var query="trashed = false and appProperties has { key='selvobex_backup_version' and value='1' }";using var request=Request(HttpMethod.Get,"https://www.googleapis.com/drive/v3/files?q="+Uri.EscapeDataString(query)+"&fields=files(id,name)&orderBy=createdTime%20desc&pageSize=100",access);using var response=await Http.SendAsync(request,ct);if(!response.IsSuccessStatusCode)throw new InvalidOperationException("Drive backup listing failed");using var document=JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
        return document.RootElement.GetProperty("files").EnumerateArray().Select(x=>(x.GetProperty("id").GetString()!,x.GetProperty("name").GetString()!)).ToList();
    }
    internal static async Task DownloadForRestoreAsync(string id,string password,CancellationToken ct=default)
    {
        // The id is joined directly into the URL path, so only letters, digits, underscore and
        // hyphen are accepted.
        if(!Regex.IsMatch(id,"^[A-Za-z0-9_-]+$"))throw new ArgumentException("Invalid Drive file ID");
        var access=await AccessAsync(Load(),ct);using var request=Request(HttpMethod.Get,"https://www.googleapis.com/drive/v3/files/"+id+"?alt=media",access);using var response=await Http.SendAsync(request,ct);if(!response.IsSuccessStatusCode)throw new InvalidOperationException("Drive download failed");
        // The password comes from the caller, not from the saved settings, and decryption happens
        // before anything is written to disk.
        var decrypted=Decrypt(await response.Content.ReadAsByteArrayAsync(ct),password);
        // A new GUID in the name keeps concurrent or repeated restores from sharing a temp file.
        var temp=Path.Combine(BackupManager.Root,"drive-restore-"+Guid.NewGuid().ToString("N")+".zip");
        // The decrypted temp file is deleted whether staging succeeds or throws.
        try{await File.WriteAllBytesAsync(temp,decrypted,ct);BackupManager.StageArchive(temp);}
        finally{if(File.Exists(temp))File.Delete(temp);}
    }
    /// <summary>
    /// Both methods delegate to BackupCipher, so uploads and restores use the same encrypted
    /// format.
    /// </summary>
    internal static byte[] Encrypt(byte[] plain,string password)=>BackupCipher.Encrypt(plain,password);
    internal static byte[] Decrypt(byte[] bytes,string password)=>BackupCipher.Decrypt(bytes,password);
}
