/*
 * Names the steps RunCoreAsync runs and the public entry points of the data check. Each step hands
 * the shared Collector to the piece that holds its rules: parties go to the control-account
 * comparison, sales to the invoice totals, purchases to the purchase recomputation, stock to the
 * two stock passes and fiscal to the tax-document passes. RunAsync audits a copy of the database
 * file, or the data behind a given context, for one actor.
 */
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Reports;

namespace SELVOBEX.POS.Persistence.Services;

public sealed partial class ConsistencyAuditService
{
    /// <summary>Audits a read-only in-memory copy of the database file at the given path.</summary>
    public static Task<ConsistencyReport> RunAsync(string databasePath, Guid actorId, CancellationToken ct = default) =>
        ExecuteAsync(databasePath, actorId, ct);

    /// <summary>
    /// Audits the database behind an open context: a SQLite file is copied first so the checks
    /// read one consistent state; any other provider is checked in place.
    /// </summary>
    public static async Task<ConsistencyReport> RunAsync(PosDbContext context, Guid actorId, CancellationToken ct = default)
    {
        var source = context.Database.GetDbConnection().DataSource;
        if (context.Database.IsSqlite() && !string.IsNullOrWhiteSpace(source) && source != ":memory:" && File.Exists(source))
            return await ExecuteAsync(source, actorId, ct).ConfigureAwait(false);
        return await new ConsistencyAuditService(context).RunCoreAsync(actorId, ct).ConfigureAwait(false);
    }

    /// <summary>Customer and supplier balances against their control accounts, and stock value.</summary>
    private Task PartiesAsync(Collector result, CancellationToken ct) => Add(result, ct);

    private Task SalesAsync(Collector result, CancellationToken ct) => CheckSalesInvoiceTotals(ct, result);

    private Task PurchasesAsync(Collector result, CancellationToken ct) => AuditPurchases(result, ct);

    private Task StockAsync(Collector result, CancellationToken ct) => AuditStockAsync(result, ct);

    private Task FiscalAsync(Collector result, DateTime now, CancellationToken ct) => FiscalAndPending(result, now, ct);

    /// <summary>
    /// Compares the parties' movement since opening with the signed balance of the control account
    /// numbered <paramref name="account"/>, as CheckControlAccountAsync does.
    /// </summary>
    private Task CompareWithAccount(Collector result, string code, string title, string rule, string account,
        decimal sign, IReadOnlyList<(decimal Current, decimal Opening)> parties, CancellationToken ct) =>
        CheckControlAccountAsync(result, code, title, rule, account, sign, parties, ct);
}

/// <summary>One warehouse's balance of a product, named for the stock-audit detail lines.</summary>
internal sealed record BalanceDetails(string Name, string? EnName, string? Code, decimal Quantity);
