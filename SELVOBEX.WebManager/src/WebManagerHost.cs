/*
 * Starts an ASP.NET Core web portal over a company's SQLite database and serves an embedded
 * single-page app plus JSON endpoints to signed-in staff. StartAsync first checks the settings,
 * the licence entitlement, the database file and its migrations, and picks an HTTPS certificate in
 * LAN mode. It then builds the pipeline in a fixed order: request guard, plain-HTTP redirect,
 * routing, rate limiting, cookie authentication, and a middleware that re-checks the signed-in
 * user against the database on every request. Cookie, antiforgery and data-protection names are
 * all scoped by a hash of the database path. Endpoints gate on permission codes, and profit
 * figures are removed unless the user holds reports.profit.
 */
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading.RateLimiting;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Infrastructure.Security;
using SELVOBEX.POS.Licensing.Models;
using SELVOBEX.POS.Persistence;
using SELVOBEX.POS.Persistence.Services;
using SELVOBEX.POS.Persistence.Stores;
namespace SELVOBEX.WebManager;

/// <summary>HTTPS companion for an already-running desktop host.</summary>
public sealed partial class WebManagerHost : IAsyncDisposable
{
    /// <summary>
    /// The running web application, which DisposeAsync stops and disposes.
    /// </summary>
    private readonly WebApplication _app;
    /// <summary>
    /// Null in localhost mode; in LAN mode it is the HTTPS certificate, which this host owns and
    /// disposes on shutdown.
    /// </summary>
    private readonly X509Certificate2? _certificate;

    /// <summary>
    /// Private, so an instance exists only after StartAsync has started the app successfully.
    /// </summary>
    private WebManagerHost(WebApplication app, X509Certificate2? certificate)
    {
        _app = app;
        _certificate = certificate;
    }

    /// <summary>
    /// Throws before building anything when the options are invalid or disabled, web access is not
    /// licensed, the database is missing, the port policy fails or the migrations differ.
    /// companyDirectory receives whether the request came through the configured RemoteHost.
    /// commercialStatus is wrapped into a licence reader only when it is supplied. If app startup
    /// fails, the app and certificate are disposed and the exception is rethrown.
    /// </summary>
    public static async Task<WebManagerHost> StartAsync(
        string databasePath,
        string keyDirectory,
        SELVOBEX.POS.Application.Settings.WebManagerOptions options,
        Func<bool> webEntitled,
        CancellationToken ct = default,
        Func<X509Certificate2?>? managedCertificate = null,
        Func<bool, IReadOnlyList<WebCompanyChoice>>? companyDirectory = null,
        Func<LicenseValidationResult>? commercialStatus = null)
    {
        // The cheap local checks run first, so the port policy check and the database probe only
        // happen for an enabled, licensed setup whose database file exists.
        options.Validate();
        if (!options.Enabled) throw new InvalidOperationException("الويب غير مفعل / Web is disabled");
        if (!webEntitled()) throw new UnauthorizedAccessException("ميزة الويب غير موجودة في الترخيص / Web is not licensed");
        if (!File.Exists(databasePath)) throw new FileNotFoundException("قاعدة النظام غير موجودة / Database missing");
        await NetworkPortPolicy.ValidateWebAsync(databasePath, options, ct);
        // A read-only, unpooled connection is used for the probe, so the file handle is released
        // as soon as the probe context is disposed.
        var connection = new SqliteConnectionStringBuilder { DataSource = databasePath, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString();
        // The applied and known migrations are compared as sorted sequences. Any difference stops
        // startup, whether the database is behind or ahead of this build.
        await using (var probe = new PosDbContext(new DbContextOptionsBuilder<PosDbContext>().UseSqlite(connection).Options, null))
            if (!(await probe.Database.GetAppliedMigrationsAsync(ct)).ToArray().Order().SequenceEqual(probe.Database.GetMigrations().Order()))
                throw new InvalidOperationException("قاعدة المنشأة تحتاج إصدارًا متوافقًا؛ افتحها ببرنامج Windows لترقيتها بعد النسخ الاحتياطي قبل تشغيل الويب. / Open this company in a compatible Windows version and complete its backed-up upgrade before enabling web access.");
        // Stays null when no status callback is given; the stock-adjust and quick-product handlers
        // receive it either way.
        SELVOBEX.POS.Licensing.Services.ILicenseService? commercialLicense = commercialStatus is null ? null : new WebLicenseReader(commercialStatus);
        // Args is empty, so command-line arguments of the hosting process are not read as web host
        // configuration.
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { ApplicationName = typeof(WebManagerHost).Assembly.FullName, Args = [] });
        // All logging providers are removed, so the web host writes no logs of its own.
        builder.Logging.ClearProviders();
        // Remains null in localhost mode, where Kestrel listens only over plain HTTP.
        X509Certificate2? cert = null;
        if (options.Lan)
        {
            // A managed certificate comes from the callback. A missing callback and a null result
            // both throw.
            if (options.ManagedCertificate)
                cert = managedCertificate?.Invoke() ?? throw new InvalidOperationException("أنشئ شهادة الاتصال من إعدادات الويب أولًا / Create the managed certificate first");
            else
            {
                // Otherwise the certificate is looked up by thumbprint in the current user's
                // personal store. With validOnly set to true, only chain-valid certificates are
                // returned, and the filter keeps the first one that has a private key and is
                // inside its validity window.
                using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadOnly);
                cert = store.Certificates.Find(X509FindType.FindByThumbprint, options.CertificateThumbprint, true).OfType<X509Certificate2>().FirstOrDefault(x => x.HasPrivateKey && x.NotAfter.ToUniversalTime() > DateTime.UtcNow && x.NotBefore.ToUniversalTime() <= DateTime.UtcNow) ?? throw new InvalidOperationException("لم توجد شهادةHTTPS صالحة مع مفتاح خاص في مخزن هذا المستخدم. / No valid HTTPS certificate/private key in this user's certificate store.");
            }
            // Whichever certificate was chosen is checked again: it needs a private key, a current
            // UTC validity window, and an exact match, with no wildcards, for HostName and for
            // RemoteHost when one is set. Unknown authorities are allowed, so a self-issued trust
            // certificate passes. A rejected certificate is disposed before the throw.
            if (!cert.HasPrivateKey || cert.NotAfter.ToUniversalTime() <= DateTime.UtcNow || cert.NotBefore.ToUniversalTime() > DateTime.UtcNow ||
                !cert.MatchesHostname(options.HostName, allowWildcards: false, allowCommonName: true) || options.RemoteHost is { } remote && !cert.MatchesHostname(remote, false, true))
            { cert.Dispose(); throw new InvalidOperationException("الشهادة لا تطابق جميع عناوين الاتصال أو انتهت صلاحيتها / Certificate does not cover the configured hosts or has expired"); }
        }

        builder.WebHost.ConfigureKestrel(server =>
        {
            // 10 × 1024 × 1024 = 10,485,760 bytes per request body, which leaves room for the 8
            // MiB image limit in /api/scan-barcode.
            server.Limits.MaxRequestBodySize = 10 * 1024 * 1024;
            // Clients that take longer than 15 seconds to send their request headers are dropped.
            server.Limits.RequestHeadersTimeout = TimeSpan.FromSeconds(15);
            if (options.Lan)
            {
                // LAN mode listens on all interfaces, with HTTPS on Port and plain HTTP on Port +
                // 1 (for example 8443 and 8444). Any exception thrown while configuring the second
                // listener is swallowed.
                server.ListenAnyIP(options.Port, l => l.UseHttps(cert!));
                try { server.ListenAnyIP(options.Port + 1); } catch { }
            }
            else server.ListenLocalhost(options.Port);
        });
        // The scope is the first 16 hex characters (64 bits) of a SHA-256 hash of the upper-cased
        // full path. Relative or differently cased paths to the same file therefore share one
        // scope, while separate company databases get distinct cookie names and key-ring names.
        var cookieScope = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(databasePath).ToUpperInvariant()))).Substring(0, 16);
        // Keys are persisted in keyDirectory, and the application name includes the scope. Data
        // protected under one company's name cannot be unprotected under another's.
        var dataProtection = builder.Services.AddDataProtection().SetApplicationName($"SELVOBEX.WebManager.v1.{cookieScope}").PersistKeysToFileSystem(new DirectoryInfo(keyDirectory));
        // Key files are additionally encrypted with DPAPI, but only on Windows.
        if (OperatingSystem.IsWindows()) dataProtection.ProtectKeysWithDpapi();
        builder.Services.AddAuthentication("Cookies").AddCookie(cookie =>
        {
            // Scoped name, so two company portals on the same host name do not overwrite each
            // other's session cookie.
            cookie.Cookie.Name = $"SELVOBEX.Web.Session.{cookieScope}";
            cookie.Cookie.HttpOnly = true;
            cookie.Cookie.SameSite = SameSiteMode.Lax;
            // Over LAN the cookie is always Secure. In localhost mode it follows the request, so
            // it still works over plain HTTP on loopback.
            cookie.Cookie.SecurePolicy = options.Lan ? CookieSecurePolicy.Always : CookieSecurePolicy.SameAsRequest;
            // With sliding expiration off, a session ends 30 minutes after sign-in no matter how
            // active the user is.
            cookie.ExpireTimeSpan = TimeSpan.FromMinutes(30);
            cookie.SlidingExpiration = false;
            // API callers get bare 401 and 403 status codes instead of the cookie handler's
            // redirects to login or access-denied pages.
            cookie.Events.OnRedirectToLogin = c => { c.Response.StatusCode = 401; return Task.CompletedTask; };
            cookie.Events.OnRedirectToAccessDenied = c => { c.Response.StatusCode = 403; return Task.CompletedTask; };
        });
        builder.Services.AddAuthorization();
        builder.Services.AddAntiforgery(a =>
        {
            // State-changing endpoints call ValidateRequestAsync, which expects the request token
            // in this header in addition to the antiforgery cookie.
            a.HeaderName = "X-SELVOBEX-CSRF";
            a.Cookie.Name = $"SELVOBEX.Web.Csrf.{cookieScope}";
            a.Cookie.HttpOnly = true;
            a.Cookie.SameSite = SameSiteMode.Lax;
            a.Cookie.SecurePolicy = options.Lan ? CookieSecurePolicy.Always : CookieSecurePolicy.SameAsRequest;
        });
        // The global limiter keeps one fixed one-minute window per remote IP. The scan endpoint
        // gets its own "ip|scan" partition with 240 requests instead of 120. QueueLimit 0 rejects
        // excess requests at once with 429. Connections without a remote IP all share the
        // "unknown" bucket.
        builder.Services.AddRateLimiter(limit =>
        {
            limit.RejectionStatusCode = StatusCodes.Status429TooManyRequests;
            limit.GlobalLimiter = PartitionedRateLimiter.Create<HttpContext, string>(c =>
            {
                var scan = c.Request.Path.Equals("/api/scan-barcode", StringComparison.OrdinalIgnoreCase);
                return RateLimitPartition.GetFixedWindowLimiter((c.Connection.RemoteIpAddress?.ToString() ?? "unknown") + (scan ? "|scan" : ""), _ => new FixedWindowRateLimiterOptions { PermitLimit = scan ? 240 : 120, Window = TimeSpan.FromMinutes(1), QueueLimit = 0 });
            });
            // The named login policy adds 5 attempts per IP per 15 minutes on top of the global
            // limit.
            limit.AddPolicy("login", c => RateLimitPartition.GetFixedWindowLimiter(c.Connection.RemoteIpAddress?.ToString() ?? "unknown", _ => new FixedWindowRateLimiterOptions { PermitLimit = 5, Window = TimeSpan.FromMinutes(15), QueueLimit = 0 }));
        });
        // The per-request connection keeps read-only, unpooled access and adds a 5-second default
        // timeout.
        connection = new SqliteConnectionStringBuilder { DataSource = databasePath, Mode = SqliteOpenMode.ReadOnly, Pooling = false, DefaultTimeout = 5 }.ToString();
        // No-tracking queries, since the injected context is used only for reads here.
        builder.Services.AddDbContext<PosDbContext>(o => o.UseSqlite(connection).UseQueryTrackingBehavior(QueryTrackingBehavior.NoTracking));
        builder.Services.AddScoped<IUserStore, UserStore>();
        // The hasher is a singleton. The user store and ICurrentUser are per request, so the
        // middleware's SignIn call is visible to the endpoint that follows.
        builder.Services.AddSingleton<IPasswordHasher, PasswordHasher>();
        builder.Services.AddScoped<ICurrentUser, CurrentUser>();
        builder.Services.AddScoped<SELVOBEX.POS.Application.Reports.ISalesAnalyticsService, SalesAnalyticsService>();
        var app = builder.Build();
        // Registered before the redirect and routing, so the guard sees every request, including
        // plain-HTTP ones.
        app.Use((HttpContext context, Func<Task> next) => GuardRequestAsync(context, next, options, webEntitled));
        if (options.Lan)
            app.Use(async (context, next) =>
            {
                // The plain HTTP port only hands out the trust certificate; everything else is served over HTTPS.
                var path = context.Request.Path;
                // Any other plain-HTTP request is redirected to the same host name on the HTTPS
                // port with its path base, path and query kept. For example, /api/stock?q=1 on
                // Port + 1 goes to /api/stock?q=1 on Port.
                if (!context.Request.IsHttps && path != "/trust.cer" && path != "/ca.crt" && path != "/cert")
                {
                    var target = "https://" + new HostString(context.Request.Host.Host, options.Port).ToUriComponent() + context.Request.PathBase.ToUriComponent() + path.ToUriComponent() + context.Request.QueryString.ToUriComponent();
                    context.Response.Redirect(target);
                    return;
                }
                await next();
            });
        // Routing comes before rate limiting so the endpoint's "login" policy is known.
        // Authentication comes before the middleware below, which reads context.User.
        app.UseRouting(); app.UseRateLimiter(); app.UseAuthentication();
        // Every authenticated request reloads the user, so a deactivated user, a forced password
        // change, a lost web.access permission or a changed password takes effect on the next
        // request rather than at cookie expiry.
        app.Use(async (context, next) =>
        {
            if (context.User.Identity?.IsAuthenticated == true)
            {
                var db = context.RequestServices.GetRequiredService<PosDbContext>();
                // A missing or unparsable id claim gives a null user, which ends the session
                // below.
                var id = Guid.TryParse(context.User.FindFirstValue(ClaimTypes.NameIdentifier), out var parsed) ? parsed : (Guid?)null;
                var user = id is null ? null : await db.Users.SingleOrDefaultAsync(x => x.Id == id && x.IsActive, context.RequestAborted);
                var perms = user is null ? new HashSet<string>() : await context.RequestServices.GetRequiredService<IUserStore>().GetPermissionCodesAsync(user.Id, context.RequestAborted);
                // The stamp claim holds the Stamp value from sign-in. Once the password hash or
                // salt changes, the values no longer match and the cookie is signed out.
                if (user is null || user.MustChangePassword || !perms.Contains("web.access") || context.User.FindFirstValue("stamp") != Stamp(user))
                {
                    await context.SignOutAsync();
                    context.User = new ClaimsPrincipal(new ClaimsIdentity());
                }
                else context.RequestServices.GetRequiredService<ICurrentUser>().SignIn(user.Id, user.DisplayName, perms);
            }
            // Only session, login and companies are open under /api; every other API path, logout
            // included, needs a current user or gets 401. Paths outside /api, such as the static
            // files, /switch and the certificate paths, pass through.
            if (context.Request.Path.StartsWithSegments("/api") && context.Request.Path != "/api/session" && context.Request.Path != "/api/login" && context.Request.Path != "/api/companies" && context.RequestServices.GetRequiredService<ICurrentUser>().UserId is null)
            { context.Response.StatusCode = 401; return; }
            await next();
        });
        app.MapGet("/api/session", (HttpContext context, IAntiforgery anti, ICurrentUser user, PosDbContext db) => SessionAsync(context, anti, user, db));
        app.MapGet("/api/companies", (HttpContext context) =>
        {
            // True when the Host header equals the configured RemoteHost, ignoring case. Without a
            // directory callback the list is empty.
            var remoteBrowser = options.RemoteHost is { } configured && configured.Equals(context.Request.Host.Host, StringComparison.OrdinalIgnoreCase);
            var companies = companyDirectory?.Invoke(remoteBrowser) ?? [];
            // The browser counts as local when the Host is a loopback IP literal or "localhost".
            var localBrowser = System.Net.IPAddress.TryParse(context.Request.Host.Host, out var origin) && System.Net.IPAddress.IsLoopback(origin) || context.Request.Host.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase);
            // Entries whose Url is not an absolute URI are returned unchanged.
            return Results.Json(companies.Select(x => x.Url is { } u && Uri.TryCreate(u, UriKind.Absolute, out var route) && route.IsLoopback && !localBrowser ? x with { Url = null } : x)); // A loopback address is only useful to a browser on this machine.
        });
        // Not under /api, so it needs no session. The company query must be a 32-hex-digit GUID in
        // "N" format, and it is compared with the Company.ProfileId setting of this database.
        app.MapGet("/switch", async (HttpContext context, PosDbContext db) =>
        {
            if (!Guid.TryParseExact(context.Request.Query["company"], "N", out var expected)) return Results.StatusCode(400);
            var current = await db.AppSettings.Where(x => x.Key == "Company.ProfileId").Select(x => x.Value).SingleOrDefaultAsync(context.RequestAborted);
            // A missing setting counts as Guid.Empty, so a request for any real company GUID
            // returns 409.
            var actual = current is null ? Guid.Empty : Guid.ParseExact(current, "N");
            if (expected != actual) return Results.Conflict(new { error = "هذا العنوان يخص منشأة أخرى؛ راجع منافذ الويب / Company address mismatch" });
            // On a match, the session and antiforgery cookies are cleared before redirecting to
            // "/", so the browser starts a fresh sign-in for this company.
            await context.SignOutAsync(); context.Response.Cookies.Delete($"SELVOBEX.Web.Csrf.{cookieScope}"); return Results.Redirect("/");
        });
        // The write handler gets the database path and the licence reader instead of the read-only
        // context.
        app.MapPost("/api/stock-adjust", (HttpContext context, IAntiforgery anti, ICurrentUser user) => AdjustStockAsync(context, anti, user, databasePath, commercialLicense));
        app.MapPost("/api/login", async (HttpContext context, IAntiforgery anti, IUserStore store, IPasswordHasher hasher) =>
        {
            // Antiforgery runs before the body is read. Failure returns 400 and still counts
            // against the login rate limit.
            try { await anti.ValidateRequestAsync(context); }
            catch (AntiforgeryValidationException) { return Results.StatusCode(400); }
            LoginInput? login; try { login = await context.Request.ReadFromJsonAsync<LoginInput>(context.RequestAborted); }
            catch (JsonException) { return Results.StatusCode(400); }
            // The null checks cover fields missing from the JSON. Lengths are capped at 60 and 512
            // characters before any lookup or hashing work.
            if (login is null || login.UserName is null || login.Password is null || login.UserName.Length > 60 || login.Password.Length > 512) return Results.StatusCode(400);
            var user = await store.FindForAuthenticationAsync(login.UserName.Trim(), context.RequestAborted);
            // Unknown, inactive, deleted and must-change accounts and wrong passwords all get the
            // same 401, so the response does not reveal which check failed.
            if (user is null || !user.IsActive || user.IsDeleted || user.MustChangePassword || !hasher.Verify(login.Password, user.PasswordHash, user.PasswordSalt))
                return Results.StatusCode(401);
            // 403 is returned only after the password has been verified correctly.
            if (!(await store.GetPermissionCodesAsync(user.Id, context.RequestAborted)).Contains("web.access"))
                return Results.StatusCode(403);
            // The cookie carries only the user id and the stamp. Permissions and the display name
            // are loaded again by the middleware on each request.
            await context.SignInAsync("Cookies", new ClaimsPrincipal(new ClaimsIdentity(
                [ new Claim(ClaimTypes.NameIdentifier, user.Id.ToString()), new Claim("stamp", Stamp(user)) ], "Cookies")),
                new AuthenticationProperties { IsPersistent = false });
            return Results.Ok();
        }).RequireRateLimiting("login");
        app.MapPost("/api/logout", async (HttpContext context, IAntiforgery anti) =>
        {
            // Logout needs a valid antiforgery token and, through the middleware, a signed-in
            // user.
            try { await anti.ValidateRequestAsync(context); }
            catch (AntiforgeryValidationException) { return Results.StatusCode(400); }
            await context.SignOutAsync();
            return Results.Ok();
        });
        app.MapGet("/api/reports", async (HttpContext context, ICurrentUser user, SELVOBEX.POS.Application.Reports.ISalesAnalyticsService analytics) =>
        {
            // A bad date, enum, id, search or compare value in ParseFilter returns 400 instead of
            // an error page.
            if (!user.HasPermission("reports.view")) return Results.StatusCode(StatusCodes.Status403Forbidden);
            SELVOBEX.POS.Application.Reports.SalesAnalyticsFilter filter;
            try { filter = ParseFilter(context.Request.Query); } catch (ArgumentException) { return Results.BadRequest(new { error = "راجع فلاتر التقرير." }); }
            // Without reports.profit, profit sorts are replaced by SalesDescending, so the row
            // order cannot reveal profit rankings. Profit values are then removed from the result.
            if (!user.HasPermission("reports.profit") && filter.Sort is SELVOBEX.POS.Application.Reports.AnalyticsSort.HighestProfit or SELVOBEX.POS.Application.Reports.AnalyticsSort.LowestProfit)
                filter = filter with { Sort = SELVOBEX.POS.Application.Reports.AnalyticsSort.HighestSales };
            var result = await analytics.RunAsync(filter, context.RequestAborted);
            if (!user.HasPermission("reports.profit")) result = SELVOBEX.POS.Application.Reports.AnalyticsVisibility.WithoutProfit(result);
            return Results.Json(result);
        });
        // Any one of the three permissions is enough. Employees are listed only with reports.view,
        // and that list ignores the context's global query filters. Categories are all returned;
        // units only when active.
        app.MapGet("/api/options", async (ICurrentUser user, SELVOBEX.POS.Persistence.PosDbContext db) =>
            !user.HasPermission("reports.view") && !user.HasPermission("products.view") && !user.HasPermission("products.manage")
                ? Results.StatusCode(StatusCodes.Status403Forbidden)
                : Results.Json(new
                {
                    employees = !user.HasPermission("reports.view") ? [] : await db.Users.IgnoreQueryFilters().OrderBy(x => x.DisplayName).Select(x => new { id = x.Id, name = x.DisplayName }).ToListAsync(),
                    categories = await db.Categories.OrderBy(x => x.NameAr).Select(x => new { id = x.Id, name = x.NameAr }).ToListAsync(),
                    units = await db.Units.Where(x => x.IsActive).OrderBy(x => x.NameAr).Select(x => new { id = x.Id, name = x.NameAr }).ToListAsync()
                }));
        WebDocumentsApi.Map(app);
        // With an empty q, this lists active products in product-number order, capped at 150. A
        // category value that is not a GUID is ignored rather than rejected.
        app.MapGet("/api/stock", async (HttpContext context, ICurrentUser user, PosDbContext db) =>
        {
            if (!user.HasPermission("products.view")) return Results.StatusCode(StatusCodes.Status403Forbidden);
            var query = context.Request.Query["q"].ToString().Trim();
            var category = context.Request.Query["category"].ToString().Trim();
            Guid? categoryId = Guid.TryParse(category, out var parsed) ? parsed : null;
            var visible = db.Products.Where(x => x.IsActive);
            if (categoryId is not null) visible = visible.Where(x => x.CategoryId == categoryId);
            if (query.Length > 0)
            {
                var barcodeQuery = query.ToLowerInvariant(); // Catalog search accepts the visible/scanned code regardless of stored letter case.
                // Names and product number are matched by a plain Contains; the barcode is
                // compared in lowercase on both sides.
                visible = visible.Where(x => x.NameAr.Contains(query) || x.NameEn != null && x.NameEn.Contains(query) || x.ProductNumber.Contains(query) || x.Barcode != null && x.Barcode.ToLower().Contains(barcodeQuery));
            }
            var products = await visible.Include(x => x.Category).Include(x => x.Unit).OrderBy(x => x.ProductNumber).Take(150).ToListAsync(context.RequestAborted);
            return Results.Json(products.Select(x => new
            {
                id = x.Id, name = x.NameAr, code = x.ProductNumber, barcode = x.Barcode,
                category = x.Category.NameAr, unit = x.Unit.NameAr, quantity = x.CurrentQuantity,
                sale = x.SalePrice, purchase = user.HasPermission("reports.profit") ? x.PurchasePrice : (decimal?)null
            }));
        });
        app.MapPost("/api/quick-product", (HttpContext context, IAntiforgery anti, ICurrentUser user) => CreateQuickProductAsync(context, anti, user, databasePath, commercialLicense));
        app.MapGet("/api/products", async (HttpContext context, ICurrentUser user, PosDbContext db) =>
        {
            if (!user.HasPermission("products.view")) return Results.StatusCode(StatusCodes.Status403Forbidden);
            var query = context.Request.Query["q"].ToString().Trim();
            // The query must be 1 to 100 characters after trimming.
            if (query.Length is < 1 or > 100) return Results.BadRequest(new { error = "اكتب اسمًا أو كودًا أو باركودًا صحيحًا." });
            var barcodeQuery = query.ToLowerInvariant();
            // Exact barcode/code matches are authoritative. They bypass substring search only for an exact single hit;
            // searching ambiguous numeric/barcode text remains bounded and never exposes an arbitrary substring candidate.
            var exact = await db.Products.Where(x => x.IsActive && (x.Barcode != null && x.Barcode.ToLower() == barcodeQuery || x.ProductNumber == query || x.Sku == query || db.ProductUnitOptions.Any(o => o.ProductId == x.Id && o.IsActive && o.Barcode != null && o.Barcode.ToLower() == barcodeQuery && db.Units.Any(u => u.Id == o.UnitId && u.IsActive)))).Select(x => x.Id).Take(3).ToListAsync(context.RequestAborted);
            if (exact.Count == 0)
            {
                // The scale profile is stored as JSON in AppSettings. It is consulted only when
                // nothing matched exactly, the profile is enabled and the query starts with its
                // prefix (ordinal comparison).
                var raw = await db.AppSettings.Where(x => x.Key == "Scale.BarcodeProfile").Select(x => x.Value).SingleOrDefaultAsync(context.RequestAborted);
                var profile = raw is null ? null : System.Text.Json.JsonSerializer.Deserialize<SELVOBEX.POS.Domain.Catalog.ScaleBarcodeProfile>(raw);
                if (profile?.Enabled == true && query.StartsWith(profile.Prefix, StringComparison.Ordinal))
                {
                    SELVOBEX.POS.Domain.Catalog.ScaleLabel label;
                    try { label = profile.Decode(query); }
                    catch (ArgumentException) { return Results.BadRequest(new { error = "باركود الميزان غير مطابق للنموذج المحفوظ." }); }
                    // All active scale products are loaded and compared in memory with MatchesCode
                    // against both product number and barcode. No match falls back to the text
                    // search, one match is used directly and several give 409.
                    var scale = await db.Products.Where(x => x.IsActive && x.IsScaleProduct).Select(x => new { x.Id, x.ProductNumber, x.Barcode }).ToListAsync(context.RequestAborted);
                    exact = [.. scale.Where(x => SELVOBEX.POS.Domain.Catalog.ScaleBarcodeProfile.MatchesCode(label.ProductCode, x.ProductNumber, x.Barcode)).Select(x => x.Id)];
                }
            }
            // For example, a barcode shared by two active products returns 409 rather than
            // guessing.
            if (exact.Count > 1) return Results.Conflict(new { error = "الرمز مرتبط بأكثر من صنف؛ حدد كود الصنف." });
            // With a single exact hit only that product is returned. Otherwise the search uses
            // names and product number, but not barcode, capped at 30.
            var products = await db.Products.Include(x => x.Category).Include(x => x.Unit)
                .Where(x => x.IsActive && (exact.Count == 1 ? x.Id == exact[0] : x.NameAr.Contains(query) || x.NameEn != null && x.NameEn.Contains(query) || x.ProductNumber.Contains(query)))
                .OrderBy(x => x.ProductNumber).Take(30).ToListAsync(context.RequestAborted);
            return Results.Json(products.Select(x => new { id = x.Id, name = x.NameAr, code = x.ProductNumber, barcode = x.Barcode, category = x.Category.NameAr, unit = x.Unit.NameAr, quantity = x.CurrentQuantity, sale = x.SalePrice,
                purchase = user.HasPermission("reports.profit") ? x.PurchasePrice : (decimal?)null, scale = x.IsScaleProduct, image = SafeImage(x.ImagePath) ? $"/api/products/{x.Id}/image" : null }));
        });
        app.MapGet("/api/products/{id:guid}/image", async (Guid id, HttpContext context, ICurrentUser user, PosDbContext db) =>
        {
            if (!user.HasPermission("products.view")) return Results.StatusCode(StatusCodes.Status403Forbidden);
            // Inactive and unknown products both give a null path and therefore 404.
            var relative = await db.Products.Where(x => x.Id == id && x.IsActive).Select(x => x.ImagePath).SingleOrDefaultAsync(context.RequestAborted);
            if (!SafeImage(relative)) return Results.NotFound();
            var directory = Path.GetDirectoryName(Path.GetFullPath(databasePath))!;
            // If the database sits in a folder named "data", media is looked up in that folder's
            // parent; otherwise next to the database. For example, a database inside host/data
            // reads from host/media.
            var hostDirectory = Path.GetFileName(directory).Equals("data", StringComparison.OrdinalIgnoreCase) ? Path.GetDirectoryName(directory)! : directory;
            // Backslashes are normalised so GetFileName works on every OS. Only the file name is
            // kept, so the lookup cannot leave the media folder.
            var media = Path.Combine(hostDirectory, "media", Path.GetFileName(relative!.Replace('\\', '/')));
            // Files over 8 MiB give 404. Matching files are sent as PNG without range support.
            return File.Exists(media) && new FileInfo(media).Length <= 8 * 1024 * 1024 ? Results.File(media, "image/png", enableRangeProcessing: false) : Results.NotFound();
        });
        app.MapGet("/api/shifts", async (HttpContext context, ICurrentUser user, PosDbContext db, SELVOBEX.POS.Application.Reports.ISalesAnalyticsService analytics) =>
        {
            if (!user.HasPermission("reports.view")) return Results.StatusCode(StatusCodes.Status403Forbidden);
            // Every open shift with totals scoped to that shift only, so concurrent cashiers never blur.
            var shifts = await db.CashShifts.Where(x => x.Status == SELVOBEX.POS.Domain.Shifts.CashShiftStatus.Open).OrderByDescending(x => x.OpenedAtUtc).Take(30).ToListAsync(context.RequestAborted);
            var values = new List<object>();
            foreach (var shift in shifts)
            {
                // The date range runs from the local business date the shift opened to today.
                // ShiftId limits the rows to that shift, grouped per invoice.
                var filter = new SELVOBEX.POS.Application.Reports.SalesAnalyticsFilter(
                    SELVOBEX.POS.Application.Reports.BusinessPeriod.Local(shift.OpenedAtUtc).Date,
                    SELVOBEX.POS.Application.Reports.BusinessPeriod.Local(DateTime.UtcNow).Date,
                    SELVOBEX.POS.Application.Reports.AnalyticsGroup.Employee,
                    user.HasPermission("reports.profit") ? SELVOBEX.POS.Application.Reports.AnalyticsSort.HighestProfit : SELVOBEX.POS.Application.Reports.AnalyticsSort.HighestSales,
                    null, null, null,
                    SELVOBEX.POS.Application.Reports.EmployeeAttribution.Cashier,
                    null,
                    ShiftId: shift.Id);
                var result = await analytics.RunAsync(filter, context.RequestAborted);
                if (!user.HasPermission("reports.profit")) result = SELVOBEX.POS.Application.Reports.AnalyticsVisibility.WithoutProfit(result);
                // Account balances are included only with shifts.closingBalances; otherwise
                // accounts is null.
                var accounts = user.HasPermission("shifts.closingBalances")
                    ? await new SELVOBEX.POS.Persistence.Services.ShiftService(db).GetAccountBalancesAsync(shift.Id, context.RequestAborted)
                    : null;
                // If the cashier's user row is not found, the employee name is null.
                var cashier = await db.Users.Where(x => x.Id == shift.UserId).Select(x => x.DisplayName).FirstOrDefaultAsync(context.RequestAborted);
                values.Add(new { shift.Number, shift.OpenedAtUtc, employee = cashier, result.Totals, result.Rows, result.Payments, accounts });
            }
            return Results.Json(values);
        });
        app.MapPost("/api/scan-barcode", async (HttpRequest request, IAntiforgery anti, ICurrentUser user, CancellationToken ct) =>
        {
            // Besides the middleware's check, the handler itself returns 401 when there is no
            // current user.
            if (!user.UserId.HasValue) return Results.StatusCode(StatusCodes.Status401Unauthorized);
            try { await anti.ValidateRequestAsync(request.HttpContext); } catch (AntiforgeryValidationException) { return Results.StatusCode(400); }
            // The body must be a form with a file field named "image" of 1 byte up to 8 MiB.
            if (!request.HasFormContentType) return Results.BadRequest();
            var file = (await request.ReadFormAsync(ct)).Files.GetFile("image");
            if (file is null || file.Length == 0 || file.Length > 8 * 1024 * 1024) return Results.BadRequest();
            using var stream = file.OpenReadStream();
            using var ms = new MemoryStream(); await stream.CopyToAsync(ms, ct);
            var code = DecodeBarcode(ms.ToArray());
            // A blank or undecodable image gives 404 with a message, not an error status.
            return string.IsNullOrEmpty(code) ? Results.NotFound(new { error = "لم يتم التعرف على باركود في الصورة" }) : Results.Ok(new { code });
        });
        // All three paths serve the same file. They are also the only paths the LAN redirect lets
        // through over plain HTTP.
        app.MapGet("/trust.cer", () => ServeTrustCert(databasePath));
        app.MapGet("/ca.crt", () => ServeTrustCert(databasePath));
        app.MapGet("/cert", () => ServeTrustCert(databasePath));
        // index.html is served at "/", and every other resource at its own name. The content type
        // is chosen from the file extension, and a missing embedded resource gives 404.
        foreach (var resource in new[] { "index.html", "app.js", "app.css", "logo.png" })
            app.MapGet(resource == "index.html" ? "/" : "/" + resource, () =>
            {
                var stream = typeof(WebManagerHost).Assembly.GetManifestResourceStream("SELVOBEX.WebManager.wwwroot." + resource);
                return stream is null ? Results.NotFound() : Results.Stream(stream!,
                    resource.EndsWith("js") ? "text/javascript; charset=utf-8" : resource.EndsWith("css") ? "text/css; charset=utf-8" : resource.EndsWith("png") ? "image/png" : "text/html; charset=utf-8");
            });
        // After a successful start, ownership of the certificate passes to the host. On failure
        // both are disposed before rethrowing.
        try { await app.StartAsync(ct); return new WebManagerHost(app, cert); }
        catch { await app.DisposeAsync(); cert?.Dispose(); throw; }
    }

    /// <summary>
    /// The candidates are tried in order: the host's web-security folder (resolved with the same
    /// "data" parent rule as images), then per-user app data, then machine-wide app data. The first
    /// existing file is sent as a download named SELVOBEX-Web-Trust.cer.
    /// </summary>
    private static IResult ServeTrustCert(string databasePath)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(databasePath))!;
        var hostDirectory = Path.GetFileName(directory).Equals("data", StringComparison.OrdinalIgnoreCase) ? Path.GetDirectoryName(directory)! : directory;
        foreach (var candidate in new[]
        {
            Path.Combine(hostDirectory, "web-security", "SELVOBEX-Web-Trust.cer"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SELVOBEX", "web-security", "SELVOBEX-Web-Trust.cer"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SELVOBEX", "web-security", "SELVOBEX-Web-Trust.cer"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SELVOBEX-WebManager", "trust.cer")
        })
            if (File.Exists(candidate)) return Results.File(candidate, "application/x-x509-ca-cert", "SELVOBEX-Web-Trust.cer");
        return Results.NotFound(new { error = "Trust certificate not found" }); // no candidate material exists
    }
    /// <summary>
    /// Accepts only "media/" or "media\" followed by exactly 32 hex digits and ".png". \A and \z
    /// anchor the whole string, so subfolders, other extensions and trailing newlines are rejected.
    /// </summary>
    private static bool SafeImage(string? value) => value is not null && System.Text.RegularExpressions.Regex.IsMatch(value, @"\Amedia[\\/][a-fA-F0-9]{32}\.png\z");
    /// <summary>
    /// 64 hex characters from SHA-256 of "hash|salt". Any change to either value produces a
    /// different stamp, which invalidates sessions that carry the old one.
    /// </summary>
    private static string Stamp(SELVOBEX.POS.Domain.Identity.User user) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(user.PasswordHash + "|" + user.PasswordSalt)));
    private sealed record LoginInput(string UserName, string Password);
    /// <summary>
    /// When these properties are missing from the JSON, WarehouseId defaults to null and IsTaxable
    /// to true.
    /// </summary>
    private sealed record StockAdjustInput(Guid ProductId, decimal NewQuantity, string Notes, Guid? WarehouseId = null);
    private sealed record QuickProductInput(string NameAr, Guid CategoryId, Guid UnitId, decimal SalePrice, decimal? PurchasePrice, string Barcode, decimal OpeningQuantity, bool IsTaxable = true);
    /// <summary>
    /// A missing key takes its default: today for both dates, Invoice grouping, SalesDescending
    /// sort and Creator attribution. A key that is present but invalid throws ArgumentException,
    /// which the reports endpoint turns into 400.
    /// </summary>
    private static SELVOBEX.POS.Application.Reports.SalesAnalyticsFilter ParseFilter(IQueryCollection query)
    {
        var today = SELVOBEX.POS.Application.Reports.BusinessPeriod.Local(DateTime.UtcNow).Date;
        // Dates must be exactly yyyy-MM-dd in the invariant culture; for example, "2024-3-5"
        // fails.
        DateTime Date(string key, DateTime fallback) => query[key].Count == 0 ? fallback : DateTime.TryParseExact(query[key], "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var value) ? value : throw new ArgumentException();
        // TryParse also accepts numeric text, so IsDefined is what rejects undefined numbers such
        // as "99".
        T Enum<T>(string key, T fallback) where T : struct, Enum => query[key].Count == 0 ? fallback : System.Enum.TryParse<T>(query[key], out var value) && System.Enum.IsDefined(value) ? value : throw new ArgumentException();
        // An empty value counts the same as a missing key and means no filter.
        Guid? Id(string key) => query[key].Count == 0 || query[key].ToString().Length == 0 ? null : Guid.TryParse(query[key], out var value) ? value : throw new ArgumentException();
        var from = Date("from", today);
        var to = Date("to", today);
        // The range must not run backwards and may span at most 3660 days, roughly ten years.
        if (to < from || (to - from).TotalDays > 3660) throw new ArgumentException();
        var search = query["search"].ToString();
        if (search.Length > 100) throw new ArgumentException();
        if (from.Year < 1910 || to.Year >= 9999) throw new ArgumentException();
        var flag = query["compare"].ToString();
        // When present, compare must parse as a boolean, and Compare is set only for the exact
        // text "true".
        if (flag.Length > 0 && !bool.TryParse(flag, out _)) throw new ArgumentException();
        return new SELVOBEX.POS.Application.Reports.SalesAnalyticsFilter(from, to,
            Enum("group", SELVOBEX.POS.Application.Reports.AnalyticsGroup.Employee),
            Enum("sort", SELVOBEX.POS.Application.Reports.AnalyticsSort.HighestSales),
            Id("employee"), Id("product"), Id("category"),
            Enum("attribution", SELVOBEX.POS.Application.Reports.EmployeeAttribution.Cashier),
            search, ComparePrevious: flag == "true");
    }
    private static string? DecodeBarcode(byte[] bytes)
    {
        // Decoding relies on System.Drawing, so on other platforms every upload reports no
        // barcode.
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            using var stream = new MemoryStream(bytes);
            using var bitmap = new System.Drawing.Bitmap(stream);
            // AutoRotate and TryHarder are set, and detection is limited to the listed linear
            // formats plus QR.
            var reader = new ZXing.Windows.Compatibility.BarcodeReader { AutoRotate = true, Options = new ZXing.Common.DecodingOptions { TryHarder = true, PossibleFormats =
                [ZXing.BarcodeFormat.EAN_13, ZXing.BarcodeFormat.EAN_8, ZXing.BarcodeFormat.CODE_128, ZXing.BarcodeFormat.CODE_39,
                ZXing.BarcodeFormat.ITF, ZXing.BarcodeFormat.UPC_A, ZXing.BarcodeFormat.UPC_E, ZXing.BarcodeFormat.QR_CODE] } };
            return reader.Decode(bitmap)?.Text;
        }
        catch { return null; }
    }
    /// <summary>
    /// The server is given up to 3 seconds to finish in-flight requests before it is disposed. The
    /// certificate is disposed last, after no listener can use it.
    /// </summary>
    public async ValueTask DisposeAsync() { await _app.StopAsync(TimeSpan.FromSeconds(3)); await _app.DisposeAsync(); _certificate?.Dispose(); }
}
