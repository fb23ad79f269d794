/*
 * Carries a receipt template from the primary terminal to a secondary one through the shared
 * settings store. The primary lists eligible terminals with CompanionsAsync and writes a stamped
 * JSON Suggestion under that terminal's key with SendAsync. The secondary later calls ApplyAsync,
 * which parses the same key, rewrites its cashier printer route and records the stamp under
 * AppliedSetting. Parse guards every read, so a malformed value reads as no suggestion.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Identity;
using SELVOBEX.POS.Application.Settings;
using SELVOBEX.POS.Persistence;
using SELVOBEX.POS.Persistence.Services;

namespace SELVOBEX.POS.Desktop;

/// <summary>
/// A printing template suggested by the primary terminal to a secondary one,
/// stored as an ordinary setting.
/// </summary>
/// <remarks>
/// <see cref="Suggestion.Stamp"/> makes the delivery unique: the same
/// suggestion is applied once, and sending it again is recognized instead of
/// silently overriding a template the cashier changed by hand afterwards.
/// </remarks>
internal static class TerminalDesigns
{
    internal const string Prefix = "Print.TerminalDesign.";
    internal const string AppliedSetting = "Print.TerminalDesignApplied";

    /// <summary>
    /// One key per terminal, with the id written as 32 hex digits without hyphens.
    /// </summary>
    internal static string Key(Guid terminal) => Prefix + terminal.ToString("N");

    internal sealed record Suggestion(string Template, string Stamp, string SentBy = "");

    /// <summary>Validates a stored suggestion; malformed or hostile content yields nothing.</summary>
    internal static Suggestion? Parse(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        Suggestion? value;
        // Only JsonException is caught; a JSON null yields a null value, which the length check
        // below also rejects.
        try { value = JsonSerializer.Deserialize<Suggestion>(raw); }
        catch (JsonException) { return null; }
        // Template codes are short fixed identifiers; anything else is refused.
        return value is { Template.Length: > 0 and <= 80, Stamp.Length: > 0 and <= 64 } ? value : null;
    }

    /// <summary>Paired secondary terminals — the only rows a suggestion may name.</summary>
    internal static async Task<IReadOnlyList<TerminalOption>> CompanionsAsync()
    {
        // A remote client gets an empty list and needs no permission check.
        if (CentralClientRuntime.IsRemote) return Array.Empty<TerminalOption>();
        if (!AppServices.Get<ICurrentUser>().HasPermission("settings.manage")) throw new UnauthorizedAccessException(UiLanguage.T("يحتاج صلاحية الإعدادات", "Settings permission required"));
        // The gate serializes use of the database at this path; it is released in finally, also
        // when the query throws.
        var gate = CentralDatabaseGate.For(AppPaths.Database(AppPaths.Root));
        await gate.WaitAsync();
        try
        {
            // A fresh scope gives its own PosDbContext, disposed once the list is built.
            using var scope = AppServices.Provider.CreateScope();
            var workstations = new WorkstationAdministration(scope.ServiceProvider.GetRequiredService<PosDbContext>(), AppServices.Get<SELVOBEX.POS.Licensing.Services.ILicenseService>());
            return (await workstations.TerminalsAsync()).Where(x => x.IsActive && !x.IsPrimary).ToList();
        }
        finally { gate.Release(); }
    }

    /// <summary>The template recorded here by the primary, when one was sent.</summary>
    internal static async Task<string?> SuggestedAsync(IApplicationSettingsService settings, Guid terminal)
        => Parse(await settings.GetAsync(Key(terminal)))?.Template;

    /// <summary>Records a suggestion for one terminal — a stamped, fully attributed setting.</summary>
    internal static Task SendAsync(IApplicationSettingsService settings, Guid terminal, string template, Guid user)
        => settings.SetAsync(Key(terminal), JsonSerializer.Serialize(
            new Suggestion(template, Guid.NewGuid().ToString("N"), user.ToString("N"))), user);

    /// <summary>
    /// Applies a fresh suggestion once: switches this terminal's cashier printer
    /// template (and, where needed, its paper) and returns the template it
    /// adopted, or null when there is nothing to apply.
    /// </summary>
    internal static async Task<string?> ApplyAsync(IApplicationSettingsService settings)
    {
        // Only a terminal with a central client profile and CentralLocalSettings applies
        // suggestions; anywhere else this returns null.
        if (CentralClientRuntime.Profile is not { } profile || settings is not CentralLocalSettings local) return null;
        var raw = await settings.GetAsync(Key(profile.TerminalId));
        var suggestion = Parse(raw);
        // A stamp equal to the one last applied means this delivery was already handled; each new
        // send carries a fresh Guid stamp and passes.
        if (suggestion is null || await settings.GetAsync(AppliedSetting) == suggestion.Stamp) return null;

        // Refreshed first so the lookups below see the current designs.
        await ReceiptDesigns.RefreshAsync(settings);
        // A design applies only once it is present here as a sale design; the
        // stamp is not latched, so the same delivery is retried later.
        var design = ReceiptDesigns.Find(suggestion.Template);
        if (ReceiptDesigns.IsDesign(suggestion.Template) && (design is null || design.DocumentKind != "SALE")) return null;
        // An unknown template code is acknowledged without effect.
        if (!ReceiptDesigns.IsDesign(suggestion.Template) && ReceiptTemplates.All.All(x => x.Code != suggestion.Template))
        {
            // Latching the stamp stops later calls from re-checking this delivery.
            local.SetFromPrimary(AppliedSetting, suggestion.Stamp);
            return null;
        }

        var routes = await PrinterRoutes.LoadAsync(settings);
        // FindIndex gives -1 when no route has the cashier role.
        var index = routes.FindIndex(x => x.Role == "cashier");
        // Without a cashier route, or for an A4 template on a network or raw
        // cashier printer, the stamp latches without effect.
        var paperless = ReceiptDesigns.IsA4(suggestion.Template);
        if (index < 0 || (paperless && routes[index].Connection is ("network" or "raw")))
        {
            local.SetFromPrimary(AppliedSetting, suggestion.Stamp);
            return null;
        }
        var route = routes[index];
        // The with-expression copies the route and keeps its other fields. Example: a non-A4
        // template on a route with A4 paper takes the FREE design's Roll, or 80mm otherwise; a
        // route on 80mm keeps 80mm.
        routes[index] = route with
        {
            // An A4 template prints on A4; otherwise a route still on A4 takes
            // the free design's roll, or the standard 80mm.
            Template = suggestion.Template, Paper = paperless ? "A4" : route.Paper == "A4" ? design is { Mode: "FREE" } ? design.Roll : "80mm" : route.Paper
        };
        // Routes are written before the stamp, so if writing them throws, the stamp stays unset
        // and the suggestion is retried.
        local.SetFromPrimary("Print.Routes", JsonSerializer.Serialize(routes));
        local.SetFromPrimary(AppliedSetting, suggestion.Stamp);
        return suggestion.Template;
    }
}
