/*
 * Declares the seams the client depends on: a transport that sends compliance CSR requests and
 * general JSON calls, and a vault holding JSON records by id for one environment.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;
using SELVOBEX.POS;

namespace SELVOBEX.POS.Zatca;

public interface IZatcaTransport
{
    Task<ZatcaResponse> RequestComplianceAsync(string url, string csrBase64, string otp, CancellationToken ct);
    Task<ZatcaResponse> SendAsync(HttpMethod method, string url, string json,
        string? authorization, string? otp, CancellationToken ct);
}

public interface IZatcaVault
{
    ZatcaEnvironment Environment { get; }
    bool Exists(string id);
    JsonObject? Get(string id);
    void Put(string id, JsonObject value);
}
