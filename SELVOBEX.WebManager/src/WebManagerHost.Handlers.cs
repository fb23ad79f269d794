/*
 * The request guard and the handlers StartAsync maps by name. GuardRequestAsync runs first for
 * every request: it refuses all work once web access is no longer licensed, accepts only the host
 * names this portal serves (against DNS rebinding), and adds the browser security headers.
 * SessionAsync tells the page who is signed in and hands out the antiforgery token the page sends
 * back in X-SELVOBEX-CSRF. AdjustStockAsync and CreateQuickProductAsync are the two writes: each
 * validates the antiforgery token and its permissions, then works through ProductService on its
 * own read-write context that carries the licence reader.
 */
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Catalog;
using SELVOBEX.POS.Persistence;
using SELVOBEX.POS.Persistence.Services;

namespace SELVOBEX.WebManager;

public sealed partial class WebManagerHost
{
    private static async Task GuardRequestAsync(HttpContext context, Func<Task> next, SELVOBEX.POS.Application.Settings.WebManagerOptions options, Func<bool> webEntitled)
    {
        var host = context.Request.Host.Host;
        var allowed = host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
            || System.Net.IPAddress.TryParse(host, out var address) && System.Net.IPAddress.IsLoopback(address)
            || options.Lan && (host.Equals(options.HostName, StringComparison.OrdinalIgnoreCase) || options.RemoteHost is { } remote && host.Equals(remote, StringComparison.OrdinalIgnoreCase));
        if (!allowed) { context.Response.StatusCode = StatusCodes.Status421MisdirectedRequest; return; }
        // The licence is read again on every request, so a lapsed entitlement stops the portal at
        // once rather than at the next restart.
        if (!webEntitled())
        {
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
            await context.Response.WriteAsJsonAsync(new { error = "ميزة الويب غير موجودة في الترخيص / Web is not licensed" }, context.RequestAborted);
            return;
        }
        var headers = context.Response.Headers;
        headers["X-Content-Type-Options"] = "nosniff";
        headers["X-Frame-Options"] = "DENY";
        headers["Referrer-Policy"] = "no-referrer";
        headers["Content-Security-Policy"] = "default-src 'self'; img-src 'self' data: blob:; frame-ancestors 'none'; base-uri 'none'; form-action 'self'";
        if (context.Request.Path.StartsWithSegments("/api")) headers.CacheControl = "no-store";
        await next();
    }

    private static async Task<IResult> SessionAsync(HttpContext context, IAntiforgery anti, ICurrentUser user, PosDbContext db)
    {
        // Storing the tokens sets the antiforgery cookie; the request token goes to the page.
        var tokens = anti.GetAndStoreTokens(context);
        var company = await db.AppSettings.Where(x => x.Key == "Company.Name").Select(x => x.Value).SingleOrDefaultAsync(context.RequestAborted);
        return Results.Json(new
        {
            authenticated = user.UserId.HasValue,
            name = user.DisplayName,
            permissions = user.UserId.HasValue ? user.Permissions.Order(StringComparer.Ordinal).ToArray() : [],
            company,
            csrf = tokens.RequestToken
        });
    }

    /// <summary>Read-write, unpooled context for one write request; the licence reader rides along.</summary>
    private static PosDbContext WriteContext(string databasePath, SELVOBEX.POS.Licensing.Services.ILicenseService? license) =>
        new(new DbContextOptionsBuilder<PosDbContext>().UseSqlite(new SqliteConnectionStringBuilder
        { DataSource = databasePath, Mode = SqliteOpenMode.ReadWrite, Pooling = false, DefaultTimeout = 5, ForeignKeys = true }.ToString()).Options, license);

    /// <summary>
    /// Reads the body as T; null for a body that is not valid JSON. Antiforgery failures return
    /// 400 before the body is read.
    /// </summary>
    private static async Task<(IResult? Refusal, T? Input)> WriteInputAsync<T>(HttpContext context, IAntiforgery anti, ICurrentUser user, params string[] permissions) where T : class
    {
        if (!user.UserId.HasValue) return (Results.StatusCode(StatusCodes.Status401Unauthorized), null);
        try { await anti.ValidateRequestAsync(context); }
        catch (AntiforgeryValidationException) { return (Results.StatusCode(400), null); }
        if (!permissions.All(user.HasPermission)) return (Results.StatusCode(StatusCodes.Status403Forbidden), null);
        try { return (null, await context.Request.ReadFromJsonAsync<T>(context.RequestAborted)); }
        catch (System.Text.Json.JsonException) { return (Results.StatusCode(400), null); }
    }

    /// <summary>Business refusals (settings, negative stock, missing reason) come back as 400 with their message.</summary>
    private static IResult Refused(Exception error) => error switch
    {
        UnauthorizedAccessException => Results.StatusCode(StatusCodes.Status403Forbidden),
        _ => Results.BadRequest(new { error = error.Message })
    };

    private static async Task<IResult> AdjustStockAsync(HttpContext context, IAntiforgery anti, ICurrentUser user, string databasePath, SELVOBEX.POS.Licensing.Services.ILicenseService? license)
    {
        var (refusal, input) = await WriteInputAsync<StockAdjustInput>(context, anti, user, "web.stockAdjust", "products.view");
        if (refusal is not null) return refusal;
        if (input is null || input.ProductId == Guid.Empty || input.Notes is null || input.Notes.Length > 500 || input.NewQuantity is < -999_999_999m or > 999_999_999m)
            return Results.StatusCode(400);
        await using var db = WriteContext(databasePath, license);
        try
        {
            await new ProductService(db, user).AdjustStockFromWebAsync(
                new StockAdjustmentInput(input.ProductId, input.NewQuantity, input.Notes) { WarehouseId = input.WarehouseId }, user.UserId!.Value, context.RequestAborted);
        }
        catch (Exception error) when (error is ArgumentException or InvalidOperationException or UnauthorizedAccessException) { return Refused(error); }
        var quantity = await db.Products.AsNoTracking().Where(x => x.Id == input.ProductId).Select(x => x.CurrentQuantity).SingleAsync(context.RequestAborted);
        return Results.Ok(new { id = input.ProductId, quantity });
    }

    private static async Task<IResult> CreateQuickProductAsync(HttpContext context, IAntiforgery anti, ICurrentUser user, string databasePath, SELVOBEX.POS.Licensing.Services.ILicenseService? license)
    {
        var (refusal, input) = await WriteInputAsync<QuickProductInput>(context, anti, user, "web.productsAdd", "products.manage");
        if (refusal is not null) return refusal;
        if (input is null || string.IsNullOrWhiteSpace(input.NameAr) || input.Barcode is { Length: > 64 }) return Results.StatusCode(400);
        await using var db = WriteContext(databasePath, license);
        try
        {
            // One row through the quick-entry batch: numbering, barcode reservation and the
            // opening stock movement follow the desktop's rules. A typed barcode is kept; none is
            // generated here.
            var added = await new ProductService(db, user).AddQuickBatchAsync(new QuickProductBatch(input.CategoryId, input.UnitId,
                [new QuickProductRow(input.NameAr, input.PurchasePrice ?? 0, input.SalePrice, input.OpeningQuantity, null, string.IsNullOrWhiteSpace(input.Barcode) ? null : input.Barcode)],
                input.IsTaxable, null, AutoBarcode: false), user.UserId!.Value, context.RequestAborted);
            var product = added.Single();
            return Results.Ok(new { id = product.Id, code = product.Number, barcode = product.Barcode, name = product.Name });
        }
        catch (Exception error) when (error is ArgumentException or InvalidOperationException or UnauthorizedAccessException) { return Refused(error); }
    }
}
