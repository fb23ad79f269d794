/*
 * Runs the HTTPS service that paired cashier terminals call on the primary machine to pair, sign
 * in, change passwords, run whitelisted application operations and exchange images. StartAsync
 * checks the license, the database, the port and a cross-process lease, then builds a Kestrel app.
 * Every request passes one middleware that enforces private LAN addresses, the company header and
 * the license, and turns exceptions into JSON errors with status codes. Handlers then take the
 * shared database gate, open a DI scope, authenticate the terminal and then the session, and call
 * services. Sessions, rate-limit counters and presence timestamps live only in memory, so they
 * reset whenever the host restarts.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using SELVOBEX.POS.Application;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Catalog;
using SELVOBEX.POS.Application.Finance;
using SELVOBEX.POS.Application.Identity;
using SELVOBEX.POS.Application.Partners;
using SELVOBEX.POS.Application.Reports;
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Application.Settings;
using SELVOBEX.POS.Application.Shifts;
using SELVOBEX.POS.Domain.Finance;
using SELVOBEX.POS.Infrastructure;
using SELVOBEX.POS.Licensing;
using SELVOBEX.POS.Licensing.Security;
using SELVOBEX.POS.Licensing.Services;
using SELVOBEX.POS.Persistence;
using SELVOBEX.POS.Persistence.Services;
using CashierTerminal = SELVOBEX.POS.Domain.Identity.CashierTerminal;

namespace SELVOBEX.WebManager;

/// <summary>
/// Exposes a local API only inside the active master installation. Cashiers use an
/// explicit secure connection profile and never receive direct database access.
/// </summary>
public sealed class CentralCashierHost : IAsyncDisposable
{
    /// <summary>
    /// One signed-in cashier session. Stamp is a hash of the user and terminal state at sign-in, so
    /// later changes to credentials, limits or permissions invalidate it. PasswordOnly marks a
    /// session that may only change the password.
    /// </summary>
    private sealed record LoginSession(Guid Terminal, Guid User, string UserName, string Stamp, DateTime Expires, bool PasswordOnly);
    /// <summary>
    /// Keyed by the hash of the bearer token rather than the token itself, compared ordinally;
    /// entries are replaced per terminal in NewSessionAsync and removed on logout.
    /// </summary>
    private readonly ConcurrentDictionary<string, LoginSession> sessions = new(StringComparer.Ordinal);
    private readonly WebApplication app;
    /// <summary>
    /// Rate-limit windows keyed by "purpose:remote address", holding the window start and the
    /// request count inside it; Limit prunes and updates them.
    /// </summary>
    private readonly ConcurrentDictionary<string, (DateTime Started, int Count)> attempts = new();
    /// <summary>
    /// Minimum gap between presence writes for one terminal, unless its declared client version
    /// changes.
    /// </summary>
    internal static readonly TimeSpan PresenceInterval = TimeSpan.FromMinutes(1);
    /// <summary>
    /// Last presence write per terminal, used only to skip repeated database writes inside
    /// PresenceInterval.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, (DateTime Recorded, string? Version)> presence = new();
    private readonly string databasePath;
    private readonly CentralCashierOptions options;
    private readonly ILicenseService license;
    private readonly X509Certificate2 certificate;
    /// <summary>
    /// Every handler that touches the database waits on this gate and releases it in a finally
    /// block, so database work for this path runs one request at a time.
    /// </summary>
    private readonly DatabaseGate databaseGate;
    /// <summary>
    /// Cross-process lock file held while the host runs; null when no lock path applies. Released
    /// last in DisposeAsync.
    /// </summary>
    private readonly FileStream? hostLease;
    private CentralCashierHost(
        WebApplication app, string path, CentralCashierOptions options, ILicenseService license,
        X509Certificate2 certificate, FileStream? hostLease)
    {
        this.app = app; databasePath = path; this.options = options; this.license = license;
        this.certificate = certificate; this.hostLease = hostLease;
        databaseGate = CentralDatabaseGate.For(path);
    }
    /// <summary>
    /// Company folder that image paths are relative to. If the database sits in a folder named
    /// "data", the company root is that folder's parent, otherwise the database folder itself; for
    /// example C:\Co\data\pos.db gives C:\Co and C:\Co\pos.db also gives C:\Co.
    /// </summary>
    private string CompanyRoot
    {
        get
        {
            var folder = Path.GetDirectoryName(databasePath)!;
            return Path.GetFileName(folder).Equals("data", StringComparison.OrdinalIgnoreCase) ? Path.GetDirectoryName(folder)! : folder;
        }
    }
    /// <summary>
    /// Path of the lock file that stops a second host from serving the same database; may be null,
    /// in which case no lease is taken.
    /// </summary>
    public static string? HostLockFile(string databasePath) => CrossProcessLock.FileFor(databasePath, "central-host");
    /// <summary>
    /// Checks options, the license entitlement, the database file and the port before anything
    /// binds. It then takes the exclusive host lease and builds the app. The lease is released here
    /// if startup fails; on success the returned host owns it.
    /// </summary>
    public static async Task<CentralCashierHost?> StartAsync(
        string databasePath, CentralCashierOptions options, ILicenseService license,
        Func<X509Certificate2?> loadCertificate, IFiscalUnitSource? fiscalUnits = null,
        CancellationToken ct = default, bool loopbackOnly = false)
    {
        options.Validate();
        // A disabled option or a license without the central feature stops startup before the
        // certificate is loaded or a port is bound.
        if (!options.Enabled || !CentralFeaturePolicy.Allows(license.GetStatus(), true))
            throw new UnauthorizedAccessException("النظام المركزي غير مفعل في الترخيص / Central cashier entitlement required");
        // Normalises the path so the lock file, the persistence registration and CompanyRoot all
        // derive from the same absolute path.
        databasePath = Path.GetFullPath(databasePath);
        if (!File.Exists(databasePath)) throw new FileNotFoundException("Central company database is missing");
        await NetworkPortPolicy.ValidateCashierAsync(databasePath, options, ct);
        var lockPath = HostLockFile(databasePath);
        // A null lock path means no lease; an existing path whose lock is already held raises
        // CentralHostBusyException, so two hosts never run on one database.
        var lease = lockPath is null ? null : CrossProcessLock.TryAcquire(lockPath) ?? throw new CentralHostBusyException();
        try { return await StartCoreAsync(databasePath, options, license, loadCertificate, fiscalUnits, ct, loopbackOnly, lease); }
        catch { lease?.Dispose(); throw; }
    }
    /// <summary>
    /// Builds and starts the Kestrel app once StartAsync holds the lease. The certificate must
    /// carry a private key and be inside its validity window. The database must have exactly the
    /// migrations this build knows, otherwise the app is disposed and startup fails. On any failure
    /// the app and the certificate are disposed here, and StartAsync disposes the lease.
    /// </summary>
    private static async Task<CentralCashierHost?> StartCoreAsync(
        string databasePath, CentralCashierOptions options, ILicenseService license,
        Func<X509Certificate2?> loadCertificate, IFiscalUnitSource? fiscalUnits,
        CancellationToken ct, bool loopbackOnly, FileStream? lease)
    {
        var certificate = loadCertificate()!;
        // Validity is compared in UTC on both ends; an expired or not-yet-valid certificate is
        // disposed before the error so its key handle is not left open.
        if (!certificate.HasPrivateKey || certificate.NotBefore.ToUniversalTime() > DateTime.UtcNow ||
            certificate.NotAfter.ToUniversalTime() <= DateTime.UtcNow) { certificate.Dispose(); throw new InvalidOperationException("شهادة الاتصال غير صالحة / Invalid cashier connection certificate"); }
        // Empty Args keeps command-line arguments of the hosting process from reaching this app's
        // configuration.
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions
        {
            ApplicationName = typeof(CentralCashierHost).Assembly.FullName,
            Args = []
        });
        // With all providers cleared, nothing is logged; failures reach clients only through the
        // middleware's JSON error body.
        builder.Logging.ClearProviders();
        builder.Services.AddApplication();
        builder.Services.AddInfrastructure();
        builder.Services.AddPersistence(databasePath);
        builder.Services.AddScoped<ICurrentUser, SELVOBEX.POS.Infrastructure.Security.CurrentUser>();
        builder.Services.AddSingleton(license);
        if (fiscalUnits is not null) builder.Services.AddSingleton(fiscalUnits);
        // All endpoints are HTTPS only, using the single pairing certificate whose fingerprints
        // are shared with terminals in invitations.
        builder.WebHost.ConfigureKestrel(server =>
        {
            // Default request body cap is 512 KB; only the image upload route raises it for its
            // own request.
            server.Limits.MaxRequestBodySize = 512 * 1024;
            server.Limits.RequestHeadersTimeout = TimeSpan.FromSeconds(10);
            server.Limits.MaxConcurrentConnections = 100;
            if (loopbackOnly) server.Listen(IPAddress.Loopback, options.Port, listener => listener.UseHttps(certificate));
            else server.ListenAnyIP(options.Port, listener => listener.UseHttps(certificate));
        });
        var app = builder.Build();
        using (var scope = app.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<PosDbContext>();
            // Compares the sorted sets, so a database that is behind or ahead of this build
            // refuses central connections until the primary completes the upgrade.
            if (!(await db.Database.GetAppliedMigrationsAsync(ct)).Order().SequenceEqual(db.Database.GetMigrations().Order()))
            { await app.DisposeAsync(); certificate.Dispose(); throw new InvalidOperationException("افتح المنشأة بالرئيسي لإكمال ترقيتها قبل تشغيل الربط / Upgrade this company on the primary before enabling central connections"); }
        }
        var host = new CentralCashierHost(app, databasePath, options, license, certificate, lease);
        // Runs before every endpoint: marks responses as not cacheable, advertises the server
        // version, enforces the network, company and license rules, and converts any exception
        // thrown by a handler into a status code and a CentralError body.
        app.Use(async (context, next) =>
        {
            context.Response.Headers.CacheControl = "no-store";
            context.Response.Headers["X-SELVOBEX-Server-Version"] =
                typeof(CentralCashierHost).Assembly.GetName().Version?.ToString(3);
            try
            {
                // Checked per request, so even when bound to all interfaces, only addresses that
                // CentralNetworkPolicy treats as private are served.
                if (!PrivateAddress(context.Connection.RemoteIpAddress))
                    throw new UnauthorizedAccessException("الاتصال متاح داخل الشبكة المحلية فقط / LAN connections only");
                // Only /central/hello skips the company header, because terminals call it to learn
                // the company id; a missing, malformed or different id gives 409.
                if (context.Request.Path != "/central/hello" &&
                    (!Guid.TryParse(context.Request.Headers["X-SELVOBEX-Company"], out var company) ||
                     company != options.CompanyId))
                    throw new InvalidOperationException("المنشأة المحددة لا تطابق الجهاز الرئيسي / Company identity mismatch");
                // The entitlement is checked again on every request, so losing the license feature
                // while running stops all terminals without a restart.
                if (!CentralFeaturePolicy.Allows(license.GetStatus(), true))
                    throw new UnauthorizedAccessException("ميزة الكاشيرات غير متاحة في الترخيص الحالي / Central cashier entitlement unavailable");
                await next();
            }
            catch (Exception exception)
            {
                // Once the body has started, status and headers can no longer change, so the
                // exception is swallowed and the partial response stands.
                if (context.Response.HasStarted) return;
                // Order matters: SessionExpired derives from UnauthorizedAccessException and must
                // be tested first to get 401 rather than 403. For example, an expired token gives
                // 401, a bad argument gives 400, a stale configuration (InvalidOperationException)
                // gives 409, and a cancelled request gives 503.
                var status = exception is SessionExpired ? StatusCodes.Status401Unauthorized :
                    exception is UnauthorizedAccessException ? StatusCodes.Status403Forbidden :
                    exception is ArgumentException or System.Text.Json.JsonException ? StatusCodes.Status400BadRequest :
                    exception is InvalidOperationException ? StatusCodes.Status409Conflict :
                    exception is OperationCanceledException ? StatusCodes.Status503ServiceUnavailable :
                    StatusCodes.Status500InternalServerError;
                context.Response.StatusCode = status;
                // Unclassified failures (500) return a fixed message rather than exception text,
                // telling the cashier to verify whether the operation took effect before retrying.
                var public_message = status == 500 ? "تعذرت معالجة العملية؛ تحقق من نتيجتها قبل إعادة المحاولة / Could not process the operation; check its result before retrying" : exception.Message;
                // The code tells the client what to do next: "signin" for expired sessions,
                // "pairing" for inactive pairing, "notApplied" when a handler put true under
                // Central.NotApplied in HttpContext.Items, and "uncertain" otherwise.
                var code = exception is SessionExpired ? "signin" :
                    exception is PairingUnavailable ? "pairing" :
                    context.Items.TryGetValue("Central.NotApplied", out var flag) && flag is true ? "notApplied" : "uncertain";
                // A client that has already disconnected makes the write throw IOException, which
                // is ignored because nobody is left to receive the error.
                try { await context.Response.WriteAsJsonAsync(new CentralError(code, public_message), CentralRpc.Json); }
                catch (IOException) { }
            }
        });
        // Routes must be mapped before StartAsync, because the host instance they close over is
        // only created after the build.
        host.MapRoutes();
        try { await app.StartAsync(ct); return host; }
        catch { await app.DisposeAsync(); certificate.Dispose(); throw; }
    }

    /// <summary>
    /// Fingerprints and expiry of the serving certificate, exposed so the primary can show or embed
    /// them when pairing terminals.
    /// </summary>
    public string CertificateSha256 => CentralPairingInvitations.CertificateSha256(certificate);
    public string PublicKeySha256 => CentralPairingInvitations.PublicKeySha256(certificate);
    public DateTime CertificateNotAfterUtc => certificate.NotAfter.ToUniversalTime();
    public static bool PrivateAddress(IPAddress? address) => CentralNetworkPolicy.IsPrivate(address);

    /// <summary>
    /// Fixed-window limiter per purpose and client address. A window lasts ten minutes from its
    /// first request, and the request that pushes the count above maximum throws 403. For example,
    /// with login's maximum of 15, the 16th attempt from one address within ten minutes is refused,
    /// and the count restarts at 1 once ten minutes have passed since the first attempt.
    /// </summary>
    private void Limit(HttpContext context, string purpose, int maximum)
    {
        var now = DateTime.UtcNow;
        // Drops expired windows first, so the 1024-key cap below counts only active ones.
        foreach (var old in attempts.Where(x => now - x.Value.Started > TimeSpan.FromMinutes(10)).ToArray())
            attempts.TryRemove(old.Key, out _);
        var key = $"{purpose}:{context.Connection.RemoteIpAddress}";
        // When more than 1024 windows are active, a new key is refused outright rather than added,
        // which bounds the dictionary's memory; existing keys still count normally.
        if (attempts.Count > 1024 && !attempts.ContainsKey(key))
            throw new UnauthorizedAccessException("محاولات كثيرة؛ حاول لاحقًا / Too many attempts");
        // AddOrUpdate either starts a new window at count 1 or increments the current one; the
        // returned count is what is compared against maximum.
        if (attempts.AddOrUpdate(key, _ => (now, 1),
            (_, old) => now - old.Started > TimeSpan.FromMinutes(10) ? (now, 1) : (old.Started, old.Count + 1)).Count > maximum)
            throw new UnauthorizedAccessException("محاولات كثيرة؛ حاول لاحقًا / Too many attempts");
    }
    /// <summary>
    /// Re-reads the persisted central options and compares them with those the host started with.
    /// Disabling central mode or changing the company, port or primary terminal makes every
    /// pairing-dependent request fail with 409 until the host restarts.
    /// </summary>
    private async Task CheckConfigurationAsync(PosDbContext db, CancellationToken ct)
    {
        var current = await new WorkstationAdministration(db, license).OptionsAsync(ct);
        if (!current.Enabled || current.CompanyId != options.CompanyId || current.Port != options.Port || current.PrimaryTerminalId != options.PrimaryTerminalId)
            throw new InvalidOperationException("تغيّر إعداد الاتصال؛ أعد الاتصال بالجهاز الرئيسي / Central connection configuration changed");
    }
    /// <summary>
    /// Creates a pairing invitation for a new terminal, or for recovering an existing one when
    /// recoverTerminal is set. It runs under the database gate and only if the stored configuration
    /// still matches this host.
    /// </summary>
    public async Task<CentralConnectionInvitation> CreateInvitationAsync(
        Guid actor, Guid branch, string name, string endpoint, CancellationToken ct = default,
        Guid? recoverTerminal = null)
    {
        await databaseGate.WaitAsync(ct);
        try
        {
            using var scope = app.Services.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<PosDbContext>();
            await CheckConfigurationAsync(db, ct);
            return await CentralPairingInvitations.CreateAsync(
                db, scope.ServiceProvider.GetRequiredService<IUserStore>(), license,
                options, certificate, actor, branch, name, endpoint, recoverTerminal, ct);
        }
        finally { databaseGate.Release(); }
    }
    /// <summary>
    /// Both values must be exactly 64 characters before comparing; FixedTimeEquals then compares
    /// all bytes without stopping at the first difference.
    /// </summary>
    private static bool SecretMatches(string? actual, string expected) =>
        actual is { Length: 64 } && expected.Length == 64 &&
        CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(actual), Encoding.ASCII.GetBytes(expected));
    /// <summary>
    /// Gives the server ten seconds to stop gracefully, then disposes the app and certificate. The
    /// nested finally blocks make sure the host lease is released even if stopping or disposal
    /// throws.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        try { await app.StopAsync(stop.Token); }
        finally
        {
            // The lease is released only after the app is disposed, so another host cannot bind
            // the same database while this one still serves.
            try { await app.DisposeAsync(); certificate.Dispose(); }
            finally { hostLease?.Dispose(); }
        }
    }
    private void MapAssetRoutes()
    {
        // Returns a stored image for a product, category or company logo. Any one of the listed
        // catalog, sales or report permissions is enough. If the client's known SHA-256 matches
        // the file, only the hash is sent, which lets terminals keep a local cache.
        app.MapPost("/central/media/read", async (HttpContext context) =>
        {
            var request = await context.Request.ReadFromJsonAsync<CentralAssetRequest>(CentralRpc.Json, context.RequestAborted) ??
                throw new ArgumentException("Empty image request");
            // A supplied fingerprint must be 64 hex digits in either case; null means the client
            // has no cached copy.
            if (request.KnownSha256 is not null && !Regex.IsMatch(request.KnownSha256, "^[A-Fa-f0-9]{64}$"))
                throw new ArgumentException("Invalid image fingerprint");
            await databaseGate.WaitAsync(context.RequestAborted);
            try
            {
                using var scope = app.Services.CreateScope();
                await SessionAsync(context, scope.ServiceProvider, false, context.RequestAborted);
                var user = scope.ServiceProvider.GetRequiredService<ICurrentUser>();
                var db = scope.ServiceProvider.GetRequiredService<PosDbContext>();
                // Any single permission from the list suffices; a user with none of them gets 403
                // before any lookup.
                if (!new[] { "sales.create", "products.view", "products.manage", "reports.view", "sales.history.view", "sales.return" }.Any(user.HasPermission))
                    throw new UnauthorizedAccessException("Catalog or receipt permission required");
                // Products skip global query filters so managers can load images of inactive or
                // deleted items, while other users see only active, undeleted ones. Categories are
                // returned regardless of state. Logo paths come from two settings. An unknown
                // kind, or a product or category request without an id, gives 400.
                var stored = request.Kind switch
                {
                    "product" when request.Id is { } productId => await db.Products.IgnoreQueryFilters().AsNoTracking()
                        .Where(x => x.Id == productId && (user.HasPermission("products.manage") || x.IsActive && !x.IsDeleted))
                        .Select(x => x.ImagePath).SingleOrDefaultAsync(context.RequestAborted),
                    "category" when request.Id is { } categoryId => await db.Categories.IgnoreQueryFilters().AsNoTracking()
                        .Where(x => x.Id == categoryId)
                        .Select(x => x.ImagePath).SingleOrDefaultAsync(context.RequestAborted),
                    "companyLogo" => await db.AppSettings.AsNoTracking().Where(x => x.Key == "Company.LogoPath")
                        .Select(x => x.Value).SingleOrDefaultAsync(context.RequestAborted),
                    "footerLogo" => await db.AppSettings.AsNoTracking().Where(x => x.Key == "Company.FooterLogoPath")
                        .Select(x => x.Value).SingleOrDefaultAsync(context.RequestAborted),
                    _ => throw new ArgumentException("Unknown image kind")
                };
                // No stored path, a missing file, a file over 5 MB or an unrecognised image all
                // answer with an empty asset rather than an error.
                if (string.IsNullOrWhiteSpace(stored))
                    return Results.Json(new CentralAsset(null, null, null, false), CentralRpc.Json);
                // Relative paths resolve against CompanyRoot; for example media/x.png with root
                // C:\Co becomes C:\Co\media\x.png. GetFullPath collapses any dot segments before
                // the existence check.
                var file = Path.GetFullPath(Path.IsPathRooted(stored) ? stored : Path.Combine(CompanyRoot, stored));
                if (!File.Exists(file) || new FileInfo(file).Length > 5 * 1024 * 1024)
                    return Results.Json(new CentralAsset(null, null, null, false), CentralRpc.Json);
                var bytes = await File.ReadAllBytesAsync(file, context.RequestAborted);
                // Stored images may be up to 24,000,000 pixels, far above the roughly
                // one-megapixel limit for uploads, so larger images added on the primary can still
                // be served.
                var extension = ImageExtension(bytes, 24_000_000);
                if (extension is null)
                    return Results.Json(new CentralAsset(null, null, null, false), CentralRpc.Json);
                var hash = Convert.ToHexString(SHA256.HashData(bytes));
                // ToHexString produces upper-case hex, so the comparison ignores case; when it
                // matches, Base64 is null and Known is true.
                var known = hash.Equals(request.KnownSha256, StringComparison.OrdinalIgnoreCase);
                return Results.Json(new CentralAsset(hash, extension, known ? null : Convert.ToBase64String(bytes), known), CentralRpc.Json);
            }
            finally { databaseGate.Release(); }
        });
        // Stores a product image uploaded by a terminal. It accepts only a PNG of at most 1024 by
        // 1024 pixels and 5 MB, named by its SHA-256 hash under the company media folder, and
        // returns the relative path that ProductInput.ImagePath must then use.
        app.MapPost("/central/media/upload", async (HttpContext context) =>
        {
            Limit(context, "image-upload", 60);
            var sizeFeature = context.Features.Get<IHttpMaxRequestBodySizeFeature>();
            // Raises the body cap from 512 KB to 7 MB for this request only. The feature is
            // read-only once reading has begun, which is why this happens before
            // ReadFromJsonAsync.
            if (sizeFeature is { IsReadOnly: false }) sizeFeature.MaxRequestBodySize = 7 * 1024 * 1024;
            if (context.Request.ContentLength > 7 * 1024 * 1024)
                throw new ArgumentException("Image upload exceeds 7 MB");
            var input = await context.Request.ReadFromJsonAsync<CentralImageUpload>(CentralRpc.Json, context.RequestAborted) ??
                throw new ArgumentException("Empty image upload");
            // Limits the Base64 text to 7 MB characters, which decodes to about 5.25 MB; the
            // decoded size is checked separately below.
            if (input.Base64 is not { Length: > 0 and <= 7 * 1024 * 1024 })
                throw new ArgumentException("Invalid image size");
            await databaseGate.WaitAsync(context.RequestAborted);
            try
            {
                using var scope = app.Services.CreateScope();
                await SessionAsync(context, scope.ServiceProvider, false, context.RequestAborted);
                if (!scope.ServiceProvider.GetRequiredService<ICurrentUser>().HasPermission("products.manage"))
                    throw new UnauthorizedAccessException("Product management permission required");
                byte[] bytes;
                // Malformed Base64 becomes ArgumentException so the middleware answers 400 instead
                // of 500.
                try { bytes = Convert.FromBase64String(input.Base64); }
                catch (FormatException) { throw new ArgumentException("Invalid image encoding"); }
                // ImageExtension must report PNG at no more than 1,048,576 pixels, and the IHDR
                // width and height, read big-endian at offsets 16 and 20, must each be at most
                // 1024; for example 1024×1024 passes and 1025×10 is refused.
                if (bytes.Length > 5 * 1024 * 1024 || ImageExtension(bytes, 1024 * 1024) != ".png" ||
                    BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(16, 4)) > 1024 ||
                    BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(20, 4)) > 1024)
                    throw new ArgumentException("ارفع صورة PNG مصغرة من شاشة الصنف / Upload a normalized PNG from the item card");
                var hash = Convert.ToHexString(SHA256.HashData(bytes));
                // Naming by content hash makes identical uploads land on the same file; this is
                // also the exact form ValidateArgumentsAsync accepts for a new product image.
                var relative = "media/central-" + hash.ToLowerInvariant() + ".png";
                var folder = Path.Combine(CompanyRoot, "media");
                Directory.CreateDirectory(folder);
                // A media folder that is a reparse point, such as a symbolic link or junction, is
                // refused, so writes stay under the company folder.
                if ((File.GetAttributes(folder) & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidOperationException("Image folder must be inside the company");
                var file = Path.Combine(CompanyRoot, relative.Replace('/', Path.DirectorySeparatorChar));
                // An existing file under this name must not be a reparse point and must hash to
                // the same bytes; otherwise 500 rather than reusing a file whose content differs
                // from its name.
                if (File.Exists(file))
                {
                    if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0 ||
                        !CryptographicOperations.FixedTimeEquals(
                            SHA256.HashData(await File.ReadAllBytesAsync(file, context.RequestAborted)), SHA256.HashData(bytes)))
                        throw new InvalidDataException("Stored image fingerprint mismatch");
                }
                else
                {
                    // Writes to a uniquely named temporary file first, so readers never see a
                    // partially written image under the final name.
                    var temporary = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
                    try
                    {
                        await using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 8192, FileOptions.WriteThrough))
                        {
                            await output.WriteAsync(bytes, context.RequestAborted);
                            // Flush(true) pushes the data to disk before the rename, together with
                            // WriteThrough.
                            output.Flush(true);
                        }
                        // File.Move without overwrite fails if the target appeared meanwhile; the
                        // finally block then removes the temporary file.
                        File.Move(temporary, file);
                    }
                    finally
                    {
                        // After a successful move the temporary file no longer exists, so this
                        // only cleans up after a failed write or move.
                        if (File.Exists(temporary)) File.Delete(temporary);
                    }
                }
                // Returns the forward-slash relative path and the upper-case hash; the file name
                // itself uses the lower-case form.
                return Results.Json(new CentralImageUploaded(relative, hash), CentralRpc.Json);
            }
            finally { databaseGate.Release(); }
        });
    }
    /// <summary>
    /// Identifies PNG, BMP or JPEG data from its header bytes and returns the matching extension
    /// only when the declared dimensions pass Dimensions. Anything else, or a recognised format
    /// with out-of-range dimensions, returns null. Only headers are inspected; the image is never
    /// decoded.
    /// </summary>
    private static string? ImageExtension(byte[] bytes, long maxPixels)
    {
        // Each side must be between 1 and 16384 and the product must not exceed max; longs keep
        // 16384×16384 from overflowing.
        static bool Dimensions(long width, long height, long max) =>
            width > 0 && height > 0 && width <= 16384 && height <= 16384 && width * height <= max;
        // Requires at least 45 bytes, the fixed eight-byte signature, the IHDR chunk name at
        // offset 12 and IEND in the last chunk's position (eight bytes from the end), then reads
        // big-endian width and height from offsets 16 and 20.
        if (bytes.Length >= 45 && bytes.AsSpan(0, 8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }) &&
            bytes.AsSpan(12, 4).SequenceEqual("IHDR"u8) && bytes.AsSpan(bytes.Length - 8, 4).SequenceEqual("IEND"u8))
            return Dimensions(BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(16, 4)),
                BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(20, 4)), maxPixels) ? ".png" : null;
        // BMP stores little-endian signed width and height at offsets 18 and 22. Height is
        // negative for top-down bitmaps, so its absolute value is used; for example −600 counts as
        // 600.
        if (bytes.Length >= 26 && bytes[0] == 'B' && bytes[1] == 'M')
            return Dimensions(BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(18, 4)),
                Math.Abs((long)BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(22, 4))), maxPixels) ? ".bmp" : null;
        // For JPEG, walks the marker segments after the start marker until it finds a
        // start-of-frame segment, whose header holds the dimensions.
        if (bytes.Length > 8 && bytes[0] == 0xFF && bytes[1] == 0xD8)
        {
            var position = 2;
            while (position + 4 < bytes.Length)
            {
                // Skips bytes until a 0xFF, then skips any fill 0xFF bytes, so position ends on
                // the marker code.
                if (bytes[position++] != 0xFF) continue;
                while (position < bytes.Length && bytes[position] == 0xFF) position++;
                if (position >= bytes.Length) break;
                var marker = bytes[position++];
                // Start, end and restart markers have no length field, so scanning continues right
                // after them.
                if (marker is 0xD8 or 0xD9 or (>= 0xD0 and <= 0xD7)) continue;
                if (position + 2 > bytes.Length) break;
                var length = BinaryPrimitives.ReadUInt16BigEndian(bytes.AsSpan(position, 2));
                // The segment length counts its own two bytes; lengths below 2, or running past
                // the data, end the scan with null.
                if (length < 2 || position + length > bytes.Length) break;
                // These markers are the start-of-frame variants; 0xC4, 0xC8 and 0xCC are other
                // segment types and are skipped like any other segment.
                if (marker is (>= 0xC0 and <= 0xC3) or (>= 0xC5 and <= 0xC7) or (>= 0xC9 and <= 0xCB) or (>= 0xCD and <= 0xCF))
                {
                    if (length < 7) break;
                    // Relative to the length field, offset 2 is the sample precision, offset 3 the
                    // height and offset 5 the width, both big-endian.
                    return Dimensions(BinaryPrimitives.ReadUInt16BigEndian(bytes.AsSpan(position + 5, 2)),
                        BinaryPrimitives.ReadUInt16BigEndian(bytes.AsSpan(position + 3, 2)), maxPixels) ? ".jpg" : null;
                }
                // Jumps past the whole segment, since length includes its two length bytes.
                position += length;
            }
        }
        // Unknown formats and JPEG data without a usable frame header both end here.
        return null;
    }
    private void MapDisplayRoutes()
    {
        // Lists login names for the sign-in screen. It needs a paired terminal but no session, and
        // is rate-limited to 30 per ten minutes per address.
        app.MapGet("/central/users", async (HttpContext context) =>
        {
            Limit(context, "names", 30);
            await databaseGate.WaitAsync(context.RequestAborted);
            try
            {
                using var scope = app.Services.CreateScope();
                var db = scope.ServiceProvider.GetRequiredService<PosDbContext>();
                await PairedTerminalAsync(context, db, context.RequestAborted);
                return Results.Json(await scope.ServiceProvider.GetRequiredService<IUserStore>().GetLoginNamesAsync(context.RequestAborted), CentralRpc.Json);
            }
            finally { databaseGate.Release(); }
        });
        // Returns the fiscal state, license entitlement and feature flags a signed-in terminal
        // needs to shape its screens.
        app.MapGet("/central/display", async (HttpContext context) =>
        {
            await databaseGate.WaitAsync(context.RequestAborted);
            try
            {
                using var scope = app.Services.CreateScope();
                await SessionAsync(context, scope.ServiceProvider, false, context.RequestAborted);
                var db = scope.ServiceProvider.GetRequiredService<PosDbContext>();
                var settings = await db.AppSettings.AsNoTracking()
                    .Where(x => x.Key == "Fiscal.Mode" || x.Key == "Fiscal.Environment")
                    .ToDictionaryAsync(x => x.Key, x => x.Value, context.RequestAborted);
                // Missing settings default to mode "Disabled" and environment "simulation".
                var mode = settings.GetValueOrDefault("Fiscal.Mode", "Disabled");
                var environment = settings.GetValueOrDefault("Fiscal.Environment", "simulation");
                var fiscalSource = scope.ServiceProvider.GetService<IFiscalUnitSource>();
                var fiscal = new CentralFiscalInfo(mode, environment);
                if (mode == "Phase2" && fiscalSource is not null)
                {
                    // In Phase2 with a registered fiscal unit source, the unit details are added.
                    // Invalid-operation, cryptographic, I/O or access failures leave only the mode
                    // and environment, so the display still loads.
                    try
                    {
                        using var opened = fiscalSource.Open(environment);
                        fiscal = new CentralFiscalInfo(
                            mode, environment, opened.UnitId, opened.Seller,
                            opened.SupportsSimplified, opened.SupportsStandard, opened.CertificateFingerprint,
                            fiscalSource.CertificateNotAfterUtc(environment),
                            fiscalSource.ProductionIssuingAllowed());
                    }
                    catch (Exception exception) when (exception is InvalidOperationException or CryptographicException or IOException or UnauthorizedAccessException) { }
                }
                // Copies the license document fields, falling back to no features, plan "Custom",
                // one company and no expiry when there is no document, plus the notice stage and
                // terminal count.
                var status = license.GetStatus();
                var document = status.License;
                var notice = license.Notice();
                var entitlement = new CentralEntitlement(
                    status.Status.ToString(), document?.Features ?? [], document?.ExpiresAtUtc,
                    document?.IsLifetime == true, document?.StartsAtUtc, document?.SubscriptionPlan ?? "Custom",
                    license.ClockBehind, document?.CompanyLimit ?? 1, CentralFeaturePolicy.Terminals(status),
                    document?.LicenseId, notice.Stage.ToString(), notice.DaysLeft, notice.Milestone);
                // Installment flags are sent only to clients that use modern read responses and
                // send X-SELVOBEX-Installments: 1.
                var installmentFeatures = NegotiatesInstallments(context)
                    ? new[] { "installments-v1", "installments-optional-sale-reference" }
                    : [];
                // Capability names the terminal checks before using newer protocol features;
                // removing one hides that feature on terminals that check for it.
                IReadOnlyList<string> features = [.. installmentFeatures,
                    "operations-timeline-money-v1", "operations-timeline-v1",
                    "catalog-access-v1", "product-purchase-prices-v1",
                    "reminders-daily-v1", "staff-reminders-v1",
                    "financial-edits-v1",
                    "document-presentation-v1",
                    "reminders-v1",
                    "account-chart-v1",
                    "repairs-v1",
                    "repair-permissions-v1",
                    "purchase-labels-v1",
                    "purchase-label-import-grant-v1",
                    "idle-session-v1",
                    "history-filters", "fiscal-status", "fiscal-log",
                    "license-limits",
                    "shift-channel-statement-v1", "shift-closing-channels-v1", "shift-history-labels",
                    "employee-accounts-v1",
                    "purchase-request-count-v1",
                    "connection-admin-v1",
                    "cashier-vouchers-v1"];
                var display = new CentralDisplayContext(fiscal, entitlement, features);
                // CentralReadResponses chooses the serializer options from the request, so older
                // and newer clients each get a shape they can read.
                return Results.Json(display, CentralReadResponses.Json(context));
            }
            finally { databaseGate.Release(); }
        });
    }

    private void MapRoutes()
    {
        MapDisplayRoutes();
        MapAssetRoutes();
        // Unauthenticated discovery endpoint returning the protocol number, company id and primary
        // terminal id; the middleware exempts it from the company header check.
        app.MapGet("/central/hello", () => Results.Json(new { protocol = 1,
            companyId = options.CompanyId, primaryTerminalId = options.PrimaryTerminalId }, CentralRpc.Json));
        app.MapPost("/central/pair", PairAsync);
        app.MapPost("/central/login", LoginAsync);
        app.MapPost("/central/password", PasswordAsync);
        app.MapPost("/central/rpc", RpcAsync);
        app.MapGet("/central/operation/{id:guid}", OperationAsync);
        // Requires a valid full session, then releases the employee selling session and forgets
        // the token, so the same token gives 401 on its next use.
        app.MapPost("/central/logout", async context =>
        {
            await databaseGate.WaitAsync(context.RequestAborted);
            try
            {
                using var scope = app.Services.CreateScope();
                var authenticated = await SessionAsync(context, scope.ServiceProvider, false, context.RequestAborted);
                var token = context.Request.Headers.Authorization.ToString();
                if (token.StartsWith("Bearer ", StringComparison.Ordinal))
                {
                    // The key is the token's hash, matching the key NewSessionAsync stored and
                    // EmployeeSellingSessions received.
                    var key = WorkstationAdministration.Hash(token[7..]);
                    await EmployeeSellingSessions.ReleaseAsync(
                        scope.ServiceProvider.GetRequiredService<PosDbContext>(),
                        authenticated.User.Id, authenticated.Terminal.Id, key, context.RequestAborted);
                    sessions.TryRemove(key, out _);
                }
                await context.Response.WriteAsJsonAsync(new { signedOut = true }, CentralRpc.Json, context.RequestAborted);
            }
            finally { databaseGate.Release(); }
        });
    }

    /// <summary>
    /// Runs one whitelisted application service method for a signed-in terminal. After binding the
    /// JSON arguments and checking session, permission and arguments, it invokes the method by
    /// reflection, hides fields the user may not see, and replies with CentralOperationState.
    /// Rate-limited to 120 calls per ten minutes per address.
    /// </summary>
    private async Task RpcAsync(HttpContext context)
    {
        // Nothing of the operation is written before the service runs, so every refusal up to
        // then (rate, contract, request id, session, arguments, permission) is not applied.
        context.Items["Central.NotApplied"] = true;
        Limit(context, "rpc", 120);
        var request = await context.Request.ReadFromJsonAsync<CentralRpcRequest>(CentralRpc.Json, context.RequestAborted) ??
            throw new ArgumentException("طلب التشغيل فارغ / Empty operation request");
        // Only methods listed in CentralRpc.All can be called; any other name gives 403 before the
        // body's arguments are bound.
        var method = CentralRpc.All.FirstOrDefault(x => x.Service == request.Service && x.Method.Name == request.Method) ??
            throw new UnauthorizedAccessException("الطلب ليس ضمن عقد الكاشير المعتمد / Operation is outside the cashier contract");
        // Writes and non-public methods need a client request id, except CancelAsync, so the
        // operation can later be looked up or matched on retry.
        if (method.Write && method.Method.Name != "CancelAsync" && request.RequestId is null)
            throw new ArgumentException("عملية الكتابة تحتاج رقم طلب ثابتًا / Write operation requires a stable request ID");
        var ct = context.RequestAborted;
        await databaseGate.WaitAsync(ct);
        try
        {
            using var scope = app.Services.CreateScope();
            var authenticated = await SessionAsync(context, scope.ServiceProvider, false, ct);
            var user = scope.ServiceProvider.GetRequiredService<ICurrentUser>();
            var db = scope.ServiceProvider.GetRequiredService<PosDbContext>();
            // The JSON arguments are bound once the caller is known: actor and user id parameters
            // take the signed-in user's id, and cancellation tokens this request's token, so a
            // client can neither act for another user nor send a token of its own.
            var arguments = CentralRpc.Decode(method, request.Arguments, authenticated.User.Id, authenticated.Terminal.DeviceId, ct);
            // Installment contracts also need the database's CashierInstallmentContractV1 flag,
            // otherwise 403.
            if (method.Contract == typeof(IInstallmentSales) || method.Contract == typeof(IInstallmentRefunds))
            {
                if (!db.CashierInstallmentContractV1)
                    throw new UnauthorizedAccessException("تتطلب هذه العملية إصدار كاشير يدعم التقسيط / An installment-compatible cashier is required");
            }
            // Checked against the permissions SessionAsync loaded into ICurrentUser; a
            // password-only session has none, so it fails here.
            if (!CentralRpc.Allowed(user.Permissions, method.Permission))
                throw new UnauthorizedAccessException("ليست لديك صلاحية هذه العملية / Operation permission required");
            // May rewrite arguments in place (request id, sort, usage) before invocation, and
            // throws to refuse shift, drawer, setting, draft or receipt access.
            await ValidateArgumentsAsync(method, arguments, request.RequestId, db, authenticated.Terminal, authenticated.User.Id, user, ct);
            // Records the terminal, user and method as the origin of whatever this call writes;
            // ValidateArgumentsAsync and VisibleResultAsync later query OperationOrigins by
            // terminal.
            using var origin = OperationSourceScope.Begin(new OperationSource(
                databasePath, authenticated.Terminal.Id, authenticated.Terminal.BranchId, authenticated.Terminal.CashAccountId,
                authenticated.Terminal.Name, authenticated.Terminal.Branch.Name, authenticated.User.Id, Remote: true));
            // Resolved from the request scope, so the service shares this request's PosDbContext
            // and signed-in user.
            var service = scope.ServiceProvider.GetRequiredService(method.Contract);
            // Reflection wraps thrown exceptions in TargetInvocationException; rethrowing the
            // inner one keeps its type and stack, so the middleware maps it to the right status.
            // A business refusal (argument, invalid operation, permission) comes after the
            // service rolled its write back, so it is not applied; any other failure is uncertain.
            context.Items["Central.NotApplied"] = false;
            Task task;
            try
            {
                try { task = (Task)method.Method.Invoke(service, arguments)!; } catch (TargetInvocationException exception) when (exception.InnerException is not null) { ExceptionDispatchInfo.Capture(exception.InnerException).Throw(); throw; }
                await task;
            }
            catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or UnauthorizedAccessException)
            { context.Items["Central.NotApplied"] = true; throw; }
            // Only Task<T> has a Result; plain Task methods answer with a null value.
            object? value = method.Method.ReturnType.IsGenericType ? task.GetType().GetProperty("Result")!.GetValue(task) : null;
            // Filters or blanks result fields based on permissions, the assigned drawer and the
            // terminal before serialization.
            value = await VisibleResultAsync(method, value, db, authenticated.Terminal, authenticated.User.Id, user, ct);
            // Serializes with the method's declared ResultType, so only that contract's properties
            // are sent even if the runtime object is more derived.
            var json = JsonSerializer.SerializeToElement(value, method.ResultType, CentralRpc.Json);
            await context.Response.WriteAsJsonAsync(new CentralOperationState(request.RequestId ?? Guid.Empty, false, json), CentralRpc.Json, ct);
        }
        finally { databaseGate.Release(); }
    }

    /// <summary>
    /// True only for modern read-response clients that also send X-SELVOBEX-Installments with the
    /// exact value "1".
    /// </summary>
    private static bool NegotiatesInstallments(HttpContext context) =>
        CentralReadResponses.Modern(context) &&
        context.Request.Headers["X-SELVOBEX-Installments"] == "1";

    /// <summary>
    /// Lets a terminal ask whether an operation with a given request id was applied. It answers
    /// found=false with a null value when no record exists, and otherwise returns the stored
    /// result.
    /// </summary>
    private async Task OperationAsync(HttpContext context)
    {
        if (!Guid.TryParse(context.Request.RouteValues["id"]?.ToString(), out var id))
            throw new ArgumentException("مرجع العملية غير صحيح / Invalid operation ID");
        await databaseGate.WaitAsync(context.RequestAborted);
        try
        {
            using var scope = app.Services.CreateScope();
            var authenticated = await SessionAsync(context, scope.ServiceProvider, false, context.RequestAborted);
            var db = scope.ServiceProvider.GetRequiredService<PosDbContext>();
            var operation = await db.CashierOperations.AsNoTracking().SingleOrDefaultAsync(x => x.Id == id, context.RequestAborted);
            // Operations recorded for another user or terminal give 403 rather than found=false.
            if (operation is not null && (operation.UserId != authenticated.User.Id || operation.TerminalId != authenticated.Terminal.Id))
                throw new UnauthorizedAccessException("العملية تخص جلسة أو كاشيرًا آخر / Operation belongs to another user or terminal");
            // ResultJson is parsed as-is; the recorded operation's kind decides any projection
            // below.
            var value = operation is null ? (JsonElement?)null : JsonSerializer.Deserialize<JsonElement>(operation.ResultJson);
            if (operation is not null)
            {
                // The first write method whose CommandKind matches selects the result type; its
                // projection gives the client the same shape a live RpcAsync reply would. With no
                // matching method the stored JSON is returned unchanged.
                var read = CentralRpc.All.FirstOrDefault(x => x.Write && x.CommandKind == operation.Kind);
                if (read is not null) value = CentralReadResponses.Project(context, value!.Value, read.ResultType);
            }
            await context.Response.WriteAsJsonAsync(new CentralOperationState(id, operation is not null, value), CentralRpc.Json, context.RequestAborted);
        }
        finally { databaseGate.Release(); }
    }

    /// <summary>
    /// Decides whether a terminal may read a setting key. Keys longer than 100 characters, or
    /// containing any sensitive word (case-insensitive), are denied first. The rest must start with
    /// one of the listed prefixes, case-sensitive, or be one of the four Fiscal keys.
    /// </summary>
    private static bool ReadableSetting(string key)
    {
        // Substring matching is broad: for example Print.SmtpHost is denied for "smtp", and
        // POS.HotkeyMap for "key", even though both prefixes are allowed.
        if (key.Length > 100 || new[] { "secret", "password", "token", "credential", "private", "signing", "smtp", "google",
                "telegram", "delivery", "backup", "key", "connection", "database" }
                .Any(x => key.Contains(x, StringComparison.OrdinalIgnoreCase)))
            return false;
        // For example POS.ScreenLayout passes, pos.screenLayout does not because prefixes are
        // case-sensitive, and Fiscal.Mode passes as a listed exact key.
        return new[] { "POS.", "Tax.", "Sales.", "Loyalty.", "Serial.", "Scale.", "Print.", "Company.", "Inventory.", "Shift.", "Products.", "Purchases." }
                .Any(prefix => key.StartsWith(prefix, StringComparison.Ordinal)) ||
            key is "Fiscal.Mode" or "Fiscal.Environment" or "Fiscal.UnitId" or "Fiscal.CutoverDate";
    }

    /// <summary>
    /// Enforces per-call rules the permission check cannot express: which shift and drawer a user
    /// may touch, page bounds, setting keys, drafts, supplier reads, receipts, profit sorting,
    /// product search usage and product image paths. Some rules rewrite arguments instead of
    /// throwing.
    /// </summary>
    private async Task ValidateArgumentsAsync(
        CentralRpcMethod method, object?[]? arguments, Guid? requestId, PosDbContext db,
        CashierTerminal terminal, Guid actor, ICurrentUser user, CancellationToken ct)
    {
        // Connection-access methods skip all argument checks.
        if (method.Contract == typeof(ICashierConnectionAccess)) return;
        var parameters = method.Method.GetParameters();
        // The drawer this user sells into: an employee binding's cash account when employee
        // accounts are on, otherwise the terminal's own drawer.
        var assigned = await AssignedCashAsync(db, actor, terminal.CashAccountId, ct);
        for (var i = 0; i < parameters.Length; i++)
        {
            // A shift id must belong to the caller and be on the assigned drawer; read-only calls
            // may also use the caller's shifts recorded as originating from this terminal.
            if (parameters[i].Name == "shiftId" && arguments![i] is Guid shift)
            {
                var allowed = await db.CashShifts.AnyAsync(x => x.Id == shift && x.UserId == actor &&
                    (x.AccountId == assigned || !method.Write && db.OperationOrigins.Any(o => o.EntityType == "CashShift" && o.EntityId == x.Id &&
                        o.TerminalId == terminal.Id)), ct);
                if (!allowed) throw new UnauthorizedAccessException("المناوبة تخص مستخدمًا أو صندوقًا آخر / Shift belongs to another user or drawer");
            }
            // Pages run from 1 to 1,000,000 and page sizes from 1 to 200; for example pageSize 500
            // gives 400.
            if (parameters[i].Name == "page" && arguments![i] is int page and (< 1 or > 1_000_000))
                throw new ArgumentException("صفحة غير صحيحة / Invalid page");
            if (parameters[i].Name == "pageSize" && arguments![i] is int size and (< 1 or > 200))
                throw new ArgumentException("حجم الصفحة من1إلى200 / Page size is1–200");
            // Shift service calls must name exactly the assigned drawer, so a cashier cannot open
            // or close a shift on another drawer.
            if (parameters[i].Name == "accountId" && method.Contract == typeof(IShiftService) &&
                !Equals(arguments![i], assigned))
                throw new UnauthorizedAccessException("اختر الصندوق المخصص للمستخدم / Use the assigned drawer");
        }
        // Setting keys come from the first argument. Payment-access keys are always refused. Reads
        // must pass ReadableSetting or be this user's own idle-timeout key. Writes are limited to
        // POS.ScreenLayout and POS.ShowProductSearch.
        if (method.Contract == typeof(IApplicationSettingsService))
        {
            var key = arguments![0] as string ?? "";
            var operatorTimeout = !method.Write && key == IdleSessionPolicy.Key(actor);
            if (key.StartsWith("Sales.PaymentAccess.", StringComparison.Ordinal) ||
                (!ReadableSetting(key) && !operatorTimeout) ||
                (method.Write && key != "POS.ScreenLayout" && key != "POS.ShowProductSearch"))
                throw new UnauthorizedAccessException("هذا الإعداد يدار من الرئيسي / This setting is managed on the primary cashier");
        }
        // Draft cancellation is allowed only when the second argument is true; the other form is
        // refused with the purchase-request message.
        if (method.Contract == typeof(IDraftDocumentService) && method.Method.Name == "CancelAsync" &&
            arguments![1] is not true)
            throw new UnauthorizedAccessException("طلبات الشراء تدار من الرئيسي / Purchase requests are managed on the primary cashier");
        // Partner lookups are allowed only when the first argument is true; the other form is
        // refused with the supplier message.
        if (method.Contract == typeof(IPartnerService) && method.Method.Name == "GetAsync" && arguments![0] is not true)
            throw new UnauthorizedAccessException("بيانات المورد تدار من الرئيسي / Supplier details are managed on the primary cashier");
        // Copies the client's request id into the sale input for installment writes and sale
        // completion, tying the stored sale to that id.
        if ((method.Contract == typeof(IInstallmentSales) && method.Write) ||
            (method.Contract == typeof(ISalesService) && method.Method.Name == "CompleteAsync"))
        {
            arguments![0] = ((CompleteSaleInput)arguments[0]!) with { RequestId = requestId };
        }
        // Without history or return permission, a receipt is shown only for an invoice this user
        // created on this terminal.
        if (method.Contract == typeof(ISalesService) && method.Method.Name == "GetReceiptAsync" &&
            !user.HasPermission("sales.history.view") && !user.HasPermission("sales.return"))
        {
            var invoice = (Guid)arguments![0]!;
            if (!await db.SalesInvoices.AnyAsync(x => x.Id == invoice && x.CreatedById == actor &&
                    db.OperationOrigins.Any(o => o.EntityType == "SalesInvoice" && o.EntityId == invoice &&
                        o.TerminalId == terminal.Id), ct))
                throw new UnauthorizedAccessException("عرض فاتورة سابقة يتطلب صلاحيتها / History permission is required");
        }
        // Without reports.profit, profit-based sorting is replaced by item sorting, so row order
        // does not reveal profit ranking.
        if (method.Contract == typeof(ISalesAnalyticsService) && arguments![0] is SalesAnalyticsFilter filter && !user.HasPermission("reports.profit") &&
            filter.Sort is AnalyticsSort.HighestProfit or AnalyticsSort.LowestProfit)
            arguments[0] = filter with { Sort = AnalyticsSort.MostQuantity };
        // Without products.manage, the usage argument is forced to "SALE" whatever the terminal
        // sent.
        if (method.Contract == typeof(IProductService) && method.Method.Name == "SearchAsync" &&
            !user.HasPermission("products.manage"))
        {
            var usage = Array.FindIndex(parameters, x => x.Name == "usage");
            if (usage >= 0) arguments![usage] = "SALE";
        }
        // An unchanged image path, compared with the stored product, needs no check. A changed one
        // must be a relative path under media and must name an existing file uploaded through
        // /central/media/upload.
        if (method.Contract == typeof(IProductService) && method.Method.Name == "SaveAsync" &&
            arguments![0] is ProductInput product && !string.IsNullOrWhiteSpace(product.ImagePath))
        {
            var current = product.Id is { } existingProduct
                ? await db.Products.Where(x => x.Id == existingProduct).Select(x => x.ImagePath).SingleOrDefaultAsync(ct)
                : null;
            if (product.ImagePath != current)
            {
                if (!product.ImagePath.StartsWith("media/", StringComparison.Ordinal) &&
                    !product.ImagePath.StartsWith("media\\", StringComparison.Ordinal) ||
                    product.ImagePath.Contains("..") || Path.IsPathRooted(product.ImagePath))
                    throw new ArgumentException("ارفع صورة الصنف إلى الرئيسي أولًا / Upload the product image to the primary first");
            }
            if (product.ImagePath != current)
            {
                var imagePath = product.ImagePath.Replace('\\', '/');
                // Backslashes are normalised first, so media\central-<hash>.png is accepted; the
                // hash must be 64 lower-case hex digits followed by .png.
                if (!Regex.IsMatch(imagePath, "^media/central-[a-f0-9]{64}\\.png$"))
                    throw new ArgumentException("Upload the new item image first");
                // Derives the company root from the connection's data source with the same "data"
                // folder rule as CompanyRoot.
                var dataPath = Path.GetDirectoryName(db.Database.GetDbConnection().DataSource)!;
                var root = Path.GetFileName(dataPath).Equals("data", StringComparison.OrdinalIgnoreCase) ? Path.GetDirectoryName(dataPath)! : dataPath;
                if (!File.Exists(Path.Combine(root, imagePath.Replace('/', Path.DirectorySeparatorChar))))
                    throw new ArgumentException("Uploaded item image is missing");
            }
        }
    }

    /// <summary>
    /// Removes or zeroes result data the caller may not see: stock on product searches, serial
    /// numbers on receipts, accounts outside the assigned set, balances and expected amounts
    /// without the matching permissions, and shift totals. Results of other types pass through
    /// unchanged.
    /// </summary>
    private static async Task<object?> VisibleResultAsync(
        CentralRpcMethod method, object? result, PosDbContext db, CashierTerminal terminal,
        Guid actor, ICurrentUser user, CancellationToken ct)
    {
        var assigned = await AssignedCashAsync(db, actor, terminal.CashAccountId, ct);
        // Loads the caller's employee account binding only when employee accounts are enabled;
        // otherwise binding stays null and the terminal-drawer rules apply.
        var binding = await db.AppSettings.AsNoTracking().AnyAsync(s =>
            s.Key == "Finance.EmployeeAccounts.Enabled" && s.Value == "true", ct)
            ? await db.EmployeeAccountBindings.AsNoTracking().SingleOrDefaultAsync(b => b.UserId == actor, ct)
            : null;
        // Without products.manage, search results report zero stock.
        if (method.Method.Name == "SearchAsync" &&
            result is IReadOnlyList<ProductListItem> products && !user.HasPermission("products.manage"))
            result = products.Select(x => x with { CurrentQuantity = 0 }).ToArray();
        // Without history or return permission, receipt lines omit serial numbers.
        if (method.Method.Name == "GetReceiptAsync" && result is IReadOnlyList<ReceiptLine> lines &&
            !user.HasPermission("sales.history.view") && !user.HasPermission("sales.return"))
            result = lines.Select(x => x with { SerialNumbers = null }).ToArray();
        // Without a binding, all bank and card accounts plus only the assigned cash drawer are
        // kept. With one, only the assigned cash, card and bank accounts are kept. Balances show 0
        // unless the user has accounts.manage or dashboard.balances.
        if (result is IReadOnlyList<AccountItem> accounts)
            result = accounts.Where(x => binding is null
                ? x.Type is AccountType.Bank or AccountType.Card ||
                  (x.Type is AccountType.Cash && x.Id == assigned)
                : x.Id == assigned || x.Id == binding.CardAccountId || x.Id == binding.BankAccountId)
                .Select(x => user.HasPermission("accounts.manage") || user.HasPermission("dashboard.balances")
                    ? x : x with { Balance = 0 }).ToArray();
        // Without shifts.closingBalances, expected channel amounts are zeroed so the cashier
        // counts blind.
        if (result is IReadOnlyList<ShiftAccountBalance> channels)
            return user.HasPermission("shifts.closingBalances")
                ? channels : channels.Select(x => x with { Expected = 0 }).ToArray();
        // A single shift is blinded the same way when the user lacks shifts.closingBalances.
        if (result is ShiftSummary shift)
            return user.HasPermission("shifts.closingBalances") ? shift : BlindShift(shift);
        // Shift lists are filtered in one query by collecting their ids, keeping those on the
        // assigned drawer or opened from this terminal (the read rule for a shift id), then
        // blinded per item under the same permission rule.
        if (result is IReadOnlyList<ShiftSummary> shifts)
        {
            var ids = shifts.Select(x => x.Id).ToArray();
            var allowed = await db.CashShifts.AsNoTracking().Where(x => ids.Contains(x.Id) && (x.AccountId == assigned ||
                    db.OperationOrigins.Any(o => o.EntityType == "CashShift" && o.EntityId == x.Id &&
                    o.TerminalId == terminal.Id)))
                    .Select(x => x.Id).ToListAsync(ct);
            return shifts.Where(x => allowed.Contains(x.Id))
                .Select(x => user.HasPermission("shifts.closingBalances") ? x : BlindShift(x)).ToArray();
        }
        return result;
    }

    /// <summary>
    /// Zeroes every sales, movement, expected and difference total while keeping the shift's other
    /// fields, so a blind close shows no expected figures.
    /// </summary>
    private static ShiftSummary BlindShift(ShiftSummary shift) => shift with
    {
        CashSales = 0,
        CardSales = 0,
        TransferSales = 0,
        Receipts = 0,
        Payments = 0,
        Expenses = 0,
        CashPurchases = 0,
        ExpectedCash = 0,
        ExpectedCard = 0,
        ExpectedTransfer = 0,
        Difference = 0,
        CardDifference = 0,
        TransferDifference = 0
    };
    /// <summary>
    /// Returns the cash account this user sells into. Only the exact setting value "true" enables
    /// employee accounts; a user without a binding, or with a binding that has no cash account,
    /// falls back to the terminal's drawer.
    /// </summary>
    private static async Task<Guid> AssignedCashAsync(PosDbContext db, Guid actor, Guid fallback, CancellationToken ct)
    {
        if (!await db.AppSettings.AsNoTracking().AnyAsync(s =>
            s.Key == "Finance.EmployeeAccounts.Enabled" && s.Value == "true", ct)) return fallback;
        return await db.EmployeeAccountBindings.AsNoTracking().Where(b => b.UserId == actor)
            .Select(b => (Guid?)b.CashAccountId).SingleOrDefaultAsync(ct) ?? fallback;
    }

    /// <summary>
    /// Authenticates the calling device with no user session. The stored configuration must still
    /// match. The terminal id, 64-hex secret and device id headers must match an active,
    /// non-primary terminal in an active branch, and the terminal must be inside the licensed
    /// count. Presence is recorded on success.
    /// </summary>
    private async Task<CashierTerminal> PairedTerminalAsync(HttpContext context, PosDbContext db, CancellationToken ct)
    {
        await CheckConfigurationAsync(db, ct);
        if (!Guid.TryParse(context.Request.Headers["X-SELVOBEX-Terminal"], out var id))
            throw new UnauthorizedAccessException("أعد ربط هذا الجهاز بالرئيسي / Pair this device again");
        var secret = context.Request.Headers["X-SELVOBEX-Secret"].ToString();
        var device = context.Request.Headers["X-SELVOBEX-Device"].ToString();
        // The secret must be lower-case hex exactly 64 long, and the device header at most 80
        // characters; anything else gives 403 before any lookup.
        if (!Regex.IsMatch(secret, "^[a-f0-9]{64}$") || device.Length > 80)
            throw new UnauthorizedAccessException("بيانات ربط الجهاز غير صحيحة / Invalid device credentials");
        var terminal = await db.CashierTerminals.AsNoTracking().Include(x => x.Branch)
            .SingleOrDefaultAsync(x => x.Id == id, ct);
        // Unknown, primary, inactive or branch-inactive terminals, and device or secret
        // mismatches, all raise PairingUnavailable, which tells the client to pair again.
        if (terminal is null || terminal.IsPrimary || !terminal.IsActive || !terminal.Branch.IsActive ||
            !DeviceFingerprint.IsMatch(terminal.DeviceId, device) ||
            !SecretMatches(terminal.SecretHash, WorkstationAdministration.Hash(secret)))
            throw new PairingUnavailable("ربط الكاشير غير فعال / Cashier pairing is inactive");
        // Licensed terminals are the active ones with the primary first, then by registration time
        // and id, cut to the licensed count. For example with a count of 3, the primary and the
        // two earliest active cashiers are served and a fourth gets 403.
        var licensed = await db.CashierTerminals.Where(x => x.IsActive)
            .OrderByDescending(x => x.IsPrimary).ThenBy(x => x.RegisteredUtc).ThenBy(x => x.Id)
            .Take(CentralFeaturePolicy.Terminals(license.GetStatus())).Select(x => x.Id).ToListAsync(ct);
        if (!licensed.Contains(id))
            throw new UnauthorizedAccessException("هذا الكاشير خارج العدد المرخص / This cashier exceeds the licensed terminal count");
        // Runs only after all checks pass, so unauthenticated calls never update presence.
        await RecordPresenceAsync(context, db, terminal.Id);
        return terminal;
    }
    /// <summary>
    /// Upserts the terminal's last-seen time, client version and address into TerminalPresences.
    /// Writes are skipped within PresenceInterval unless the version changed, and SQLite or
    /// invalid-operation failures are ignored so presence never blocks a request.
    /// </summary>
    private async Task RecordPresenceAsync(HttpContext context, PosDbContext db, Guid terminal)
    {
        var declared = context.Request.Headers["X-SELVOBEX-Version"].ToString();
        // Only dotted numeric versions of two to four parts and up to 32 characters are stored,
        // such as 1.2.3; anything else is stored as null.
        var version = declared.Length is > 0 and <= 32 &&
            Regex.IsMatch(declared, "^[0-9]+(\\.[0-9]+){1,3}$") ? declared : null;
        var now = DateTime.UtcNow;
        if (presence.TryGetValue(terminal, out var last) && now - last.Recorded < PresenceInterval && last.Version == version)
            return;
        var address = context.Connection.RemoteIpAddress?.ToString();
        // Addresses longer than 64 characters are stored as null.
        if (address?.Length > 64) address = null;
        try
        {
            // EF Core's SQLite provider stores Guid values as upper-case text, so this form
            // matches the existing key in ON CONFLICT.
            var id = terminal.ToString("D").ToUpperInvariant();
            await db.Database.ExecuteSqlInterpolatedAsync($@"INSERT INTO TerminalPresences (TerminalId,LastSeenUtc,ClientVersion,Address) VALUES ({id},{now},{version},{address}) ON CONFLICT(TerminalId) DO UPDATE SET LastSeenUtc=excluded.LastSeenUtc,ClientVersion=excluded.ClientVersion,Address=excluded.Address");
            // The cache is updated only after a successful write, so a failed write is retried on
            // the next request.
            presence[terminal] = (now, version);
        }
        catch (Exception exception) when (exception is Microsoft.Data.Sqlite.SqliteException or InvalidOperationException) { }
    }
    /// <summary>
    /// Hashes the password hash and salt, warehouse, discount limit, terminal revision and the
    /// ordinally sorted permissions. Any change to these makes the stamp differ from the one stored
    /// at sign-in, which ends the session on its next use.
    /// </summary>
    private static string Stamp(SELVOBEX.POS.Domain.Identity.User user, CashierTerminal terminal, IReadOnlySet<string> permissions) =>
        WorkstationAdministration.Hash(user.PasswordHash + "|" + user.PasswordSalt + "|" +
            user.WarehouseId + "|" + user.MaxDiscountPercent + "|" + terminal.Revision + "|" + string.Join("\n", permissions.Order(StringComparer.Ordinal)));
    /// <summary>
    /// Validates a bearer session on top of terminal pairing. passwordOnly must match the session
    /// kind, so a password-change session cannot run operations and a full session cannot use the
    /// password route. On success ICurrentUser is signed in for the scope, with no permissions in
    /// password-only mode.
    /// </summary>
    private async Task<(CashierTerminal Terminal, SELVOBEX.POS.Domain.Identity.User User)> SessionAsync(
        HttpContext context, IServiceProvider services, bool passwordOnly, CancellationToken ct)
    {
        var db = services.GetRequiredService<PosDbContext>();
        var terminal = await PairedTerminalAsync(context, db, ct);
        // While employee accounts are enabled, terminals must send a version of at least 0.10.59;
        // a missing or unparsable version also fails with 409.
        if (await db.AppSettings.AsNoTracking().AnyAsync(s =>
            s.Key == "Finance.EmployeeAccounts.Enabled" && s.Value == "true", ct) &&
            (!Version.TryParse(context.Request.Headers["X-SELVOBEX-Version"].ToString(), out var version) ||
             version < Version.Parse("0.10.59")))
            throw new InvalidOperationException("حدّث هذا الكاشير إلى0.10.59أو أحدث لاستخدام حسابات الموظفين المخصصة / Update this cashier to 0.10.59 or later for employee account mode");
        var header = context.Request.Headers.Authorization.ToString();
        var token = header.StartsWith("Bearer ", StringComparison.Ordinal) ? header[7..] : "";
        // The token must be 64 lower-case hex characters, exist in memory under its hash, not be
        // expired, belong to this terminal and match the requested mode; otherwise 401.
        if (!Regex.IsMatch(token, "^[a-f0-9]{64}$") || !sessions.TryGetValue(WorkstationAdministration.Hash(token), out var session) ||
            session.Expires <= DateTime.UtcNow || session.Terminal != terminal.Id || session.PasswordOnly != passwordOnly)
            throw new SessionExpired("سجّل الدخول إلى الكاشير مجددًا / Sign in again");
        var user = await db.Users.AsNoTracking().SingleOrDefaultAsync(x => x.Id == session.User && x.IsActive, ct) ??
            throw new SessionExpired("المستخدم غير فعال / User is inactive");
        var permissions = await services.GetRequiredService<IUserStore>().GetPermissionCodesAsync(user.Id, ct);
        // A password-change requirement that flipped, or a changed stamp, forces a new sign-in.
        if (user.MustChangePassword != passwordOnly || session.Stamp != Stamp(user, terminal, permissions))
            throw new SessionExpired("تغيرت صلاحيات المستخدم أو بيانات الجهاز؛ سجّل الدخول مجددًا / User permissions or terminal state changed; sign in again");
        // For full sessions, EmployeeSellingSessions must still accept this user, terminal and
        // token hash; its refusal becomes SessionExpired, so the client is sent to sign in with
        // 401 instead of 403.
        if (!passwordOnly)
        {
            try
            {
                await EmployeeSellingSessions.AssertAsync(
                    db, user.Id, terminal.Id, WorkstationAdministration.Hash(token), ct);
            }
            catch (UnauthorizedAccessException exception)
            {
                throw new SessionExpired(exception.Message);
            }
        }
        // Permissions are empty for password-only sessions, so the RPC permission check always
        // fails for them.
        services.GetRequiredService<ICurrentUser>().SignIn(user.Id, user.DisplayName,
            passwordOnly ? [] : permissions);
        return (terminal, user);
    }
    /// <summary>
    /// Issues a bearer token for a user on a terminal, replacing any earlier session of that
    /// terminal and clearing expired ones. A full session, lasting twelve hours, returns the login
    /// details. A password-change session, lasting five minutes, returns only the token with the
    /// must-change flag.
    /// </summary>
    private async Task<CentralLoginReply> NewSessionAsync(
        IServiceProvider services, CashierTerminal terminal, SELVOBEX.POS.Domain.Identity.User user, CancellationToken ct)
    {
        var permissions = await services.GetRequiredService<IUserStore>().GetPermissionCodesAsync(user.Id, ct);
        // 32 random bytes give a 64-character lower-case hex token, the format SessionAsync
        // accepts.
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        var db = services.GetRequiredService<PosDbContext>();
        // Full sessions claim the employee selling session before older sessions are released
        // below; password-only sessions claim none.
        if (!user.MustChangePassword)
        {
            await EmployeeSellingSessions.AcquireAsync(
                db, user.Id, terminal.Id, WorkstationAdministration.Hash(token), ct);
        }
        // Each terminal keeps at most one session: its earlier sessions and every expired one are
        // released in EmployeeSellingSessions and dropped.
        foreach (var old in sessions.Where(x => x.Value.Terminal == terminal.Id || x.Value.Expires <= DateTime.UtcNow).ToArray())
        {
            await EmployeeSellingSessions.ReleaseAsync(db, old.Value.User, old.Value.Terminal, old.Key, ct);
            sessions.TryRemove(old.Key, out _);
        }
        // Stores the token's hash and a stamp built from the same user, terminal and permissions
        // that SessionAsync later compares against.
        sessions[WorkstationAdministration.Hash(token)] = new(terminal.Id, user.Id, user.UserName, Stamp(user, terminal, permissions),
            DateTime.UtcNow.Add(user.MustChangePassword ? TimeSpan.FromMinutes(5) : TimeSpan.FromHours(12)), user.MustChangePassword);
        if (user.MustChangePassword) return new(null, true, token);
        // Falls back to "SELVOBEX" when no Company.Name setting exists.
        var company = await db.AppSettings.AsNoTracking().Where(x => x.Key == "Company.Name").Select(x => x.Value).SingleOrDefaultAsync(ct) ?? "SELVOBEX";
        return new(new(token, user.Id, user.DisplayName, terminal.Name, terminal.Branch.Name, permissions.Order().ToArray(), user.WarehouseId, company, options.CompanyId), false, null);
    }
    /// <summary>
    /// Pairs a terminal. A device that already holds a valid pairing for the sent id, device and
    /// secret gets its details back without a code. Otherwise an eight-digit invitation code
    /// creates a new terminal, or recovers the invitation's target terminal, inside a serializable
    /// transaction. Rate-limited to 20 per ten minutes per address.
    /// </summary>
    private async Task PairAsync(HttpContext context)
    {
        Limit(context, "pair", 20);
        var input = await context.Request.ReadFromJsonAsync<CentralPairInput>(CentralRpc.Json, context.RequestAborted) ??
            throw new ArgumentException("طلب الربط فارغ / Empty pairing request");
        // The code may be absent here because a device that is already paired needs none; the
        // secret must be 64 characters and the device id 1 to 80.
        if (input.PairCode?.Length > 20 || input.TerminalSecret?.Length != 64 ||
            input.DeviceId is not { Length: > 0 and <= 80 })
            throw new ArgumentException("طلب الربط غير صحيح / Invalid pairing request");
        await databaseGate.WaitAsync(context.RequestAborted);
        try
        {
        using var scope = app.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<PosDbContext>();
        await CheckConfigurationAsync(db, context.RequestAborted);
        var existing = await db.CashierTerminals.Include(x => x.Branch).SingleOrDefaultAsync(x => x.Id == input.TerminalId, context.RequestAborted);
        CashierTerminal terminal;
        // Re-pairing the same device with the same secret reuses the terminal without consuming an
        // invitation, so a repeated pair request after a lost reply succeeds.
        if (existing is not null && !existing.IsPrimary && existing.IsActive && existing.Branch.IsActive &&
            DeviceFingerprint.IsMatch(existing.DeviceId, input.DeviceId) &&
            SecretMatches(existing.SecretHash, WorkstationAdministration.Hash(input.TerminalSecret)))
            terminal = existing;
        else
        {
            // Anything other than exactly eight digits is refused before any invitation lookup.
            if (!Regex.IsMatch(input.PairCode ?? "", "^[0-9]{8}$"))
                throw new UnauthorizedAccessException("رمز الربط غير صحيح أو انتهى / Invalid or expired pairing code");
            var intent = await CentralPairingInvitations.FindAsync(db, input.PairCode, context.RequestAborted) ??
                throw new UnauthorizedAccessException("رمز الربط غير صحيح أو انتهى / Invalid or expired pairing code");
            // The code is consumed in the same transaction that creates the verified device.
            await using var pairing = await db.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, context.RequestAborted);
            try
            {
                // An invitation with a target terminal recovers that terminal for the new device
                // and secret; otherwise a new terminal is registered in the invitation's branch
                // with its name.
                terminal = intent.TargetTerminal is { } recoverId
                    ? await new WorkstationAdministration(db, license)
                        .RecoverPairingAsync(input, recoverId, intent.Actor, context.RequestAborted)
                    : await new WorkstationAdministration(db, license)
                        .PairAsync(input, intent.Branch, intent.Name, intent.Actor, context.RequestAborted);
                await CentralPairingInvitations.ConsumeAsync(db, intent.CodeHash, context.RequestAborted);
                await pairing.CommitAsync();
            }
            catch
            {
                // After rollback the change tracker is cleared so entities from the failed attempt
                // are not saved by later work in this scope.
                await pairing.RollbackAsync();
                db.ChangeTracker.Clear();
                throw;
            }
        }
        // Returns the company id, terminal id and name, branch name, and this primary's license
        // device id.
        await context.Response.WriteAsJsonAsync(new CentralPairResult(
            options.CompanyId, terminal.Id, terminal.Name, terminal.Branch.Name, license.DeviceId), CentralRpc.Json, context.RequestAborted);
        }
        finally { databaseGate.Release(); }
    }
    /// <summary>
    /// Signs a user in on a paired terminal. The terminal is checked before the password, then
    /// credentials go to the authentication service. The reply is a full session, or a
    /// password-change session when the user must change the password. Rate-limited to 15 attempts
    /// per ten minutes per address.
    /// </summary>
    private async Task LoginAsync(HttpContext context)
    {
        Limit(context, "login", 15);
        var input = await context.Request.ReadFromJsonAsync<CentralLoginInput>(CentralRpc.Json, context.RequestAborted) ??
            throw new ArgumentException("أدخل بيانات الدخول / Enter login credentials");
        // Empty or oversized names and passwords get the same 403 as wrong credentials.
        if (input.UserName is not { Length: > 0 and <= 128 } || input.Password is not { Length: > 0 and <= 4096 })
            throw new UnauthorizedAccessException("بيانات الدخول غير صحيحة / Invalid login credentials");
        await databaseGate.WaitAsync(context.RequestAborted);
        try
        {
        using var scope = app.Services.CreateScope();
        using var suppressed = OperationSourceScope.Suppress();
        var db = scope.ServiceProvider.GetRequiredService<PosDbContext>();
        var terminal = await PairedTerminalAsync(context, db, context.RequestAborted);
        if (!(await scope.ServiceProvider.GetRequiredService<SELVOBEX.POS.Application.Authentication.IAuthenticationService>()
            .SignInAsync(input.UserName, input.Password, context.RequestAborted)).Succeeded)
            throw new UnauthorizedAccessException("اسم المستخدم أو كلمة المرور غير صحيحة / Invalid username or password");
        // The user id is read from ICurrentUser after the sign-in succeeds, then the user row is
        // reloaded for NewSessionAsync.
        var actor = scope.ServiceProvider.GetRequiredService<ICurrentUser>().UserId!.Value;
        var user = await db.Users.AsNoTracking().SingleAsync(x => x.Id == actor, context.RequestAborted);
        await context.Response.WriteAsJsonAsync(await NewSessionAsync(scope.ServiceProvider, terminal, user, context.RequestAborted), CentralRpc.Json, context.RequestAborted);
        }
        finally { databaseGate.Release(); }
    }
    /// <summary>
    /// Changes the password of a user holding a password-only session, then issues a fresh session
    /// from the reloaded user. The old session's stamp no longer matches because it includes the
    /// password hash. Rate-limited to 5 per ten minutes per address.
    /// </summary>
    private async Task PasswordAsync(HttpContext context)
    {
        Limit(context, "password", 5);
        var input = await context.Request.ReadFromJsonAsync<CentralPasswordChange>(CentralRpc.Json, context.RequestAborted) ??
            throw new ArgumentException("طلب تغيير كلمة المرور فارغ / Empty password change");
        if (input.NewPassword is not { Length: > 0 and <= 4096 } || input.OldPassword is not { Length: > 0 and <= 4096 })
            throw new ArgumentException("كلمة المرور غير صحيحة / Invalid password");
        // The token comes in the body, so it is copied into the Authorization header where
        // SessionAsync reads it.
        context.Request.Headers.Authorization = $"Bearer {input.Token}";
        await databaseGate.WaitAsync(context.RequestAborted);
        try
        {
        using var scope = app.Services.CreateScope();
        using var suppressed = OperationSourceScope.Suppress();
        // Succeeds only for password-only sessions, so this route cannot be used with a full
        // session.
        var session = await SessionAsync(context, scope.ServiceProvider, true, context.RequestAborted);
        await scope.ServiceProvider.GetRequiredService<SELVOBEX.POS.Application.Authentication.IAuthenticationService>()
            .ChangeOwnPasswordAsync(session.User.UserName, input.OldPassword, input.NewPassword, context.RequestAborted);
        var user = await scope.ServiceProvider.GetRequiredService<PosDbContext>().Users.AsNoTracking()
            .SingleAsync(x => x.Id == session.User.Id, context.RequestAborted);
        // The user is reloaded after the change; whether the new session is full or password-only
        // depends on the user's current must-change flag.
        await context.Response.WriteAsJsonAsync(await NewSessionAsync(scope.ServiceProvider, session.Terminal, user, context.RequestAborted), CentralRpc.Json, context.RequestAborted);
        }
        finally { databaseGate.Release(); }
    }
    /// <summary>
    /// Raised when a token is missing, expired, replaced or stale; the middleware answers 401 with
    /// code "signin".
    /// </summary>
    private sealed class SessionExpired(string message) : UnauthorizedAccessException(message);
    /// <summary>
    /// Raised when the terminal's pairing is no longer valid; the middleware answers 403 with code
    /// "pairing".
    /// </summary>
    private sealed class PairingUnavailable(string message) : UnauthorizedAccessException(message);
}
