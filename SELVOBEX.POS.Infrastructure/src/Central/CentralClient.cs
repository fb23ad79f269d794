/*
 * The connected cashier's HTTPS client of the primary's /central routes: pairing, login names,
 * sign-in and the forced password change, the display context, whitelisted service calls,
 * operation recovery and product images. Every request carries the company, terminal, secret,
 * device and version headers the primary checks, and the primary's certificate is pinned: its
 * public key must match once known, otherwise the certificate must match the invitation, and the
 * key is then learned. A write call is first saved to the pending store under its request id, so
 * a lost reply leaves one pending operation that blocks further writes until ResolvePendingAsync
 * asks the primary whether it was applied.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using SELVOBEX.POS.Application.Identity;

namespace SELVOBEX.POS.Infrastructure.Central;

public sealed class CentralClient : IDisposable
{
    private static readonly JsonElement Null = JsonSerializer.SerializeToElement<object?>(null);
    private readonly CentralConnectionInvitation invitation;
    private readonly Guid terminalId;
    private readonly string secret;
    private readonly string deviceId;
    private readonly ICentralPendingStore store;
    private readonly HttpClient http;
    private readonly object sync = new();
    private string? publicKey;
    private string? passwordToken;

    public CentralClient(CentralConnectionInvitation invitation, Guid terminalId, string secret, string deviceId,
        ICentralPendingStore pending)
    {
        if (!Uri.TryCreate(invitation.Endpoint, UriKind.Absolute, out var endpoint) || endpoint.Scheme != Uri.UriSchemeHttps)
            throw new ArgumentException("عنوان الجهاز الرئيسي غير صالح / Invalid primary endpoint");
        this.invitation = invitation; this.terminalId = terminalId; this.secret = secret; this.deviceId = deviceId;
        store = pending;
        publicKey = string.IsNullOrWhiteSpace(invitation.PublicKeySha256) ? null : invitation.PublicKeySha256;
        // A pending record of another company is never this client's to resolve.
        Pending = pending.Read() is { } saved && saved.CompanyId == invitation.CompanyId ? saved : null;
        // LAN only: no proxy, and the pinned certificate replaces the public CA check.
        var handler = new SocketsHttpHandler
        {
            UseProxy = false, AllowAutoRedirect = false, ConnectTimeout = TimeSpan.FromSeconds(10),
            SslOptions = new SslClientAuthenticationOptions { RemoteCertificateValidationCallback = Trusted }
        };
        http = new HttpClient(handler) { BaseAddress = endpoint, Timeout = TimeSpan.FromSeconds(60) };
    }

    /// <summary>The signed-in session, or null before sign-in, after sign-out or once expired.</summary>
    public CentralSession? Session { get; private set; }
    /// <summary>The one write whose outcome is not yet known on this device.</summary>
    public CentralPendingOperation? Pending { get; private set; }
    /// <summary>Version the primary reported in its last reply.</summary>
    public string? ServerVersion { get; private set; }
    public bool HasPendingReminderInteraction => Pending?.Request.Service == "staffReminders";

    public event Action? PendingChanged;
    /// <summary>Raised with the primary's public-key fingerprint when the invitation had none.</summary>
    public event Action<string>? PublicKeyLearned;
    /// <summary>Raised when a pending operation is resolved, with its recovered result.</summary>
    public event Action<CentralCompletedOperation>? OperationCompleted;

    private static string ClientVersion =>
        (Assembly.GetEntryAssembly() ?? typeof(CentralClient).Assembly).GetName().Version?.ToString(3) ?? "1.0.0";

    public Task<CentralPairResult> PairAsync(string code, CancellationToken ct = default) =>
        SendAsync<CentralPairResult>(HttpMethod.Post, "central/pair",
            new CentralPairInput(terminalId, deviceId, secret, code), false, ct);

    public async Task<IReadOnlyList<string>> GetLoginNamesAsync(CancellationToken ct = default) =>
        await SendAsync<string[]>(HttpMethod.Get, "central/users", null, false, ct);

    /// <summary>
    /// A full session is kept for later calls; a user who must change the password gets only a
    /// short-lived token, kept for ChangePasswordAsync.
    /// </summary>
    public async Task<CentralLoginReply> LoginAsync(string userName, string password, CancellationToken ct = default)
    {
        var reply = await SendAsync<CentralLoginReply>(HttpMethod.Post, "central/login",
            new CentralLoginInput(userName, password), false, ct);
        lock (sync)
        {
            Session = reply.Session;
            passwordToken = reply.Session is null ? reply.PasswordChangeToken : null;
        }
        return reply;
    }

    public async Task<CentralSession> ChangePasswordAsync(string oldPassword, string newPassword, CancellationToken ct = default)
    {
        var token = passwordToken ?? throw new InvalidOperationException("سجّل الدخول أولًا / Sign in first");
        var reply = await SendAsync<CentralLoginReply>(HttpMethod.Post, "central/password",
            new CentralPasswordChange(token, oldPassword, newPassword), false, ct);
        var session = reply.Session ?? throw new InvalidOperationException("غيّر كلمة المرور قبل المتابعة / Change the password before continuing");
        lock (sync) { Session = session; passwordToken = null; }
        return session;
    }

    /// <summary>Ends the session on the primary; the local session is dropped even if that fails.</summary>
    public async Task LogoutAsync(CancellationToken ct = default)
    {
        if (Session is null) return;
        try { await SendCoreAsync(HttpMethod.Post, "central/logout", null, true, ct); }
        finally { ForgetSession(); }
    }

    public void ForgetSession()
    {
        lock (sync) { Session = null; passwordToken = null; }
    }

    public Task<CentralDisplayContext> GetDisplayContextAsync(CancellationToken ct = default) =>
        SendAsync<CentralDisplayContext>(HttpMethod.Get, "central/display", null, true, ct);

    public Task<CentralImageUploaded> UploadImageAsync(byte[] png, CancellationToken ct = default) =>
        SendAsync<CentralImageUploaded>(HttpMethod.Post, "central/media/upload",
            new CentralImageUpload(Convert.ToBase64String(png)), true, ct);

    /// <summary>Reads a product, category or logo image; a matching known hash returns no bytes.</summary>
    public Task<CentralAsset> ReadAssetAsync(string kind, Guid? id, string? knownSha256, CancellationToken ct = default) =>
        SendAsync<CentralAsset>(HttpMethod.Post, "central/media/read", new CentralAssetRequest(kind, id, knownSha256), true, ct);

    /// <summary>
    /// Calls one contract method registered in CentralRpc. CancellationToken arguments are not
    /// sent. A read returns its result directly. A write uses the request id its input carries,
    /// or a new one, and is held as pending until the primary answers; only a reply proving it
    /// was not applied (notApplied, signin or pairing) clears it with the error.
    /// </summary>
    public async Task<object?> InvokeAsync(Type contract, MethodInfo method, object?[] arguments, CancellationToken ct = default)
    {
        var entry = CentralRpc.Resolve(contract, method);
        var parameters = method.GetParameters();
        var wire = new List<JsonElement>(parameters.Length);
        for (var i = 0; i < parameters.Length; i++)
            if (parameters[i].ParameterType != typeof(CancellationToken))
                wire.Add(JsonSerializer.SerializeToElement(i < arguments.Length ? arguments[i] : null, parameters[i].ParameterType, CentralRpc.Json));
        if (!entry.Write)
        {
            var state = await SendAsync<CentralOperationState>(HttpMethod.Post, "central/rpc",
                new CentralRpcRequest(entry.Service, method.Name, wire), true, ct);
            return Result(entry, state.Result);
        }
        var session = Session ?? throw new CentralConnectionException("signin", "سجّل الدخول إلى الكاشير مجددًا / Sign in again", 401);
        var request = new CentralRpcRequest(entry.Service, method.Name, wire, RequestIdOf(arguments) ?? Guid.NewGuid());
        CentralPendingOperation operation;
        lock (sync)
        {
            if (Pending is not null)
                throw new InvalidOperationException("تحقق من نتيجة العملية المعلقة قبل عملية جديدة / Resolve the pending operation before starting another");
            operation = new(invitation.CompanyId, session.UserId, DateTime.UtcNow, request);
            store.Save(operation);
            Pending = operation;
        }
        PendingChanged?.Invoke();
        return Result(entry, await SubmitAsync(operation, ct));
    }

    /// <summary>
    /// Asks the primary for the pending operation. A recorded result is Applied; no record means
    /// the write never landed and is reported as AmbiguousWrite, so the screen may resend it under
    /// the same request id. Either way the pending record is cleared and OperationCompleted raised.
    /// </summary>
    public async Task ResolvePendingAsync(CancellationToken ct = default)
    {
        var operation = Pending;
        if (operation?.Request.RequestId is not { } id) return;
        var state = await SendAsync<CentralOperationState>(HttpMethod.Get, $"central/operation/{id:D}", null, true, ct);
        var completed = state.Completed
            ? new CentralCompletedOperation(operation, state.Result ?? Null)
            : new CentralCompletedOperation(operation, Null, CentralPendingOutcome.AmbiguousWrite);
        ClearPending(id);
        OperationCompleted?.Invoke(completed);
    }

    /// <summary>
    /// A reminder acknowledge or snooze left pending by the signed-in user is settled quietly after
    /// sign-in: recovered if applied, otherwise sent again under its own request id.
    /// </summary>
    public async Task RecoverReminderInteractionAsync(CancellationToken ct = default)
    {
        var operation = Pending;
        if (!HasPendingReminderInteraction || operation is null || operation.Actor != Session?.UserId) return;
        var state = await SendAsync<CentralOperationState>(HttpMethod.Get,
            $"central/operation/{operation.Request.RequestId:D}", null, true, ct);
        if (state.Completed)
        {
            ClearPending(operation.Request.RequestId!.Value);
            OperationCompleted?.Invoke(new CentralCompletedOperation(operation, state.Result ?? Null));
            return;
        }
        var result = await SubmitAsync(operation, ct);
        OperationCompleted?.Invoke(new CentralCompletedOperation(operation, result ?? Null));
    }

    private async Task<JsonElement?> SubmitAsync(CentralPendingOperation operation, CancellationToken ct)
    {
        var id = operation.Request.RequestId!.Value;
        CentralOperationState state;
        try { state = await SendAsync<CentralOperationState>(HttpMethod.Post, "central/rpc", operation.Request, true, ct); }
        catch (CentralConnectionException error) when (error.Code is "notApplied" or "signin" or "pairing")
        {
            ClearPending(id);
            throw;
        }
        ClearPending(id);
        return state.Result;
    }

    private void ClearPending(Guid requestId)
    {
        lock (sync)
        {
            if (Pending?.Request.RequestId != requestId) return;
            store.Clear(requestId);
            Pending = null;
        }
        PendingChanged?.Invoke();
    }

    /// <summary>A write input that carries its own RequestId (a sale, for example) keeps it on the wire.</summary>
    private static Guid? RequestIdOf(object?[] arguments) =>
        arguments.FirstOrDefault() is { } input && input.GetType().GetProperty("RequestId")?.GetValue(input) is Guid id && id != Guid.Empty
            ? id : null;

    private static object? Result(CentralRpcMethod entry, JsonElement? value)
    {
        if (entry.Method.ReturnType == typeof(Task)) return null;
        if (value is not { ValueKind: not (JsonValueKind.Undefined or JsonValueKind.Null) } element)
            return entry.ResultType.IsValueType ? Activator.CreateInstance(entry.ResultType) : null;
        return JsonSerializer.Deserialize(element, entry.ResultType, CentralRpc.Json);
    }

    private async Task<T> SendAsync<T>(HttpMethod method, string path, object? body, bool session, CancellationToken ct)
    {
        var element = await SendCoreAsync(method, path, body, session, ct);
        return element.Deserialize<T>(CentralRpc.Json) ?? throw new InvalidDataException("رد فارغ من الجهاز الرئيسي / Empty reply from the primary");
    }

    private async Task<JsonElement> SendCoreAsync(HttpMethod method, string path, object? body, bool session, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, path);
        request.Headers.Add("X-SELVOBEX-Company", invitation.CompanyId.ToString("D"));
        request.Headers.Add("X-SELVOBEX-Terminal", terminalId.ToString("D"));
        request.Headers.Add("X-SELVOBEX-Secret", secret);
        request.Headers.Add("X-SELVOBEX-Device", deviceId);
        request.Headers.Add("X-SELVOBEX-Version", ClientVersion);
        // This client reads full responses and knows the installment contracts.
        request.Headers.Add("X-SELVOBEX-Read-Schema", "2");
        request.Headers.Add("X-SELVOBEX-Installments", "1");
        if (session && Session?.Token is { } token)
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        if (body is not null) request.Content = JsonContent.Create(body, body.GetType(), options: CentralRpc.Json);
        using var response = await http.SendAsync(request, ct);
        if (response.Headers.TryGetValues("X-SELVOBEX-Server-Version", out var versions)) ServerVersion = versions.FirstOrDefault();
        if (!response.IsSuccessStatusCode) throw await ErrorAsync(response, ct);
        var text = await response.Content.ReadAsStringAsync(ct);
        return string.IsNullOrWhiteSpace(text) ? Null : JsonSerializer.Deserialize<JsonElement>(text, CentralRpc.Json);
    }

    /// <summary>
    /// The primary answers errors with a CentralError body; a "signin" code also drops the local
    /// session so the cashier is sent back to the login screen.
    /// </summary>
    private async Task<CentralConnectionException> ErrorAsync(HttpResponseMessage response, CancellationToken ct)
    {
        CentralError? error = null;
        try { error = await response.Content.ReadFromJsonAsync<CentralError>(CentralRpc.Json, ct); }
        catch (Exception exception) when (exception is JsonException or NotSupportedException or InvalidOperationException) { }
        var code = error?.Code ?? (response.StatusCode == HttpStatusCode.Unauthorized ? "signin" : "uncertain");
        if (code == "signin") ForgetSession();
        return new CentralConnectionException(code,
            error?.Message ?? $"تعذر الاتصال بالجهاز الرئيسي / The primary refused the request ({(int)response.StatusCode})",
            (int)response.StatusCode);
    }

    /// <summary>
    /// A known public key must match, so a renewed certificate with the same key still connects.
    /// Without one the certificate must be the invitation's, and its key is learned.
    /// </summary>
    private bool Trusted(object sender, X509Certificate? certificate, X509Chain? chain, SslPolicyErrors errors)
    {
        if (certificate is null) return false;
        var presented = certificate as X509Certificate2 ?? X509CertificateLoader.LoadCertificate(certificate.GetRawCertData());
        var key = Convert.ToHexString(SHA256.HashData(presented.PublicKey.ExportSubjectPublicKeyInfo()));
        if (publicKey is { } known) return string.Equals(key, known, StringComparison.OrdinalIgnoreCase);
        if (!string.Equals(Convert.ToHexString(SHA256.HashData(presented.RawData)), invitation.CertificateSha256, StringComparison.OrdinalIgnoreCase))
            return false;
        publicKey = key;
        PublicKeyLearned?.Invoke(key);
        return true;
    }

    public void Dispose() => http.Dispose();
}
