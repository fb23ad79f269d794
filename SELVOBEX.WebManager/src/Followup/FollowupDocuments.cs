/*
 * Lists the documents a follow-up user may open and renders one of them as a plain response
 * object. IndexAsync starts from the ledger report rows the user can already see, then adds
 * purchases, purchase return records and issued purchase return revisions whose numbers match
 * those rows. ReadAsync takes a queued job and checks that it belongs to the calling actor and
 * that the actor holds the view right for the document's kind. It then loads the document
 * according to that kind and maps either a DocumentDetails snapshot or a SaleReceipt into the same
 * response shape. Serial numbers are included only when the actor holds the serial view right.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Finance;
using SELVOBEX.POS.Application.Reports;
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Domain.Catalog;
using SELVOBEX.POS.Domain.Finance;
using SELVOBEX.POS.Domain.Purchases;
using SELVOBEX.POS.Domain.Sales;
using SELVOBEX.POS.Persistence;
using SELVOBEX.POS.Persistence.Services;

namespace SELVOBEX.WebManager.Followup;

public static class FollowupDocuments
{
    /// <summary>
    /// The dictionary indexer throws KeyNotFoundException when reports has no ledger entry, and the
    /// ledger build does not receive ct.
    /// </summary>
    public static async Task<IReadOnlyList<FollowupDocumentReference>> IndexAsync(
        PosDbContext db,
        FollowupPrincipal user,
        IReadOnlyDictionary<string, FollowupReportDefinition> reports,
        CancellationToken ct)
    {
        var rows = await reports[ReportCatalog.LedgerId].BuildAsync(db, user);
        // Only ledger rows that carry a document id and one of the three sales kinds are kept; ids
        // use format "N" (32 hex digits, no hyphens), the format ReadAsync parses back.
        var list = rows
            .Where(x => x.DocumentId is not null
                && x.DocumentKind is "Invoice" or "CreditNote" or "DebitNote")
            .Select(x => new FollowupDocumentReference(
                x.DocumentKind,
                x.DocumentId!.Value.ToString("N"),
                x.Number))
            .ToList();

        // The other sources are matched by number alone, so any active purchase or return that
        // shares a number with a ledger row is added.
        var numbers = list.Select(x => x.Number).Distinct().ToArray();
        var purchases = await db.PurchaseInvoices.AsNoTracking()
            .Where(x => !x.IsDeleted && numbers.Contains(x.InvoiceNumber))
            .Select(x => new { x.Id, x.InvoiceNumber })
            .ToListAsync(ct);
        list.AddRange(purchases.Select(x => new FollowupDocumentReference(
            "Purchase", x.Id.ToString("N"), x.InvoiceNumber)));

        var returns = await db.PurchaseReturnRecords.AsNoTracking()
            .Where(x => numbers.Contains(x.Number))
            .Select(x => new { Id = x.Id, Number = x.Number })
            .ToListAsync(ct);
        list.AddRange(returns.Select(x => new FollowupDocumentReference(
            "PurchaseReturn", x.Id.ToString("N"), x.Number)));

        // Several revisions of the same document collapse to one entry through Distinct on
        // DocumentId and Number.
        var issued = await db.DocumentRevisions.AsNoTracking()
            .Where(x => x.Purchase && x.IsReturn
                && numbers.Contains(x.Number))
            .Select(x => new { Id = x.DocumentId, Number = x.Number })
            .Distinct()
            .ToListAsync(ct);
        list.AddRange(issued.Select(x => new FollowupDocumentReference(
            "PurchaseReturn", x.Id.ToString("N"), x.Number)));
        // Entries are not deduplicated across sources, so the same number can appear under more
        // than one kind.
        return list;
    }

    public static async Task<object> ReadAsync(PosDbContext db, Guid company,
        FollowupJob job, FollowupPrincipal actor, CancellationToken ct)
    {
        // The job must be a document job owned by this user with the same stamp, and this is
        // checked before any parameter is read.
        if (job.Kind != "document" || job.UserId != actor.UserId || job.Stamp != actor.Stamp)
            throw new UnauthorizedAccessException();
        // GetProperty throws when a key is missing, and ParseExact throws unless the id is exactly
        // 32 hex digits.
        using var request = JsonDocument.Parse(job.Parameters);
        var kind = request.RootElement.GetProperty("documentKind").GetString()!;
        var id = Guid.ParseExact(request.RootElement.GetProperty("documentId").GetString()!, "N");
        // Kinds beginning with "Purchase" require purchases.view and all others require
        // sales.history.view. An unknown kind still needs one of these rights before the switch
        // rejects it.
        if (!actor.Rights.Contains(kind.StartsWith("Purchase", StringComparison.Ordinal)
            ? "purchases.view" : "sales.history.view"))
            throw new UnauthorizedAccessException();
        var serial = actor.Rights.Contains("products.serial.view");
        // Each case sets either snapshot or receipt, and the code after the switch picks the
        // output shape by whether snapshot is set.
        DocumentDetails? snapshot = null;
        SaleReceipt? receipt = null;
        var service = new DocumentService(db, new Reader(actor), null);
        switch (kind)
        {
            case "Invoice":
                snapshot = await service.GetAsync(false, id);
                break;
            case "CreditNote":
                receipt = await new CreditNoteService(db, null, null, null).GetReceiptAsync(id, ct);
                break;
            case "DebitNote":
            {
                var note = await db.SalesDebitNotes.SingleOrDefaultAsync(x => x.Id == id, ct)
                    ?? throw new InvalidDataException("Document missing");
                receipt = JsonSerializer.Deserialize<SaleReceipt>(note.ReceiptJson)
                    ?? throw new InvalidDataException("Invalid issued snapshot");
                break;
            }
            case "Purchase":
            {
                // The earliest purchase revision, with Id breaking ties on CreatedAtUtc, supplies
                // the issued BeforeJson. When no revision exists, the current document is read
                // instead.
                var issued = await db.DocumentRevisions
                    .Where(x => x.Purchase && x.DocumentId == id)
                    .OrderBy(x => x.CreatedAtUtc).ThenBy(x => x.Id)
                    .FirstOrDefaultAsync(ct);
                snapshot = issued is null
                    ? await service.GetAsync(true, id)
                    : JsonSerializer.Deserialize<DocumentDetails>(issued.BeforeJson)
                        ?? throw new InvalidDataException("Invalid issued snapshot");
                break;
            }
            case "PurchaseReturn":
            {
                // A stored return record wins. Otherwise id is taken as a revision Id, all returns
                // of that revision's document are loaded, and Single throws unless exactly one of
                // them has this id.
                var record = await db.PurchaseReturnRecords.SingleOrDefaultAsync(x => x.Id == id, ct);
                if (record is not null)
                {
                    snapshot = JsonSerializer.Deserialize<DocumentDetails>(record.ReceiptJson)
                        ?? throw new InvalidDataException("Invalid return snapshot");
                    break;
                }
                var issued = await db.DocumentRevisions
                    .SingleOrDefaultAsync(x => x.Id == id && x.Purchase && x.IsReturn, ct)
                    ?? throw new InvalidDataException("Return missing");
                var result = await service.GetPurchaseReturnsAsync(issued.DocumentId);
                snapshot = result.Single(x => x.Id == id).Receipt;
                break;
            }
            default: throw new InvalidDataException("Unsupported document kind");
        }
        if (snapshot is not null)
        {
            // Stored serial numbers are read per line only for invoices, and every other kind gets
            // an empty map.
            var serials = kind == "Invoice" && serial
                ? await db.SalesInvoiceLines.Where(x => x.SalesInvoiceId == id)
                    .ToDictionaryAsync(x => x.Id, x => x.SerialNumbersJson, ct)
                : new Dictionary<Guid, string>();
            // A line whose Id is in serials gets SerialNumber.Read of the stored text, any other
            // line keeps its snapshot serials, and every line gets null when serial is false.
            var lines = snapshot.Lines.Select(x => new FollowupDocumentLine(
                x.Name, x.Quantity, x.UnitSnapshot?.Name, x.Price, x.Discount, x.Tax, x.Total,
                serial
                    ? serials.TryGetValue(x.Id, out var raw) ? SerialNumber.Read(raw) : x.SerialNumbers
                    : null)).ToArray();
            return new
            {
                schemaVersion = 1,
                companyId = company.ToString("N"),
                kind,
                number = snapshot.Header.Number,
                date = DateTime.SpecifyKind(snapshot.Header.Date, DateTimeKind.Utc),
                party = snapshot.Header.Party,
                total = snapshot.Header.Total,
                paid = snapshot.Header.Paid,
                due = snapshot.Header.Due,
                notes = snapshot.InternalMemo ?? snapshot.Notes,
                lines
            };
        }
        // Only the credit and debit note cases reach this point, and this shape has no paid or due
        // fields. The unit name falls back to UnitCode.
        return new
        {
            schemaVersion = 1,
            companyId = company.ToString("N"),
            kind,
            number = receipt!.InvoiceNumber,
            date = DateTime.SpecifyKind(receipt.InvoiceDateUtc, DateTimeKind.Utc),
            party = receipt.CustomerName,
            total = receipt.GrandTotal,
            notes = receipt.Notes,
            lines = receipt.Lines.Select(x => new FollowupDocumentLine(
                x.ProductName, x.Quantity, x.UnitSnapshot?.Name ?? x.UnitCode,
                x.UnitPrice, x.Discount, x.Tax, x.Total,
                serial ? x.SerialNumbers : null)).ToArray()
        };
    }
    /// <summary>
    /// Exposes the actor as an ICurrentUser for DocumentService. UserId is parsed on every read and
    /// throws if it is not a GUID, and SignIn and SignOut always throw.
    /// </summary>
    private sealed class Reader(FollowupPrincipal principal) : ICurrentUser {
        public Guid? UserId => Guid.Parse(principal.UserId);
        public string? DisplayName => null;
        public IReadOnlySet<string> Permissions { get; } = principal.Rights.ToHashSet();
        public bool HasPermission(string permission) => Permissions.Contains(permission);
        public void SignIn(Guid id, string name, IEnumerable<string> permissions) => throw new NotSupportedException();
        public void SignOut() => throw new NotSupportedException();
    }
}
