/*
 * Tracks open table orders by table name: listing, reading, saving lines with a kitchen ticket,
 * moving an order to another table, marking it paid against a sales invoice, or cancelling it with
 * a reason.
 */
namespace SELVOBEX.POS.Application.Sales;

public interface ITableOrderService
{
    Task<IReadOnlyList<TableOrderView>> OpenAsync(CancellationToken ct = default);
    Task<TableOrderView> GetAsync(string table, CancellationToken ct = default);

    /// <summary>
    /// Save returns the order and a kitchen ticket together as a tuple, and the caller passes the
    /// total next to the lines.
    /// </summary>
    Task<(TableOrderView Order, KitchenTicket Ticket)> SaveAsync(string table, int guests,
        IReadOnlyList<TableOrderLine> lines, decimal total, string notes, Guid actor,
        CancellationToken ct = default);

    Task MoveAsync(string from, string to, Guid actor, CancellationToken ct = default);
    Task MarkPaidAsync(string table, Guid salesInvoiceId, Guid actor, CancellationToken ct = default);
    Task CancelAsync(string table, string reason, Guid actor, CancellationToken ct = default);
}
