/*
 * Sends requests only to endpoints listed in the known environments. It adds the version, language
 * and optional OTP and clearance headers, then streams the reply into memory up to a fixed limit.
 * Each reply returns with its status code and an absolute retry time. A custom connect routine
 * resolves and dials each address under one deadline. Failures before any connection is made
 * become ZatcaNotSentException, so callers can tell requests that were never sent from ones whose
 * outcome is unknown.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SELVOBEX.POS.Zatca;

public sealed class ZatcaHttpTransport(HttpClient client) : IZatcaTransport
{
    /// <summary>
    /// 4 &lt;&lt; 20 is 4,194,304 bytes.
    /// </summary>
    const int MaxBody = 4 << 20;

    static void Allow(string url)
    {
        // The URL must appear in some environment's list; anything else is refused before a
        // request is built.
        if (!ZatcaEnvironment.All.Any(e => e.Urls.Contains(url))) throw new ArgumentException("Unknown authority endpoint");
    }

    public Task<ZatcaResponse> RequestComplianceAsync(string url, string csrBase64, string otp, CancellationToken ct)
    {
        Allow(url);
        // Beyond being known, the URL must be a compliance endpoint.
        if (!ZatcaEnvironment.All.Any(e => e.ComplianceUrl == url)) throw new ArgumentException("Not a compliance endpoint");
        var request = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = Json(new JsonObject { ["csr"] = csrBase64 }.ToJsonString()),
        };
        request.Headers.Add("OTP", otp);
        return SendCore(request, ct);
    }

    public Task<ZatcaResponse> SendAsync(HttpMethod method, string url, string json,
        string authorization, string? otp, CancellationToken ct)
    {
        Allow(url);
        var request = new HttpRequestMessage(method, url) { Content = Json(json) };
        // Passed without header validation, so the value is sent as given.
        request.Headers.TryAddWithoutValidation("Authorization", authorization);
        request.Headers.Add("Accept-Language", "en"); // error text normalised to English
        // The clearance flag is sent only to clearance endpoints.
        if (ZatcaEnvironment.All.Any(e => e.ClearanceUrl == url)) request.Headers.Add("Clearance-Status", "1");
        if (otp is not null) request.Headers.Add("OTP", otp);
        return SendCore(request, ct);
    }

    static StringContent Json(string body)
        => new(body, Encoding.UTF8, "application/json");

    async Task<ZatcaResponse> SendCore(HttpRequestMessage request, CancellationToken ct)
    {
        // Disposes the request and its content whether sending succeeds or throws.
        using (request)
        {
        request.Headers.Add("Accept-Version", "V2");
        // No Content-Type here: the request content already carries its own.
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        HttpResponseMessage response;
        // Returns once headers arrive, so the body is read in chunks below and the size limit
        // applies before it is fully buffered.
        try { response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct); }
        catch (HttpRequestException e) when (NotSent(e)) { throw new ZatcaNotSentException(e); }
        using (response)
        {
        await using var stream = await response.Content.ReadAsStreamAsync(ct);
        var buffer = new MemoryStream();
        var chunk = new byte[16 * 1024];
        for (int n; (n = await stream.ReadAsync(chunk, ct)) > 0;)
        {
            // Checked before writing; a reply of exactly MaxBody bytes is accepted, e.g. 4,194,300
            // buffered plus a 16-byte chunk gives 4,194,316 and throws.
            if (buffer.Length + n > MaxBody) throw new InvalidDataException("Authority reply too large");
            buffer.Write(chunk, 0, n);
        }
        var after = response.Headers.RetryAfter;
        // A Retry-After date is used as it is; a delta is added to the current UTC time; with no
        // header the value is null.
        DateTimeOffset? retry = after?.Date ?? (after?.Delta is { } d ? DateTimeOffset.UtcNow + d : null);
        return new ZatcaResponse((int)response.StatusCode, Encoding.UTF8.GetString(buffer.ToArray()), retry);
        }
        }
    }

    /// <summary>
    /// True when the connect callback's own exception is inside, or when name resolution, TLS setup
    /// or the proxy tunnel failed.
    /// </summary>
    internal static bool NotSent(HttpRequestException e)
        => e.InnerException is ZatcaNotSentException || e.HttpRequestError is
            HttpRequestError.NameResolutionError or HttpRequestError.SecureConnectionError
                or HttpRequestError.ProxyTunnelError;

    /// <summary>
    /// 20 seconds for connecting across all addresses, 50 seconds for the whole request.
    /// </summary>
    public static HttpClient CreateClient()
        => new(CreateHandler(TimeSpan.FromSeconds(20)))
        {
            Timeout = TimeSpan.FromSeconds(50),
        };

    // Redirects are not followed.
    //
    // Every host is connected to IP by IP, bounded by one shared deadline,
    // falling through the full resolved set on failure. A failure before any
    // connection is made is reported as not sent; cancellation by the caller
    // is passed on unchanged.
    internal static SocketsHttpHandler CreateHandler(TimeSpan connectTimeout)
        => new()
        {
            AllowAutoRedirect = false,
            ConnectTimeout = Timeout.InfiniteTimeSpan,
            ConnectCallback = async (context, ct) =>
            {
                // One linked token bounds DNS and every connect attempt together, so the budget is
                // shared, not granted per address.
                using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
                limit.CancelAfter(connectTimeout);

                Exception? failure = null;
                try
                {
                    foreach (var ip in await Dns.GetHostAddressesAsync(context.DnsEndPoint.Host, limit.Token))
                    {
                        var socket = new Socket(ip.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
                        try
                        {
                            await socket.ConnectAsync(new IPEndPoint(ip, context.DnsEndPoint.Port), limit.Token);
                            return new NetworkStream(socket, ownsSocket: true);
                        }
                        catch (Exception e)
                        {
                            socket.Dispose();
                            failure = e;
                            if (ct.IsCancellationRequested) throw; // the caller gave up — not an expired budget
                        }
                    }
                }
                catch (Exception e) when (!ct.IsCancellationRequested)
                {
                    throw new ZatcaNotSentException(e); // resolution or connect failed before any reply
                }
                // Reached when every address failed; if DNS returned no addresses, the exception
                // carries no inner cause.
                throw new ZatcaNotSentException(failure); // every address refused
            },
        };
}

/// <summary>
/// Raised when a request could not reach the authority.
/// </summary>
public sealed class ZatcaNotSentException(Exception? inner)
    : Exception("لم يصل الطلب إلى الهيئة؛ لا اتصال بالخادم / The request did not reach the authority", inner);
