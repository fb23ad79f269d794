/*
 * Drives one point-of-sale unit through linking with the e-invoicing portal as a state machine
 * kept in two vault records: "onboarding" holds the profile, key pair, CSR and compliance token,
 * and "completion" holds the signed samples, their check results and the final unit token. The
 * steps must run in order (Prepare, ObtainComplianceAsync, PrepareSamples, RunChecksAsync,
 * RequestFinalAsync), and each one refuses to run unless the previous step's state is stored.
 * Every network call first writes an in-flight state, so a crash or a lost reply leaves UNKNOWN
 * and blocks a silent resend. A completion record counts only while its binding equals the SHA-256
 * of the current CSR. Restart and relink archive both records under a "cycle-" key before creating
 * a fresh key. All mutating steps share one semaphore.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
namespace SELVOBEX.POS.Zatca;

/// <summary>Local state machine linking one EGS unit to FATOORA.</summary>
public sealed class ZatcaUnitLink(IZatcaVault vault, IZatcaTransport transport, Func<bool> online, Func<bool> productionAllowed, Func<DateTimeOffset>? clock = null)
{
    /// <summary>
    /// Static, so it serializes mutating steps across every instance in the process, not only this
    /// one. It is not reentrant, so code that holds it only calls helpers that never take it.
    /// </summary>
    static readonly SemaphoreSlim Lock = new(1, 1);
    IZatcaVault vault = vault;
    IZatcaTransport transport = transport;
    Func<bool> online = online;
    Func<bool> productionAllowed = productionAllowed;
    /// <summary>
    /// Injected clock used for certificate validity checks, sample timestamps, expiry tests and
    /// relink archive keys. It defaults to UTC now.
    /// </summary>
    readonly Func<DateTimeOffset> _now = clock ?? (() => DateTimeOffset.UtcNow);
    public ZatcaEnvironment Environment => vault.Environment;
    /// <summary>
    /// Gates each network step. It blocks only production environments, and only while the
    /// production-allowed callback returns false.
    /// </summary>
    void RequireAllowed()
    {
        if (Environment.IsProduction && !productionAllowed()) throw new InvalidOperationException("الربط الفعلي يحتاج ترخيص «ضريبة • ربط فعلي» ساريًا من المالك / Production linking needs a valid owner production license");
    }

    /// <summary>
    /// Reads a required string field. A missing or null field throws instead of returning a
    /// default, so a damaged record stops the flow rather than sending partial data.
    /// </summary>
    static string S(JsonObject j, string key) => j[key]?.GetValue<string>() ?? throw new InvalidOperationException("Vault record incomplete: " + key);
    /// <summary>
    /// Hex SHA-256 of the UTF-8 text. Used to bind a completion record to the CSR it was built
    /// from.
    /// </summary>
    static string Hex(string text) => ZatcaCrypto.HexSha256(Encoding.UTF8.GetBytes(text));
    /// <summary>
    /// Deep copy made by serializing and parsing, so an archived record gets its own nodes; a
    /// JsonNode that already has a parent cannot be attached to a second object.
    /// </summary>
    static JsonObject Copy(JsonObject j) => (JsonObject)JsonNode.Parse(j.ToJsonString())!;
    static ZatcaUnitProfile Profile(JsonObject j)
        => JsonSerializer.Deserialize<ZatcaUnitProfile>(j["profile"]!.ToJsonString())!;
    static JsonNode ProfileJson(ZatcaUnitProfile p) => JsonSerializer.SerializeToNode(p)!;

    /// <summary>
    /// Reports EMPTY when there is no record. A stored REQUESTING means a compliance call began but
    /// its result was never saved, so it is reported as UNKNOWN; the stored value itself stays
    /// REQUESTING.
    /// </summary>
    public string OnboardingState()
    {
        if (!vault.Exists("onboarding")) return "EMPTY";
        var state = S(vault.Get("onboarding"), "state");
        // لا تقبل أي شهادة تأتي بعد نداء لم تُحفظ نتيجته: قد ترد الهيئة بعد انتهاء الاتصال المحلي
        if (state == "REQUESTING") return "UNKNOWN";
        return state;
    }

    /// <summary>Returns the profile of a prepared certificate cycle, or null if none exists.</summary>
    public ZatcaUnitProfile? PreparedProfile()
        => vault.Exists("onboarding") ? Profile(vault.Get("onboarding")) : null;

    /// <summary>Re-opening the add-unit workflow with the same profile keeps the SAME local key and CSR.
    /// A new key would create an unusable second request.</summary>
    public void Prepare(ZatcaUnitProfile profile)
    {
        // Validation runs before the lock is taken, so bad input never makes other callers wait.
        profile.Validate();
        Lock.Wait();
        try
        {
            if (vault.Exists("onboarding"))
            {
                if (PreparedProfile() == profile) return; // الشاشة أُعيد فتحها: ابقَ على المفتاح والطلب نفسيهما
                // A changed profile may replace the key and CSR only while nothing was received or
                // left pending: CSR_READY or REJECTED. A stored REQUESTING reads as UNKNOWN here
                // and is refused.
                if (OnboardingState() is not ("CSR_READY" or "REJECTED")) throw new InvalidOperationException("لا تغير هوية وحدة لها شهادة أو طلب مجهول النتيجة / Unit identity is fixed after a certificate or an unknown request");
                if (PreparedProfile()!.UnitId != profile.UnitId) throw new InvalidOperationException("لا تغير معرف الوحدة / Unit id cannot change");
            }
            // Overwriting the record creates a new key and CSR. Any existing completion record
            // stops matching its binding and reads as absent.
            vault.Put("onboarding", NewCsr(profile));
        }
        finally { Lock.Release(); }
    }

    JsonObject NewCsr(ZatcaUnitProfile profile)
    {
        // The private key is kept in the record as base64 PKCS#8. The raw byte array is zeroed in
        // the finally block even when building the object throws.
        var csr = ZatcaCsr.Generate(profile, Environment);
        try
        {
            return new JsonObject
            {
                ["profile"] = ProfileJson(profile),
                ["state"] = "CSR_READY",
                ["csr"] = csr.CsrPem,
                ["privateKey"] = Convert.ToBase64String(csr.PrivatePkcs8),
                ["publicKey"] = Convert.ToBase64String(csr.PublicKey)
            };
        }
        finally { CryptographicOperations.ZeroMemory(csr.PrivatePkcs8); }
    }

    /// <summary>Submits the prepared certificate request together with the owner's OTP.</summary>
    public async Task ObtainComplianceAsync(string otp, CancellationToken ct = default)
    {
        // The OTP must be exactly six ASCII digits, so "012345" passes and "12345a" or a null
        // value throws. This is checked before the lock or any network activity.
        if (otp is not { Length: 6 } || !otp.All(char.IsAsciiDigit))
            throw new ArgumentException(Environment.IsProduction ? "OTP يجب أن يكون6أرقام من بوابة فاتورة" : "OTP يجب أن يكون6أرقام من بوابة المحاكاة");
        RequireAllowed();
        await Lock.WaitAsync(ct);
        try
        {
            // A REJECTED request may be resubmitted with a new OTP for the same CSR. Any other
            // state, including UNKNOWN and an already received certificate, is refused.
            if (OnboardingState() is not ("CSR_READY" or "REJECTED")) throw new InvalidOperationException("لا تعاود إصدار شهادة ذات نتيجة مجهولة أو شهادة محفوظة / No new request after an unknown result or a received certificate");
            // Checked after the lock is taken and before any write, so being offline leaves the
            // stored state untouched.
            if (!online()) throw new InvalidOperationException("لا يتوفر اتصال إنترنت صالح؛ اتصل بالشبكة ثم أدخل OTP مجددًا / No internet connection");
            var data = vault.Get("onboarding");
            // REQUESTING is saved before the call. If the process dies mid-call, OnboardingState
            // reports UNKNOWN and the guard above refuses a second submission.
            data["state"] = "REQUESTING"; vault.Put("onboarding", data);
            // The PEM text of the CSR is base64-encoded once more to form the request value.
            var csr = Convert.ToBase64String(Encoding.UTF8.GetBytes(S(data, "csr")));
            ZatcaResponse r;
            try
            {
                r = await transport.RequestComplianceAsync(Environment.ComplianceUrl, csr, otp, ct);
            }
            catch (Exception)
            {
                // Any transport exception, cancellation included, counts as unknown because the
                // request may already have reached the portal. The original exception is replaced
                // by a generic message.
                data["state"] = "UNKNOWN"; vault.Put("onboarding", data);
                throw new InvalidOperationException("نتيجة طلب الشهادة مجهولة؛ أوقف إعادة المحاولة وراجع الدعم / Certificate request outcome unknown");
            }
            var profile = Profile(data);
            // The status and issues are stored for every reply, accepted or not, so Summary can
            // show them.
            data["http"] = r.Status; data["issues"] = ZatcaResponses.Issues(r.Body, [profile.Vat, profile.LegalName]);
            if (r.Status is >= 400 and <= 499)
            {
                // A 4xx is a definite refusal and becomes REJECTED, which allows a retry. The
                // exceptions are 408 and 409, which cannot confirm the outcome and become UNKNOWN.
                data["state"] = r.Status is 408 or 409 ? "UNKNOWN" : "REJECTED"; vault.Put("onboarding", data);
                throw new InvalidOperationException($"لم تقبل الهيئة الطلب HTTP {r.Status}. راجع OTP وصلاحيته وارتباطه بالرقم الضريبي / Request refused");
            }
            // Any other non-200 status, such as 202, a redirect or a 5xx, leaves the outcome
            // unconfirmed.
            if (r.Status != 200)
            {
                data["state"] = "UNKNOWN"; vault.Put("onboarding", data);
                throw new InvalidOperationException($"النتيجة غير مؤكدة HTTP {r.Status}؛ لا تصدر طلبًا بديلًا / Outcome uncertain");
            }
            try
            {
                var body = (JsonObject)JsonNode.Parse(r.Body)!;
                var token = S(body, "binarySecurityToken"); var secret = S(body, "secret");
                // The length bounds reject empty or oversized values. The FormatException is
                // caught below and recorded as UNKNOWN.
                if (token.Length is < 100 or > 16000 || secret.Length is < 1 or > 4096) throw new FormatException();
                var certificate = CertificateFromToken(token);
                ZatcaCertificates.RequireValidNow(certificate, _now());
                // The certificate's SubjectPublicKeyInfo must match the stored public key byte for
                // byte, which shows it was issued for this unit's key pair.
                if (!certificate.PublicKey.ExportSubjectPublicKeyInfo().AsSpan().SequenceEqual(Convert.FromBase64String(S(data, "publicKey"))))
                    throw new FormatException();
                ZatcaCertificates.RequireVat(certificate, profile.Vat);
                // requestID may be stored as null. RequestFinalAsync reads it through S and throws
                // if it is missing.
                data["token"] = token; data["secret"] = secret; data["requestID"] = body["requestID"]?.ToString();
                data["state"] = "COMPLIANCE_CSID_RECEIVED"; vault.Put("onboarding", data);
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                // Any parse, validation or save failure after a 200 ends here. A cancellation
                // skips this handler and leaves REQUESTING in the vault, which OnboardingState
                // also reports as UNKNOWN.
                data["state"] = "UNKNOWN"; vault.Put("onboarding", data);
                throw new InvalidOperationException("استجابة الشهادة لا تطابق الوحدة أو تعذر حفظها؛ يلزم مراجعة الدعم / Certificate reply does not match the unit");
            }
        }
        finally { Lock.Release(); }
    }

    /// <summary>Extract a certificate from the base64 BinarySecurityToken returned by FATOORA.</summary>
    public static System.Security.Cryptography.X509Certificates.X509Certificate2 CertificateFromToken(string token)
        => ZatcaCrypto.Certificate(Encoding.UTF8.GetString(Convert.FromBase64String(token)));

    /// <summary>
    /// Returns the onboarding record only once the compliance certificate is held. Every step after
    /// compliance starts from this record.
    /// </summary>
    JsonObject Source()
    {
        var source = vault.Get("onboarding");
        if (S(source, "state") != "COMPLIANCE_CSID_RECEIVED") throw new InvalidOperationException("اطلب شهادة الامتثال أولًا / Obtain the compliance certificate first");
        return source;
    }

    /// <summary>
    /// Returns the completion record only while both records exist and its binding equals the hash
    /// of the current CSR. For example, samples bound to csr1 become invisible once RestartRejected
    /// stores csr2, so State reads NOT_PREPARED until new samples are prepared. The old record
    /// stays in the vault.
    /// </summary>
    JsonObject? Progress()
    {
        if (!vault.Exists("completion") || !vault.Exists("onboarding")) return null;
        var record = vault.Get("completion");
        return S(record, "binding") == Hex(S(vault.Get("onboarding"), "csr")) ? record : null;
    }
    /// <summary>
    /// CHECKING and FINAL_REQUESTING are in-flight markers. Whenever they are read, including after
    /// a crash, they are reported as UNKNOWN.
    /// </summary>
    public string State() => Progress()?["state"]?.GetValue<string>() is "CHECKING" or "FINAL_REQUESTING" ? "UNKNOWN" : Progress()?["state"]?.GetValue<string>() ?? "NOT_PREPARED";
    public ZatcaSampleAddress? Address() => Progress()?["address"] is JsonObject address ? JsonSerializer.Deserialize<ZatcaSampleAddress>(address.ToJsonString()) : null;
    /// <summary>
    /// Builds a signing identity. The profile and private key always come from the onboarding
    /// record, while the token and secret come from holder: the compliance pair by default, or the
    /// unit pair from completion. The certificate must be valid now, hold the stored public key and
    /// carry the profile VAT number. The decoded key bytes are zeroed after import. Callers dispose
    /// the result.
    /// </summary>
    ZatcaUnitIdentity Identity(JsonObject source, string tokenKey, string secretKey, JsonObject? holder = null)
    {
        holder ??= source;
        var profile = Profile(source); profile.Validate();
        var cert = CertificateFromToken(S(holder, tokenKey)); ZatcaCertificates.RequireValidNow(cert, _now());
        if (!cert.PublicKey.ExportSubjectPublicKeyInfo().AsSpan().SequenceEqual(Convert.FromBase64String(S(source, "publicKey")))) throw new InvalidOperationException("Unit key differs from its certificate");
        ZatcaCertificates.RequireVat(cert, profile.Vat);
        var key = ECDsa.Create(); var bytes = Convert.FromBase64String(S(source, "privateKey"));
        try { key.ImportPkcs8PrivateKey(bytes, out _); } finally { CryptographicOperations.ZeroMemory(bytes); }
        return new ZatcaUnitIdentity(profile.Vat, cert, key, S(holder, tokenKey), S(holder, secretKey));
    }

    /// <summary>Generates the fictitious sample invoices; no network activity occurs here.</summary>
    public void PrepareSamples(ZatcaSampleAddress address)
    {
        // Blocks synchronously, since this step makes no network calls.
        address.Validate(); Lock.Wait();
        try
        {
            // Samples can be prepared only once per CSR. A new set needs RestartRejected, which
            // issues a new CSR.
            var source = Source(); if (Progress() != null) throw new InvalidOperationException("العينات محفوظة؛ لا تغيّر مستندًا أُرسل. عند الرفض أعد التجهيز بدورة جديدة / Samples already prepared");
            var profile = Profile(source);
            using var identity = Identity(source, "token", "secret");
            var items = new JsonArray();
            // Fixed previous-hash value for the first sample. Each later sample takes the hash of
            // the one signed before it (see the assignment at the end of the loop).
            var previous = "NWZlY2ViNjZmZmM4NmYzOGQ5NTI3ODZjNmQ2OTZjNzljMmRiYzIzOWRkNGU5MWI0NjcyOWQ3M2EyN2ZiNTdlOQ==";
            // All samples share one timestamp, and the counter runs 1, 2, 3 in the order
            // ZatcaSamples.Required returns the kinds.
            var instant = _now(); var counter = 0L;
            foreach (var kind in ZatcaSamples.Required(profile.InvoiceType))
            {
                counter++; var uuid = Guid.NewGuid().ToString();
                var unsigned = ZatcaSamples.Unsigned(profile, address, kind, uuid, counter, previous, instant);
                var prepared = ZatcaSigner.Prepare(unsigned, counter, previous);
                var signed = ZatcaSigner.Sign(prepared, identity.Certificate, identity.Key, profile.Vat, instant);
                // The hash is read back from the signed XML and stored with it, so RunChecksAsync
                // can detect a changed document before sending.
                var envelope = ZatcaXml.ReadEnvelope(signed, profile.Vat);
                items.Add(new JsonObject
                {
                    ["kind"] = kind,
                    ["uuid"] = uuid,
                    ["hash"] = envelope.Hash,
                    ["xml"] = signed,
                    ["state"] = "READY"
                });
                previous = envelope.Hash;
            }
            // The binding ties these samples to the current CSR; see Progress.
            vault.Put("completion", new JsonObject
            {
                ["binding"] = Hex(S(source, "csr")),
                ["state"] = "SAMPLES_READY",
                ["samples"] = items,
                ["address"] = JsonSerializer.SerializeToNode(address)!
            });
        }
        finally { Lock.Release(); }
    }

    /// <summary>Sends only sample invoices not previously accepted; a soft issue never marks success.</summary>
    public async Task RunChecksAsync(CancellationToken ct = default)
    {
        // The connection check comes before the license check and the lock, so nothing is read or
        // written while offline.
        if (!online()) throw new InvalidOperationException("لا يتوفر اتصال إنترنت؛ لم يُرسل أي طلب جديد / No internet connection");
        RequireAllowed();
        await Lock.WaitAsync(ct);
        try
        {
            // CHECKS_PASSED is accepted. Every row is then PASS, so a rerun sends nothing and only
            // stores CHECKS_PASSED again.
            if (State() is not ("SAMPLES_READY" or "CHECKS_PASSED")) throw new InvalidOperationException("الحالة لا تسمح بإعادة الإرسال؛ راجع النتيجة أو أعد تجهيز دورة مرفوضة / State does not allow sending");
            var source = Source(); var profile = Profile(source);
            using var identity = Identity(source, "token", "secret");
            var progress = Progress()!; var samples = (JsonArray)progress["samples"]!;
            foreach (var row in samples.OfType<JsonObject>())
            {
                if (S(row, "state") == "PASS") continue;
                // Rows already passed are skipped. A row in any other state than READY (SENDING,
                // UNKNOWN or REJECTED) stops the whole run.
                if (S(row, "state") != "READY") throw new InvalidOperationException("Sample state requires review");
                var envelope = ZatcaXml.ReadEnvelope(S(row, "xml"), profile.Vat);
                // The stored XML must still have the uuid and hash recorded at preparation, and
                // its signature is verified against the compliance certificate before any send.
                if (envelope.Uuid != S(row, "uuid") || envelope.Hash != S(row, "hash")) throw new InvalidOperationException("Sample changed");
                ZatcaXml.VerifySignature(envelope, identity.Certificate);
                // SENDING and CHECKING are saved before the call, so an interrupted send is
                // reported as UNKNOWN later.
                row["state"] = "SENDING"; progress["state"] = "CHECKING"; vault.Put("completion", progress);
                ZatcaResponse r;
                try { r = await transport.SendAsync(HttpMethod.Post, Environment.CheckUrl, envelope.Body(), identity.Authorization(), null, ct); }
                catch (Exception) { row["state"] = "UNKNOWN"; progress["state"] = "UNKNOWN"; vault.Put("completion", progress); throw new InvalidOperationException("نتيجة إرسال العينة مجهولة؛ لا تعاود الإرسال أو طلب الشهادة قبل المراجعة / Sample outcome unknown"); }
                row["http"] = r.Status;
                JsonObject? body = null; try { body = JsonNode.Parse(r.Body) as JsonObject; } catch (JsonException) { }
                var inner = body?["validationResults"] as JsonObject;
                row["issues"] = ZatcaResponses.Issues(r.Body, [S(source, "token"), S(source, "secret"), profile.Vat, profile.LegalName]);
                var status = inner?["status"]?.GetValue<string>();
                // A pass needs HTTP 200 or 202, status PASS, and both message arrays present and
                // empty. A missing array counts as failure.
                if (r.Status is 200 or 202 && status == "PASS" && inner?["errorMessages"] is JsonArray { Count: 0 } && inner["warningMessages"] is JsonArray { Count: 0 })
                {
                    // The overall state returns to SAMPLES_READY after each pass, so an
                    // interruption between samples can be resumed with the same rows.
                    row["state"] = "PASS"; progress["state"] = "SAMPLES_READY"; vault.Put("completion", progress);
                }
                else
                {
                    // A result is terminal for a 4xx other than 408, 409 or 429, or for a 200/202
                    // whose status is ERROR or WARNING. For example, 400 gives REJECTED and
                    // RESTART_REQUIRED, while 500, or 200 with PASS plus one warning, gives
                    // UNKNOWN.
                    var terminal = r.Status is >= 400 and <= 499 && r.Status is not (408 or 409 or 429) || (r.Status is 200 or 202 && status is "ERROR" or "WARNING");
                    row["state"] = terminal ? "REJECTED" : "UNKNOWN";
                    progress["state"] = terminal ? "RESTART_REQUIRED" : "UNKNOWN"; vault.Put("completion", progress);
                    throw new InvalidOperationException(terminal ? "لم تجتز العينة " + S(row, "kind") + " الامتثال. راجع السبب؛ يلزم تصحيح البيانات ثم OTP وCSR جديدان / Sample failed compliance" : "رد العينة غير مؤكد؛ احتفظ بالحالة وراجع الدعم / Sample reply uncertain");
                }
            }
            // Reached only when every row is PASS, because any other result throws inside the
            // loop.
            progress["state"] = "CHECKS_PASSED"; vault.Put("completion", progress);
        }
        finally { Lock.Release(); }
    }

    /// <summary>
    /// Requires the stored kinds to equal the required set exactly, with no duplicates, and every
    /// row to be PASS. With required {A,B}, rows A,B pass; A,A fails because the sets differ; A,A,B
    /// fails because the count is 3, not 2.
    /// </summary>
    public bool ComplianceChecksComplete()
    {
        var progress = Progress(); var profile = PreparedProfile(); var rows = progress?["samples"] as JsonArray; if (rows is null || profile is null) return false;
        var expected = ZatcaSamples.Required(profile.InvoiceType).ToHashSet(); var actual = rows.OfType<JsonObject>().Select(x => S(x, "kind")).ToList();
        return actual.Count == expected.Count && actual.ToHashSet().SetEquals(expected) && rows.OfType<JsonObject>().All(x => S(x, "state") == "PASS");
    }

    public async Task RequestFinalAsync(CancellationToken ct = default)
    {
        if (!online()) throw new InvalidOperationException("لا يتوفر اتصال إنترنت؛ لم يبدأ طلب شهادة جديدة / No internet connection");
        RequireAllowed();
        await Lock.WaitAsync(ct);
        try
        {
            // FINAL_REJECTED may retry. The full sample check guards against a completion record
            // that claims CHECKS_PASSED without matching rows.
            if (State() is not ("CHECKS_PASSED" or "FINAL_REJECTED") || !ComplianceChecksComplete()) throw new InvalidOperationException("يلزم نجاح جميع العينات قبل طلب شهادة الوحدة / All samples must pass first");
            var source = Source(); var profile = Profile(source);
            using var identity = Identity(source, "token", "secret");
            // FINAL_REQUESTING is saved before the call; an interruption reads as UNKNOWN.
            var progress = Progress()!; progress["state"] = "FINAL_REQUESTING"; vault.Put("completion", progress);
            // The request carries the compliance requestID saved during ObtainComplianceAsync.
            var body = new JsonObject { ["compliance_request_id"] = S(source, "requestID") }.ToJsonString();
            ZatcaResponse r;
            try { r = await transport.SendAsync(HttpMethod.Post, Environment.FinalUrl, body, identity.Authorization(), null, ct); }
            catch (Exception) { progress["state"] = "UNKNOWN"; vault.Put("completion", progress); throw new InvalidOperationException("نتيجة طلب شهادة الوحدة مجهولة؛ لا تكرر الطلب / Unit certificate outcome unknown"); }
            progress["http"] = r.Status; progress["issues"] = ZatcaResponses.Issues(r.Body, [S(source, "token"), S(source, "secret"), profile.Vat, profile.LegalName]);
            if (r.Status != 200)
            {
                // A 4xx other than 408, 409 or 429 becomes FINAL_REJECTED and can be retried or
                // restarted. Any other non-200 status, 202 included, becomes UNKNOWN.
                var terminal = r.Status is >= 400 and <= 499 && r.Status is not (408 or 409 or 429); progress["state"] = terminal ? "FINAL_REJECTED" : "UNKNOWN"; vault.Put("completion", progress);
                throw new InvalidOperationException($"لم يُعتمد طلب شهادة الوحدة HTTP {r.Status}؛ راجع تقرير الحالة / Unit certificate not issued");
            }
            try
            {
                var result = (JsonObject)JsonNode.Parse(r.Body)!;
                var token = S(result, "binarySecurityToken"); var secret = S(result, "secret");
                // Applies the same bounds as the compliance reply, and also rejects a token
                // containing ':'.
                if (token.Length is < 100 or > 16000 || secret.Length is < 1 or > 4096 || token.Contains(':')) throw new FormatException();
                var certificate = CertificateFromToken(token); ZatcaCertificates.RequireValidNow(certificate, _now());
                // The unit certificate must hold the same public key as the compliance
                // certificate, so the stored private key signs for both.
                if (!certificate.PublicKey.ExportSubjectPublicKeyInfo().AsSpan().SequenceEqual(identity.Certificate.PublicKey.ExportSubjectPublicKeyInfo())) throw new FormatException();
                ZatcaCertificates.RequireVat(certificate, profile.Vat);
                progress["unitToken"] = token; progress["unitSecret"] = secret;
                // The SHA-256 of the DER certificate is kept as its fingerprint, beside the token
                // and secret.
                progress["unitCertificateFingerprint"] = ZatcaCrypto.HexSha256(certificate.RawData); progress["state"] = "UNIT_READY"; vault.Put("completion", progress);
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                progress["state"] = "UNKNOWN"; vault.Put("completion", progress);
                throw new InvalidOperationException("الشهادة النهائية غير مطابقة للوحدة أو تعذر حفظها؛ لا تعاود إصدارها / Unit certificate does not match");
            }
        }
        finally { Lock.Release(); }
    }

    public bool CanRestart()
    {
        var state = State();
        // Restart requires a current state in this non-final set and onboarding at
        // COMPLIANCE_CSID_RECEIVED. So UNIT_READY and UNKNOWN never restart, and an onboarding in
        // CSR_READY, REJECTED or UNKNOWN is left to Prepare and ObtainComplianceAsync.
        return state is "NOT_PREPARED" or "SAMPLES_READY" or "CHECKS_PASSED" or "RESTART_REQUIRED" or "FINAL_REJECTED" && vault.Exists("onboarding") && S(vault.Get("onboarding"), "state") == "COMPLIANCE_CSID_RECEIVED";
    }

    public void RestartRejected()
    {
        Lock.Wait();
        try
        {
            if (!CanRestart()) throw new InvalidOperationException("لا يمكن بدء دورة بديلة لشهادة نهائية ناجحة أو طلب مجهول النتيجة / Cannot restart this cycle");
            // With no current completion record, a NOT_PREPARED placeholder is archived instead.
            var source = Source(); var progress = Progress() ?? new JsonObject { ["state"] = "NOT_PREPARED" };
            // A random GUID key means each archive is a new vault entry.
            vault.Put("cycle-" + Guid.NewGuid().ToString("N"), new JsonObject { ["onboarding"] = Copy(source), ["completion"] = Copy(progress) });
            // Uses the same profile with a new key and CSR. Onboarding returns to CSR_READY and
            // needs a new OTP, and the old completion record detaches through its binding.
            vault.Put("onboarding", NewCsr(Profile(source)));
        }
        finally { Lock.Release(); }
    }
    public bool UnitReady => State() == "UNIT_READY";

    /// <summary>True once the unit certificate has reached its expiry; the device must then be linked again by OTP.</summary>
    public bool CertificateUnusable()
    {
        var expires = UnitCertificateNotAfter();
        // False when no unit token is stored. The certificate counts as unusable from the instant
        // now equals NotAfter.
        return expires is not null && _now() >= expires.Value;
    }

    public void RelinkSameUnit(string note)
    {
        // The trimmed note must be 5 to 300 characters and is stored as the archived decision.
        if (note.Trim().Length is < 5 or > 300)
            throw new ArgumentException("اكتب سبب إعادة الربط وما تحققت منه / Write the reason for re-linking");
        Lock.Wait();
        try
        {
            // Allowed only after the unit certificate has expired. A live certificate is never
            // replaced this way.
            if (!CertificateUnusable())
                throw new InvalidOperationException("إعادة ربط نفس الوحدة لشهادة منتهية فقط / Re-linking the same unit is only for an expired certificate");
            var source = vault.Get("onboarding");
            // The archive key uses the current time in Unix milliseconds. The completion record is
            // copied when present, or an empty object is stored.
            vault.Put("cycle-relink-" + _now().ToUnixTimeMilliseconds(), new JsonObject
            {
                ["onboarding"] = Copy(source),
                ["completion"] = vault.Exists("completion") ? Copy(vault.Get("completion")) : new JsonObject(),
                ["decision"] = note.Trim()
            });
            // Same profile, new key and CSR. The binding changes, so the old completion record
            // detaches and UnitReady becomes false until the flow is repeated.
            vault.Put("onboarding", NewCsr(Profile(source)));
        }
        finally { Lock.Release(); }
    }
    public DateTimeOffset? UnitCertificateNotAfter()
    {
        var token = Progress()?["unitToken"];
        // X509Certificate2.NotAfter is a local DateTime, so it is converted to UTC before being
        // wrapped.
        return token is null ? null : new DateTimeOffset(CertificateFromToken(token.GetValue<string>()).NotAfter.ToUniversalTime());
    }
    /// <summary>
    /// Signs with the onboarding key and profile, and the unit token and secret from completion.
    /// Identity repeats the validity, key and VAT checks each time it is called.
    /// </summary>
    public ZatcaUnitIdentity UnitIdentity() => UnitReady ? Identity(Source(), "unitToken", "unitSecret", Progress()!) : throw new InvalidOperationException("الوحدة غير مرتبطة على هذا الجهاز / Unit not linked on this device");
    public JsonObject Summary()
    {
        var progress = Progress(); var rows = new JsonArray();
        // Copies only chosen fields per sample, leaving out the XML and hash. Issues are
        // deep-cloned because a node cannot belong to two parents, and a missing http value is
        // reported as 0.
        if (progress?["samples"] is JsonArray saved) foreach (var item in saved.OfType<JsonObject>()) rows.Add(new JsonObject { ["kind"] = S(item, "kind"), ["uuid"] = S(item, "uuid"), ["state"] = S(item, "state"), ["http"] = item["http"]?.GetValue<int>() ?? 0, ["issues"] = item["issues"]?.DeepClone() ?? new JsonArray() });
        // Summary takes no lock and only reads the vault.
        var onboarding = vault.Exists("onboarding") ? vault.Get("onboarding") : null;
        return new JsonObject
        {
            ["environment"] = Environment.Key,
            ["onboardingState"] = OnboardingState(),
            ["state"] = State(),
            ["samples"] = rows,
            ["onboardingHttp"] = onboarding?["http"]?.GetValue<int>() ?? 0,
            ["onboardingIssues"] = onboarding?["issues"]?.DeepClone() ?? new JsonArray(),
            ["http"] = progress?["http"]?.GetValue<int>() ?? 0,
            ["issues"] = progress?["issues"]?.DeepClone() ?? new JsonArray(),
            ["complianceChecksComplete"] = ComplianceChecksComplete(),
            ["unitReady"] = UnitReady,
            ["unitId"] = PreparedProfile()?.UnitId,
            ["certificateNotAfterUtc"] = UnitCertificateNotAfter()?.ToString("O")
        };
    }
}
