/*
 * Drives online licensing for this device. SubmitAsync posts a request and stores the returned
 * reference, and CheckAsync polls that reference with PUT and installs an approved license.
 * RestoreAsync fetches whatever license the service already holds, and RegisterDeviceAsync obtains
 * and pins a device link code. Every service call goes through ExchangeAsync, which turns
 * transport, size, parse and HTTP-status failures into InvalidOperationException carrying a
 * user-facing message. Local state lives in one JSON file that is read whole and rewritten
 * atomically under StateGate, and HasConnectionAsync alone learns the service's protocol level and
 * supported purposes.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace SELVOBEX.POS.Desktop;

internal sealed class OnlineActivation
{
    /// <summary>
    /// Snapshot of a stored request, built only by State() from a reference that passes its format
    /// check.
    /// </summary>
    internal sealed record RequestState(string Reference, string Business, string Contact, string Phone);

    internal const string OriginVariable = "SELVOBEX_ACTIVATION_ORIGIN";
    /// <summary>
    /// The activation server is a setting, read on every use: the SELVOBEX_ACTIVATION_ORIGIN
    /// environment variable (an absolute http or https address), else the fixed host below.
    /// </summary>
    internal static Uri Origin =>
        Uri.TryCreate(Environment.GetEnvironmentVariable(OriginVariable), UriKind.Absolute, out var configured) && configured.Scheme is ("http" or "https")
            ? new Uri(configured.GetLeftPart(UriPartial.Path).TrimEnd('/') + "/")
            : new Uri("https://api.activation-service.example/");
    internal static string Endpoint => new Uri(Origin, "api/client/activation").AbsoluteUri;
    internal static string RestoreEndpoint => new Uri(Origin, "api/client/activation/restore").AbsoluteUri;
    internal static string DeviceLinkEndpoint => new Uri(Origin, "api/client/activation/device-link").AbsoluteUri;
    /// <summary>
    /// Serialises read-modify-write cycles on the state file; Monitor locks are reentrant, so the
    /// nested locks taken by Save and DeviceCode inside other locked blocks do not deadlock.
    /// </summary>
    static readonly object StateGate = new();

    private readonly HttpClient _http;
    private readonly SELVOBEX.POS.Licensing.Services.ILicenseService dsl;
    /// <summary>
    /// Filled only by HasConnectionAsync from the capability reply; empty until a probe succeeds.
    /// </summary>
    private readonly HashSet<string> _supportedPurposes = new();
    /// <summary>
    /// Stays 0 until a capability reply reports grantProtocol, so protocol-3 requests are refused
    /// until the service has been probed.
    /// </summary>
    private int _serviceProtocol;
    /// <summary>
    /// The default client follows no redirects and gives each request 15 seconds.
    /// </summary>
    public OnlineActivation(SELVOBEX.POS.Licensing.Services.ILicenseService licenses, HttpClient? http = null)
    { dsl = licenses; _http = http ?? new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(15) }; }
    internal bool Installed { get; private set; }
    internal bool ExpiredOnServer { get; private set; }
    internal bool RenewalRequest { get; set; }
    internal string Purpose { get; set; } = "activation";
    internal int? RequestedCompanies { get; set; }
    internal string? PreviousDeviceId { get; set; }
    /// <summary>Newline-separated features requested at activation or renewal.</summary>
    internal string? RequestedFeatures { get; set; }
    /// <summary>
    /// One file holds the request reference, contact details, protected secret and device link
    /// code.
    /// </summary>
    private static string StateFile => Path.Combine(AppPaths.LicenseRoot, "online-activation.json");
    /// <summary>
    /// A missing file, unreadable JSON or a non-object root all give an empty object, so callers
    /// start from blank state instead of failing.
    /// </summary>
    private static JsonObject Read()
    { try { return JsonNode.Parse(File.ReadAllText(StateFile)) as JsonObject ?? new(); } catch { return new(); } }
    /// <summary>
    /// Writes to a uniquely named temp file, then moves it over the state file with overwrite; the
    /// finally block deletes the temp file only when the move did not happen.
    /// </summary>
    private static void Save(JsonObject data)
    { lock (StateGate) { Directory.CreateDirectory(Path.GetDirectoryName(StateFile)!); var temp = StateFile + "." + Guid.NewGuid().ToString("N") + ".tmp"; try { File.WriteAllText(temp, data.ToJsonString()); File.Move(temp, StateFile, true); } finally { if (File.Exists(temp)) File.Delete(temp); } } }
    /// <summary>
    /// Yields a code only when the stored owner equals the current DeviceId and the code passes
    /// IsCode; a code saved under another device id reads as null.
    /// </summary>
    internal string? DeviceCode { get
    {
        lock (StateGate)
        {
            var data = Read();
            string? code = data["deviceLinkCode"] is JsonValue codeValue &&
                codeValue.TryGetValue<string>(out var s) ? s : null;
            string? ownerDevice = data["deviceLinkDeviceId"] is JsonValue ownerValue &&
                ownerValue.TryGetValue<string>(out var owner) ? owner : null;
            return ownerDevice == dsl.DeviceId && code != null &&
                Licensing.DeviceLinkCode.IsCode(code) ? code : null;
        }
    } }
    /// <summary>
    /// Posts the device id and secret, checks the reply belongs to this device, and stores the
    /// normalised link code without ever replacing a different code already held.
    /// </summary>
    internal async Task<string> RegisterDeviceAsync(CancellationToken ct = default)
    {
        var body = new JsonObject { ["deviceId"] = dsl.DeviceId, ["secret"] = Secret() };
        var response = await ExchangeAsync(HttpMethod.Post, DeviceLinkEndpoint, body, ct);
        ct.ThrowIfCancellationRequested();
        // A missing platform field is accepted; only an explicit platform other than windows is
        // rejected, as is any device id that differs or is absent.
        if (response["deviceId"]?.GetValue<string>() != dsl.DeviceId ||
            response["platform"]?.GetValue<string>() is { } platform && platform != "windows")
        {
            throw new InvalidOperationException(UiLanguage.T(
                "رد الرمز لا يخص هذا الجهاز؛ التفعيل الحالي محفوظ.",
                "Device code reply does not match this device; the current license is unchanged."));
        }
        string value;
        try
        {
            // A missing linkCode is passed as an empty string, so Normalize's FormatException
            // covers both absent and malformed codes.
            value = Licensing.DeviceLinkCode.Normalize(response["linkCode"]?.GetValue<string>() ?? "");
        }
        catch (FormatException)
        {
            throw new InvalidOperationException(UiLanguage.T(
                "رمز الجهاز من الخدمة غير صالح.",
                "The service returned an invalid device code."));
        }
        lock (StateGate)
        {
            var data = Read();
            // Repeating registration with the same code just rewrites it; a different code aborts
            // before anything is saved.
            var existing = DeviceCode;
            if (existing != null && existing != value)
            {
                throw new InvalidOperationException(UiLanguage.T(
                    "تغير رمز الجهاز في الخدمة؛ راجع الدعم. الرمز السابق والتفعيل محفوظان.",
                    "The service changed this device code; contact support. The saved code and license are unchanged."));
            }
            data["deviceLinkDeviceId"] = dsl.DeviceId;
            data["deviceLinkCode"] = value;
            Save(data);
        }
        return value;
    }
    /// <summary>
    /// Accepts only a 16-character reference starting with ACT-, the shape SubmitAsync stores (ACT-
    /// plus 12 hex digits); otherwise there is no request and CheckAsync refuses to run.
    /// </summary>
    internal static RequestState? State()
    { var d = Read(); var r = d["reference"]?.GetValue<string>(); return r == null || r.Length != 16 || !r.StartsWith("ACT-") ? null : new RequestState(r, d["business"]?.GetValue<string>() ?? "", d["contact"]?.GetValue<string>() ?? "", d["phone"]?.GetValue<string>() ?? ""); }
    /// <summary>
    /// Returns the saved secret after DPAPI unprotect for the current user; if none is stored or
    /// decryption fails, it stores and returns a new one made from 32 random bytes as 64 lowercase
    /// hex characters.
    /// </summary>
    static string Secret()
    { lock (StateGate) { var d = Read(); var saved = d["secret"]?.GetValue<string>(); if (saved != null) { try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(saved), null, DataProtectionScope.CurrentUser)); } catch { } } var value = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant(); d["secret"] = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser)); Save(d); return value; } }
    JsonObject Metadata()
    {
        var metadata = new JsonObject { ["appVersion"] = SupportWindow.Version, ["platform"] = "windows", ["osVersion"] = SupportWindow.WindowsVersion, ["model"] = "Windows PC" };
        // RenewalRequest overrides Purpose, so a renewal is sent as renewal even when Purpose says
        // otherwise.
        metadata["purpose"] = RenewalRequest ? "renewal" : Purpose;
        if (RequestedCompanies.HasValue) metadata["requestedCompanies"] = RequestedCompanies.Value;
        if (!string.IsNullOrWhiteSpace(PreviousDeviceId)) metadata["previousDeviceId"] = PreviousDeviceId.Trim().ToUpperInvariant();
        if (!string.IsNullOrWhiteSpace(RequestedFeatures)) metadata["requestedFeatures"] = RequestedFeatures.Trim();
        return metadata;
    }
    /// <summary>
    /// Validates purpose support and inputs before any request is sent, posts the request, and
    /// saves the reference the service returns with the trimmed contact details.
    /// </summary>
    internal async Task<RequestState?> SubmitAsync(string business, string contact, string phone, CancellationToken ct = default)
    {
        // Feature requests need 2 to 500 characters after trimming; a null RequestedFeatures fails
        // the pattern too.
        if (Purpose == "features" && RequestedFeatures?.Trim().Length is not (>= 2 and <= 500))
            throw new ArgumentException(UiLanguage.T("اكتب المميزات المطلوبة.", "Enter the requested features."));
        // The capability set is only known after a probe, so probe once before deciding that
        // features are unsupported.
        if (Purpose == "features" && !_supportedPurposes.Contains("features")) await HasConnectionAsync(ct);
        if (Purpose == "features" && !_supportedPurposes.Contains("features"))
            throw new InvalidOperationException(UiLanguage.T(
                "طلب تعديل المميزات غير متاح الآن. تواصل مع الدعم؛ اشتراكك الحالي مستمر.",
                "Feature requests are currently unavailable. Contact support; your existing subscription remains active."));
        // Purposes other than activation and renewal need grantProtocol 3 or higher; a renewal
        // flag skips the check because Metadata then sends renewal.
        if (!RenewalRequest && Purpose is not ("activation" or "renewal") && _serviceProtocol < 3)
        {
            await HasConnectionAsync(ct);
            if (_serviceProtocol < 3)
                throw new InvalidOperationException(UiLanguage.T(
                    "خدمة التفعيل تحتاج التحديث لدعم هذا النوع من الطلبات؛ يمكنك طلبه محليًا من الدعم.",
                    "The activation service needs an update for this request type; contact support using local activation."));
        }
        business = business.Trim(); contact = contact.Trim(); phone = phone.Trim();
        if (business.Length is < 2 or > 120 || contact.Length is < 2 or > 100)
            throw new ArgumentException(UiLanguage.T("أدخل اسم المنشأة والمسؤول.", "Enter the business and contact names."));
        // An optional leading plus and 7 to 15 ASCII digits; "+966501234567" passes, while spaces
        // or dashes fail.
        if (!Regex.IsMatch(phone, @"^\+?[0-9]{7,15}$"))
            throw new ArgumentException(UiLanguage.T("أدخل الجوال بالأرقام الإنجليزية.", "Enter the phone number in English digits."));
        var body = new JsonObject { ["deviceId"] = dsl.DeviceId, ["secret"] = Secret(), ["businessName"] = business, ["contactName"] = contact, ["phone"] = phone, ["metadata"] = Metadata() };
        var response = await ExchangeAsync(HttpMethod.Post, Endpoint, body, ct);
        var reference = response["reference"]?.GetValue<string>() ?? "";
        if (!Regex.IsMatch(reference, "^ACT-[A-F0-9]{12}$")) throw new InvalidOperationException(UiLanguage.T("رد خدمة التفعيل غير صحيح.", "Invalid activation service reply."));
        var data = Read(); data["reference"] = reference; data["business"] = business; data["contact"] = contact; data["phone"] = phone; Save(data);
        // Re-reads the file, so the result is the saved state just written.
        return State();
    }
    /// <summary>
    /// Clears Installed first so a caller never sees a flag left over from an earlier call that did
    /// not install.
    /// </summary>
    internal async Task<string> CheckAsync(CancellationToken ct = default)
    {
        Installed = false;
        var state = State() ?? throw new InvalidOperationException(UiLanguage.T("أرسل طلب التفعيل أولًا.", "Send the activation request first."));
        var body = new JsonObject { ["deviceId"] = dsl.DeviceId, ["reference"] = state.Reference, ["secret"] = Secret() };
        var response = await ExchangeAsync(HttpMethod.Put, Endpoint, body, ct);
        // Ask ONLY after the service proves that it understands latestGrant.
        if (response["status"]?.GetValue<string>() == "approved" && response["grantProtocol"]?.GetValue<int>() >= 3)
        {
            // The same body is resent with the flag added, and the second reply's status decides
            // the outcome.
            body["latestGrant"] = true;
            response = await ExchangeAsync(HttpMethod.Put, Endpoint, body, ct);
        }
        if (response["status"]?.GetValue<string>() == "approved") return await InstallAsync(response, ct);
        return response["status"]?.GetValue<string>() switch
        {
            "pending" => UiLanguage.T("طلبك بانتظار اعتماد الدعم؛ أرسل رقم الطلب عبر واتساب.", "Your request awaits support approval; send the request number on WhatsApp."),
            "rejected" => UiLanguage.T("رُفض الطلب. تفعيلك الحالي وميزاته وتاريخ انتهائه لم تتغير؛ يمكنك التواصل مع الدعم برقم الطلب.", "Request declined. Your current activation, features and expiry are unchanged; contact support with the request number."),
            _ => UiLanguage.T("حالة الطلب غير معروفة؛ راجع الدعم.", "Unknown request state; contact support.")
        };
    }

    /// <summary>Re-reads the current server entitlement for this device without
    /// creating a request.</summary>
    internal async Task<string> RestoreAsync(CancellationToken ct = default)
    {
        // Both flags are reset so they describe only this restore.
        Installed = false; ExpiredOnServer = false;
        var response = await ExchangeAsync(HttpMethod.Post, RestoreEndpoint, new JsonObject
        {
            ["deviceId"] = dsl.DeviceId,
            ["platform"] = "windows"
        }, ct);
        var responseDevice = response["deviceId"]?.GetValue<string>();
        // A reply without deviceId is accepted; only an explicit mismatch is rejected.
        if (responseDevice != null && responseDevice != dsl.DeviceId)
            throw new InvalidOperationException(UiLanguage.T(
                "رد التفعيل لا يخص هذا الجهاز؛ التفعيل الحالي محفوظ.",
                "Activation reply does not match this device; the saved license is unchanged."));
        // Expired with no license text means there is nothing to install, so only the flag and the
        // expiry message are set.
        if (response["status"]?.GetValue<string>() == "expired" && response["license"]?.GetValue<string>() is not { Length: > 0 })
        { ExpiredOnServer = true; return ExpiryMessage; }
        if (response["license"]?.GetValue<string>() is { Length: > 0 })
            return await InstallAsync(response, ct);
        var current = dsl.GetStatus();
        // With nothing to install, the message depends on the local license: valid and not in
        // Grace keeps it, anything else asks the user to make contact.
        return current is { IsValid: true, Status: not SELVOBEX.POS.Licensing.Models.LicenseStatus.Grace }
            ? UiLanguage.T("لا يتوفر تفعيل جديد في الموقع؛ التفعيل الحالي محفوظ.", "No new activation is available; the saved license is unchanged.")
            : UiLanguage.T("لا يوجد تفعيل معتمد لهذا الجهاز حتى الآن. تواصل معنا برقم جهازك.", "No approved activation is available yet. Contact us with your device code.");
    }
    private static string ExpiryMessage => UiLanguage.T(
        "انتهى ترخيص هذا الجهاز. تواصل معنا لتجديد الاشتراك ثم اضغط التحقق من التفعيل.",
        "This device subscription has expired. Contact us to renew it, then check activation again.");
    /// <summary>
    /// Drops only the reference; contact details, secret and link code stay, and State() then
    /// returns null until the next submit.
    /// </summary>
    internal void NewRequest()
    {
        var data = Read();
        data.Remove("reference");
        Save(data);
    }
    internal async Task<bool> HasConnectionAsync(CancellationToken ct = default)
    {
        // A GET proves reachability without creating an activation request. Any
        // response below 500 proves the API host is reachable; a DNS, timeout or
        // connection failure returns offline.
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(4));
            using var response = await _http.GetAsync(Endpoint, timeout.Token);
            // Non-success codes below 500 still count as reachable; 500 and above count as
            // offline.
            if (!response.IsSuccessStatusCode) return (int)response.StatusCode is >= 200 and < 500;
            // Only a capability response updates the protocol and supported purposes.
            try
            {
                var json = await response.Content.ReadAsStringAsync(timeout.Token);
                // Capability bodies over 16 KiB are skipped, keeping the earlier protocol and
                // purposes.
                if (json.Length <= 16384)
                    using (var document = JsonDocument.Parse(json))
                    {
                        if (document.RootElement.TryGetProperty("grantProtocol", out var protocol) && protocol.TryGetInt32(out var value))
                            _serviceProtocol = value;
                        // Purposes are replaced on every parsed reply, so a reply without a
                        // purposes array leaves none supported.
                        _supportedPurposes.Clear();
                        if (document.RootElement.TryGetProperty("purposes", out var purposes) && purposes.ValueKind == JsonValueKind.Array)
                            foreach (var purpose in purposes.EnumerateArray())
                                if (purpose.ValueKind == JsonValueKind.String) _supportedPurposes.Add(purpose.GetString()!);
                    }
            }
            catch (JsonException) { }
            return true;
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException) { return false; }
    }
    /// <summary>
    /// Hands the license text to the license service and maps its result: Expired sets
    /// ExpiredOnServer, DeviceMismatch returns the service message, and any other invalid result
    /// throws.
    /// </summary>
    private async Task<string> InstallAsync(JsonObject response, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var license = response["license"]?.GetValue<string>();
        var result = dsl.Activate(license ?? "");
        if (result.Status == SELVOBEX.POS.Licensing.Models.LicenseStatus.Expired)
        {
            ExpiredOnServer = true;
            return ExpiryMessage;
        }
        if (result.Status == SELVOBEX.POS.Licensing.Models.LicenseStatus.DeviceMismatch)
            return result.MessageAr;
        if (!result.IsValid) throw new InvalidOperationException(result.MessageAr);
        Installed = true;
        // A receipt is queued only when a 64-character token and a reference both arrive;
        // activation already counts as done before this.
        if (response["receiptToken"]?.GetValue<string>() is { Length: 64 } receiptToken &&
            response["reference"]?.GetValue<string>() is { } reference)
        {
            try
            {
                await ActivationReceiptQueue.EnqueueAsync(reference, receiptToken, license, SupportWindow.Version);
                using var ackTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // The acknowledgement gets at most 2 seconds; anything left stays queued for later
                // retries.
                ackTimeout.CancelAfter(TimeSpan.FromSeconds(2));
                await ActivationReceiptQueue.RetryAsync(_http, false, ackTimeout.Token);
            }
            catch (Exception ex) when (ex is IOException or System.Security.Cryptography.CryptographicException or InvalidDataException or UnauthorizedAccessException or InvalidOperationException or OperationCanceledException or JsonException)
            { App.Log(new InvalidOperationException("Activation saved; application receipt is pending")); }
        }
        return UiLanguage.T("تم التفعيل وحُفظ الترخيص على هذا الجهاز؛ يعمل دون اتصال دائم بالموقع.", "Activated; the license is kept on this device and works offline.");
    }
    private async Task<JsonObject> ExchangeAsync(HttpMethod method, string url, JsonObject body, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, url) { Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json") };
        HttpResponseMessage response;
        // Transport failures and timeouts become one user-facing message so callers handle only
        // InvalidOperationException.
        try { response = await _http.SendAsync(request, ct); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { throw new InvalidOperationException(UiLanguage.T("خدمة التفعيل غير متاحة الآن؛ التفعيل اليدوي والبيع لا يتأثران.", "The activation service is unavailable; manual activation and selling are not affected.")); }
        using (response)
        {
        var status = (int)response.StatusCode;
        var raw = await response.Content.ReadAsStringAsync(ct);
        // Replies over 16 KiB are rejected before parsing.
        if (raw.Length > 16 * 1024) throw new InvalidOperationException(UiLanguage.T("رد الخدمة غير صالح.", "Invalid service reply."));
        JsonObject parsed;
        // The body is parsed before the status check so an error reply's error field can be shown;
        // valid JSON that is not an object becomes an empty object.
        try { parsed = JsonNode.Parse(raw) as JsonObject ?? new(); }
        catch { throw new InvalidOperationException(UiLanguage.T("رد الخدمة غير متاح؛ حاول لاحقًا.", "Service reply unavailable; try later.")); }
        if (status is < 200 or > 299)
        {
            var error = parsed["error"]?.GetValue<string>();
            // Service errors are cut to 200 characters, so a 300-character error shows its first
            // 200.
            throw new InvalidOperationException(error is { Length: > 0 } ? error[..Math.Min(200, error.Length)] : UiLanguage.T("تعذر إكمال الطلب.", "The request could not be completed."));
        }
        return parsed;
        }
    }

    /// <summary>
    /// Builds a support chat link whose prefilled text has the device id and, when given, the
    /// request number; renewal only changes the wording.
    /// </summary>
    internal static string WhatsAppLink(string deviceId, string? reference, bool renewal = false)
    {
        var message = (renewal
            ? UiLanguage.T($"أرغب بتجديد اشتراك SELVOBEX POS للويندوز\nمعرّف الجهاز: {deviceId}", $"I would like to renew SELVOBEX POS for Windows\nDevice ID: {deviceId}")
            : UiLanguage.T($"أرغب بتفعيل SELVOBEX POS للويندوز\nمعرّف الجهاز: {deviceId}", $"I would like to activate SELVOBEX POS for Windows\nDevice ID: {deviceId}")) +
            (reference == null ? "" : UiLanguage.T($"\nرقم الطلب: {reference}", $"\nRequest number: {reference}"));
        // EscapeDataString percent-encodes the newlines and Arabic text so the message survives in
        // the query string.
        return "https://wa.me/10000000000?text=" + Uri.EscapeDataString(message);
    }
}
