/*
 * HTTPS client of the follow-up server ("SELVOBEX متابعة"). The server address is a setting: the
 * SELVOBEX_FOLLOWUP_ORIGIN environment variable, else the placeholder host below. Callers pass an
 * HttpClient whose BaseAddress is Origin; every path here is relative to it. Enrolment is
 * authorised by the device's activation code; every later call carries the source id in the path
 * and the source token as a bearer token. Bodies and replies are JSON with the shared follow-up
 * options, and a reply over 4 MiB is refused.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace SELVOBEX.WebManager.Followup;

public sealed record FollowupEnrollment(string SourceId, string Token);
/// <summary>ExpiresAt is in Unix milliseconds.</summary>
public sealed record FollowupInvitation(string Url, long ExpiresAt);

public sealed class FollowupClient(HttpClient http)
{
    public const string OriginVariable = "SELVOBEX_FOLLOWUP_ORIGIN";
    const long ReplyLimit = 4L * 1024 * 1024;

    /// <summary>Only an absolute https address is taken from the setting.</summary>
    public static Uri Origin { get; } =
        Uri.TryCreate(Environment.GetEnvironmentVariable(OriginVariable), UriKind.Absolute, out var configured) && configured.Scheme == Uri.UriSchemeHttps
            ? new Uri(configured.GetLeftPart(UriPartial.Path).TrimEnd('/') + "/")
            : new Uri("https://followup.selvobex.example/");

    static string Source(FollowupConfiguration config) =>
        config.SourceId is { Length: > 0 } id ? "api/v1/sources/" + Uri.EscapeDataString(id) : throw new InvalidOperationException("اربط المتابعة أولًا / Configure follow-up first");

    async Task<JsonElement?> SendAsync(HttpMethod method, string path, string? token, object? body, CancellationToken ct, bool allowConflict = false)
    {
        using var request = new HttpRequestMessage(method, path);
        if (token is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (body is not null) request.Content = JsonContent.Create(body, body.GetType(), options: FollowupAuthentication.Json);
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        // A refused state change (409) is an answer, not a failure: the caller decides.
        if (allowConflict && response.StatusCode == System.Net.HttpStatusCode.Conflict) return null;
        if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
            throw new UnauthorizedAccessException("رفض خادم المتابعة الربط؛ أعد الربط / The follow-up server refused this link; pair again");
        response.EnsureSuccessStatusCode();
        if (response.Content.Headers.ContentLength is > ReplyLimit) throw new InvalidDataException("Follow-up reply limit");
        await using var stream = await response.Content.ReadAsStreamAsync(ct);
        using var buffer = new MemoryStream();
        var chunk = new byte[81920];
        for (int read; (read = await stream.ReadAsync(chunk, ct)) > 0;)
        {
            if (buffer.Length + read > ReplyLimit) throw new InvalidDataException("Follow-up reply limit");
            buffer.Write(chunk, 0, read);
        }
        if (buffer.Length == 0) return default(JsonElement);
        using var document = JsonDocument.Parse(buffer.ToArray());
        return document.RootElement.Clone();
    }

    static T Read<T>(JsonElement? element) =>
        element is { ValueKind: not JsonValueKind.Undefined } value
            ? value.Deserialize<T>(FollowupAuthentication.Json) ?? throw new InvalidDataException("Empty follow-up reply")
            : throw new InvalidDataException("Empty follow-up reply");

    /// <summary>
    /// Registers (or re-registers) the company's source. A predecessor's source is named so the
    /// server can hand its history to the replacement company.
    /// </summary>
    public async Task<FollowupEnrollment> EnrollAsync(FollowupConfiguration config, string licenseCode, string deviceId, int seat, string name,
        CancellationToken ct, FollowupConfiguration? predecessor = null)
    {
        var reply = Read<FollowupEnrollment>(await SendAsync(HttpMethod.Post, "api/v1/sources/enroll", config.SourceToken is { Length: > 0 } token ? token : null, new
        {
            companyId = config.CompanyId.ToString("N"),
            sourceId = config.SourceId is { Length: > 0 } id ? id : null,
            licenseCode, deviceId, seat, name,
            predecessorSourceId = predecessor?.SourceId,
            predecessorToken = predecessor?.SourceToken
        }, ct));
        if (string.IsNullOrWhiteSpace(reply.SourceId) || string.IsNullOrWhiteSpace(reply.Token)) throw new InvalidDataException("Invalid follow-up enrolment");
        return reply;
    }

    /// <summary>A one-use pairing link for a manager's phone, valid for a few minutes.</summary>
    public async Task<FollowupInvitation> InviteAsync(FollowupConfiguration config, CancellationToken ct = default) =>
        Read<FollowupInvitation>(await SendAsync(HttpMethod.Post, Source(config) + "/invitations", config.SourceToken, new { }, ct));

    /// <summary>Unlinks every paired manager device; saved reports stay on the server.</summary>
    public async Task RevokeAsync(FollowupConfiguration config, CancellationToken ct) =>
        await SendAsync(HttpMethod.Post, Source(config) + "/revoke", config.SourceToken, new { }, ct);

    /// <summary>Paired users, queued jobs, stock counts, and whether a pairing is still open.</summary>
    public async Task<FollowupWork> WorkAsync(FollowupConfiguration config, CancellationToken ct) =>
        Read<FollowupWork>(await SendAsync(HttpMethod.Get, Source(config) + "/work", config.SourceToken, null, ct));

    /// <summary>Uploads the reports prepared for the paired users.</summary>
    public async Task UploadAsync(FollowupConfiguration config, object snapshot, CancellationToken ct) =>
        await SendAsync(HttpMethod.Put, Source(config) + "/snapshot", config.SourceToken, snapshot, ct);

    /// <summary>Answers a queued job with its result, or with an error text when it was refused.</summary>
    public async Task JobResultAsync(FollowupConfiguration config, string jobId, object? result, string? error, CancellationToken ct) =>
        await SendAsync(HttpMethod.Post, Source(config) + "/jobs/" + Uri.EscapeDataString(jobId), config.SourceToken,
            new { state = error is null ? "completed" : "rejected", result, error }, ct);

    /// <summary>False when the server refuses the state (409), so the caller keeps it for later.</summary>
    public async Task<bool> CatalogStateAsync(FollowupConfiguration config, string id, string state, string? result, CancellationToken ct) =>
        await SendAsync(HttpMethod.Post, Source(config) + "/catalog/" + Uri.EscapeDataString(id) + "/state", config.SourceToken, new { state, result }, ct, allowConflict: true) is not null;

    public async Task<IReadOnlyList<FollowupCatalogProposal>> CatalogAdditionsAsync(FollowupConfiguration config, CancellationToken ct) =>
        Read<List<FollowupCatalogProposal>>(await SendAsync(HttpMethod.Get, Source(config) + "/catalog/additions", config.SourceToken, null, ct));

    public async Task<bool> CountStateAsync(FollowupConfiguration config, string id, string state, string? result, CancellationToken ct) =>
        await SendAsync(HttpMethod.Post, Source(config) + "/counts/" + Uri.EscapeDataString(id) + "/state", config.SourceToken, new { state, result }, ct, allowConflict: true) is not null;
}
