/*
 * Read-only records for an open table order and for the kitchen's share of it. The kitchen ticket
 * carries only the table name and the lines, so totals, notes, who opened the table and request
 * IDs never reach the kitchen.
 */
using SELVOBEX.POS.Domain.Catalog;
using SELVOBEX.POS.Domain.Sales;

namespace SELVOBEX.POS.Application.Sales;

/// <summary>
/// A live, still-open table order: a read projection of the store's data, with who
/// opened the table and the most recent request that changed it.
///
/// <para><b>Equality is structural.</b> Two views of an order that has not changed
/// compare equal, so a screen that gets an equal view back has nothing to redraw.</para>
/// </summary>
public sealed record TableOrderView(
    Guid Id,
    string Table,
    int Guests,
    IReadOnlyList<TableOrderLine> Lines,
    decimal Total,
    string Notes,
    DateTime OpenedAtUtc,
    DateTime? UpdatedAtUtc,
    string OpenedBy,
    Guid RequestId);

/// <summary>
/// What the kitchen needs: the table and its lines. No money and no discounts.
/// </summary>
public sealed record KitchenTicket(string Table, IReadOnlyList<TableOrderLine> Lines)
{
    /// <summary>
    /// True when the ticket has no lines; Lines must not be null, or reading Count throws.
    /// </summary>
    public bool IsEmpty => Lines.Count == 0;
}
