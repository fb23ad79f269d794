/*
 * Tracks an open restaurant table: its guests, its lines and the lines already sent, both as JSON
 * arrays, and its total and status. It also holds an optional link to the resulting invoice, plus
 * the closing time and reason.
 */
using SELVOBEX.POS.Domain.Common;

namespace SELVOBEX.POS.Domain.Sales;

public sealed class TableOrder : AuditableEntity
{
    public string Table { get; set; } = string.Empty;
    public int Guests { get; set; }
    public string LinesJson { get; set; } = "[]";
    public string SentJson { get; set; } = "[]";
    public decimal Total { get; set; }
    public string? Notes { get; set; }
    public TableOrderStatus Status { get; set; }
    public Guid? SalesInvoiceId { get; set; }
    /// <summary>
    /// Gets a fresh Guid for each new object unless one is set.
    /// </summary>
    public Guid RequestId { get; set; } = Guid.NewGuid();
    public DateTime? ClosedAtUtc { get; set; }
    public string? CloseReason { get; set; }
}
