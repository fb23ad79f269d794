/*
 * Checks that enabled web and cashier listener ports do not clash across every active company that
 * shares one company catalog. ReadAsync opens each company's settings database read-only and turns
 * its stored web and cashier configurations into one binding per listening port. ValidateWebAsync
 * and ValidateCashierPortAsync drop the caller's own current binding for the service being
 * changed, then pass the rest to Validate, which throws on the first overlap. Callers can hold the
 * lock from LockConfigurationAsync so that reading, checking and saving ports do not interleave
 * across processes.
 */
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using SELVOBEX.POS.Application.Identity;
using SELVOBEX.POS.Application.Settings;
using SELVOBEX.POS.Licensing.Companies;
using SELVOBEX.POS.Persistence.Services;

namespace SELVOBEX.WebManager;

/// <summary>
/// One listening port claimed by one service of one company, so a LAN web listener yields two
/// records.
/// </summary>
public sealed record NetworkPortBinding(string Database, string Company, string Service, int Port);

public static class NetworkPortPolicy {
    public const string Web = "web";
    public const string Cashier = "cashier";

    public static int DefaultWebPort(int slot) { return Default(slot, 5784); }
    public static int DefaultCashierPort(int slot) { return Default(slot, 5795); }
    /// <summary>
    /// Ports step by 4 per slot, from slot 1 to slot 50. For example, web slot 3 is 5784 + 2 * 4 =
    /// 5792, and cashier slot 1 is 5795.
    /// </summary>
    private static int Default(int slot, int first) { if (slot < 1 || slot > 50) throw new ArgumentOutOfRangeException("slot"); return first + (slot - 1) * 4; }
    /// <summary>
    /// For a database inside a folder named data, such as ...\Acme\data\smcopos.db, the root is
    /// ...\Acme. Otherwise the root is the database's own folder.
    /// </summary>
    public static string CompanyRoot(string database) { var parent = Directory.GetParent(Path.GetFullPath(database)) ?? throw new ArgumentException("Invalid database path"); return parent.Name.Equals("data", StringComparison.OrdinalIgnoreCase) ? parent.Parent!.FullName : parent.FullName; }
    /// <summary>
    /// The lock file sits in the catalog's metadata folder, so every company in the catalog shares
    /// it. Dispose the returned handle to release it.
    /// </summary>
    public static async Task<IDisposable> LockConfigurationAsync(string database, CancellationToken ct = default) { var profiles = new CompanyCatalog(CompanyLocation.Resolve(CompanyRoot(database)).Root).MetadataRoot; Directory.CreateDirectory(profiles); return await CrossProcessLock.AcquireAsync(Path.Combine(profiles, "network-ports.lock"), ct); }

    public static async Task ValidateWebAsync(string database, WebManagerOptions options, CancellationToken ct = default) {
        options.Validate(); if (!options.Enabled) return;
        // Drops only this database's existing web bindings, so re-saving the same port does not
        // clash with itself, while its own cashier port still counts.
        var configured = (await ReadAsync(database, ct)).Where(x => !Same(x.Database, database) || x.Service != Web).ToArray();
        // LAN mode also claims Port + 1.
        Validate(configured, database, Web, options.Lan ? [options.Port, options.Port + 1] : [options.Port]);
    }
    public static async Task ValidateCashierAsync(string database, CentralCashierOptions options, CancellationToken ct = default) { options.Validate(); await ValidateCashierPortAsync(database, options.Enabled, options.Port, ct); }
    public static async Task ValidateCashierPortAsync(string database, bool enabled, int port, CancellationToken ct = default) {
        // The port range is checked even when the service is disabled; only the clash check is
        // skipped.
        if (port is < 1024 or > 65535) throw new ArgumentException("Invalid cashier port"); if (!enabled) return;
        var configured = (await ReadAsync(database, ct)).Where(x => !Same(x.Database, database) || x.Service != Cashier).ToArray();
        Validate(configured, database, Cashier, [port]);
    }
    public static void Validate(IEnumerable<NetworkPortBinding> existing, string database, string service, IReadOnlyList<int> ports) {
        // Empty, duplicate or out-of-range requested ports are rejected before any clash is
        // checked.
        if (ports.Count == 0 || ports.Distinct().Count() != ports.Count || ports.Any(x => x is < 1024 or > 65535)) throw new ArgumentException("Invalid listener ports");
        var conflict = existing.FirstOrDefault(x => ports.Contains(x.Port));
        if (conflict != null) throw new InvalidOperationException($"المنفذ {conflict.Port} محجوز لخدمة {(conflict.Service == Web ? "الويب" : "الكاشيرات")} في «{conflict.Company}»؛ اختر منفذًا آخر. / Port {conflict.Port} is reserved by {conflict.Service} for {conflict.Company}; choose a different port.");
    }
    public static async Task<IReadOnlyList<NetworkPortBinding>> ReadAsync(string database, CancellationToken ct = default) {
        database = Path.GetFullPath(database); var catalog = new CompanyCatalog(CompanyLocation.Resolve(CompanyRoot(database)).Root);
        // Only initialized, non-archived companies count, and each database is assumed to be
        // data/smcopos.db under the company root.
        var entries = catalog.Read().Where(x => x.Initialized && !x.Archived).Select(x => (Database: Path.Combine(catalog.Root(x), "data", "smcopos.db"), x.Name)).ToList();
        // Adds the caller's database when the catalog does not list it, so its other service is
        // still seen.
        if (!entries.Any(x => Same(x.Database, database))) entries.Add((database, "المنشأة الحالية / Current company"));
        var bindings = new List<NetworkPortBinding>();
        foreach (var entry in entries) {
            // Companies whose database file does not exist yet claim no ports.
            if (!File.Exists(entry.Database)) continue;
            // Opens read-only without pooling, so no file handle stays open, with a 5-second busy
            // timeout.
            await using var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = entry.Database, Mode = SqliteOpenMode.ReadOnly, Pooling = false, DefaultTimeout = 5 }.ToString());
            await connection.OpenAsync(ct); await using var command = connection.CreateCommand(); command.CommandText = "SELECT Key,Value FROM AppSettings WHERE Key IN ('Web.Configuration','Central.Configuration','Company.Name')";
            var values = new Dictionary<string, string?>(StringComparer.Ordinal); await using var reader = await command.ExecuteReaderAsync(ct); while (await reader.ReadAsync(ct)) values.Add(reader.GetString(0), reader.GetString(1));
            // A stored Company.Name overrides the catalog name in conflict messages.
            var company = values.GetValueOrDefault("Company.Name") ?? entry.Name;
            // JSON that deserializes to null, or stored options that fail Validate, throw and
            // abort the whole read.
            if (values.TryGetValue("Web.Configuration", out var web)) { var options = JsonSerializer.Deserialize<WebManagerOptions>(web!) ?? throw new InvalidDataException("Invalid web configuration"); if (options.Enabled) { options.Validate(); bindings.Add(new NetworkPortBinding(entry.Database, company, Web, options.Port)); if (options.Lan) bindings.Add(new NetworkPortBinding(entry.Database, company, Web, options.Port + 1)); } }
            if (values.TryGetValue("Central.Configuration", out var central)) { var options = JsonSerializer.Deserialize<CentralCashierOptions>(central!) ?? throw new InvalidDataException("Invalid cashier configuration"); if (options.Enabled) { options.Validate(); bindings.Add(new NetworkPortBinding(entry.Database, company, Cashier, options.Port)); } }
        }
        return bindings;
    }
    private static bool Same(string a, string b) { return Path.GetFullPath(a).Equals(Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase); }
}
