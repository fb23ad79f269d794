/*
 * Stand-in for the maker's activation server, which cannot be reached from here. It answers the
 * requests the desktop's OnlineActivation and ActivationReceiptQueue make, on their paths and in
 * the shapes they parse, and refuses each one: a restore finds no licence for the device, a device
 * link is refused, a request gets a reference made from its device id and secret and is declined
 * when checked, and a receipt is never applied. It issues no licence and holds no key. Errors are
 * {"error": "Arabic / English"}, which the desktop shows.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace ActivationServer;

public static class Server
{
    const string Activation = "/api/client/activation";

    public static WebApplication Create(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        // The probe: the protocol level and the purposes this server answers (each with a refusal).
        app.MapGet(Activation, () => new JsonObject { ["grantProtocol"] = 3, ["purposes"] = new JsonArray("activation", "renewal", "features") });
        // Restore: the device's own id back and no licence.
        app.MapPost(Activation + "/restore", (JsonObject body) => Text(body, "deviceId") is { } device
            ? Results.Json(new JsonObject { ["deviceId"] = device, ["status"] = "none" })
            : Refuse(400, "معرّف الجهاز مطلوب", "A device id is required"));
        app.MapPost(Activation + "/device-link", (JsonObject body) => Text(body, "deviceId") is null
            ? Refuse(400, "معرّف الجهاز مطلوب", "A device id is required")
            : Refuse(403, "لا يربط هذا الخادم الأجهزة", "This server links no devices"));
        // Submit: the reference is the same for the same device and secret, so check can tell it.
        app.MapPost(Activation, (JsonObject body) => Text(body, "deviceId") is { } device && Text(body, "secret") is { } secret
            ? Results.Json(new JsonObject { ["reference"] = Reference(device, secret) })
            : Refuse(400, "معرّف الجهاز والسر مطلوبان", "A device id and secret are required"));
        // PUT carries either a receipt (receiptToken) or a request check.
        app.MapPut(Activation, (JsonObject body) => Text(body, "receiptToken") is not null
            ? Results.Json(new JsonObject { ["applied"] = false, ["reference"] = Text(body, "reference"), ["appliedHash"] = Text(body, "appliedHash") })
            : Text(body, "deviceId") is { } device && Text(body, "secret") is { } secret && Text(body, "reference") == Reference(device, secret)
                ? Results.Json(new JsonObject { ["reference"] = Reference(device, secret), ["status"] = "rejected" })
                : Refuse(404, "لا يوجد طلب بهذا الرقم لهذا الجهاز", "No request with this number for this device"));
        return app;
    }

    static string? Text(JsonObject body, string name) =>
        body[name] is JsonValue value && value.TryGetValue<string>(out var text) && text.Length > 0 ? text : null;

    /// <summary>ACT- and the first 12 hex digits of SHA-256 over the device id and secret.</summary>
    static string Reference(string device, string secret) =>
        "ACT-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(device + "\n" + secret)))[..12];

    static IResult Refuse(int status, string arabic, string english) =>
        Results.Json(new JsonObject { ["error"] = arabic + " / " + english }, statusCode: status);
}
