/*
 * Keeps the warranty catalogue, which warranties each item may carry, and the warranty recorded
 * against each sold line, all through one PosDbContext. Templates are saved first and then linked
 * to items by SetOptionsAsync. ChooseAsync turns a sale line's choice into WarrantyGrant rows, and
 * CopyFrom fills them from the template and the sale day. ActivateAsync later sets the dates of a
 * grant whose warranty starts on activation. LookupAsync and InvoiceLinesAsync read only from
 * those grants, the invoice lines and the credit-note lines, so what they show stays fixed even if
 * a template is edited later.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Catalog;
using SELVOBEX.POS.Application.Reports;
using SELVOBEX.POS.Domain.Catalog;
using SELVOBEX.POS.Domain.Common;
using SELVOBEX.POS.Domain.Partners;

namespace SELVOBEX.POS.Persistence.Services;

/// <summary>The warranty catalogue, the item's allowed warranties, and the warranty attached to a sale line.</summary>
public sealed class WarrantyService(PosDbContext db, ICurrentUser user) : IWarrantyService
{
    /// <summary>The warranty kinds a template may have.</summary>
    internal static readonly string[] Kinds = ["AGENT", "SHOP", "USED", "OTHER"];

    /// <summary>
    /// Maps an entity to its view in memory, which is why the callers below apply it only after
    /// ToListAsync has materialised the rows.
    /// </summary>
    private static WarrantyTemplateView View(WarrantyTemplate x)
        => new(x.Id, x.Name, x.NameEn, x.Kind, x.Provider, x.Months, x.Start, x.ClaimMethod,
            x.Terms, x.ShowOnInvoice, x.IsActive);

    /// <summary>
    /// With includeInactive false only active templates come back; either way they are sorted by
    /// name.
    /// </summary>
    public async Task<IReadOnlyList<WarrantyTemplateView>> TemplatesAsync(bool includeInactive, CancellationToken ct = default)
        => (await db.WarrantyTemplates.AsNoTracking()
                .Where(x => includeInactive || x.IsActive)
                .OrderBy(x => x.Name)
                .ToListAsync(ct))
            .Select(View).ToList();

    /// <summary>
    /// Returns the Id of the template it created or updated.
    /// </summary>
    public async Task<Guid> SaveTemplateAsync(WarrantyTemplateInput input, Guid actor, CancellationToken ct = default)
    {
        // When the actor lacks settings.manage, the products.manage requirement is checked
        // instead.
        if (!await PermissionQueries.HasPermissionAsync(db, actor, "settings.manage", ct))
            await PermissionQueries.RequirePermissionAsync(db, actor, "products.manage", ct);

        // Cut trims the name and shortens it to 120 characters, and a blank name becomes null and
        // is refused here.
        var name = Cut(input.Name, 120) ?? throw new ArgumentException("اسم القالب مطلوب. / The template name is required.");
        // Allows one month up to 120 months; 0 or 121 throws.
        if (input.Months is < 1 or > 120)
            throw new ArgumentException("مدة الضمان من 1 إلى 120 شهرًا. / A warranty is 1 to 120 months.");
        // Kind must be one of the exact, case-sensitive strings in Kinds.
        if (!Kinds.Contains(input.Kind))
            throw new ArgumentException("نوع ضمان غير معروف. / Unknown warranty kind.");
        // Runs on the trimmed, cut name. For a new template input.Id is null, so x.Id != null
        // holds for every row and any existing template with that name blocks it; on an update,
        // the template's own row is left out.
        if (await db.WarrantyTemplates.AnyAsync(x => x.Id != input.Id && x.Name == name, ct))
            throw new ArgumentException("يوجد قالب بنفس الاسم. / A template already has this name.");

        WarrantyTemplate template;
        // An Id that is given must exist, or the save throws rather than creating a new template.
        if (input.Id is { } id)
        {
            template = await db.WarrantyTemplates.SingleOrDefaultAsync(x => x.Id == id, ct)
                       ?? throw new ArgumentException("القالب غير موجود. / Template not found.");
            template.UpdatedById = actor; // a changed template never changes past warranties
        }
        else
        {
            template = new WarrantyTemplate { CreatedById = actor };
            db.WarrantyTemplates.Add(template);
        }

        // Every field is overwritten on each save, and blank optional texts are stored as null.
        template.Name = name;
        template.NameEn = Cut(input.NameEn, 120);
        template.Kind = input.Kind;
        template.Provider = Cut(input.Provider, 160);
        template.Months = input.Months;
        template.Start = input.Start;
        template.ClaimMethod = Cut(input.ClaimMethod, 400);
        template.Terms = Cut(input.Terms, 1000);
        template.ShowOnInvoice = input.ShowOnInvoice;
        template.IsActive = input.IsActive;

        await db.SaveChangesAsync(ct);
        return template.Id;
    }

    /// <summary>
    /// Only links to active templates are returned. The ordering runs in memory: the default comes
    /// first, then shorter warranties, so a default 24-month and a 12-month option list as 24 then
    /// 12.
    /// </summary>
    public async Task<IReadOnlyList<ProductWarrantyChoice>> OptionsAsync(Guid productId, CancellationToken ct = default)
        => (await db.ProductWarrantyOptions.AsNoTracking()
                .Join(db.WarrantyTemplates.AsNoTracking(), o => o.TemplateId, t => t.Id,
                      (o, t) => new { o, t })
                .Where(x => x.o.ProductId == productId && x.t.IsActive)
                .Select(x => new { x.o.IsDefault, Template = x.t })
                .ToListAsync(ct))
            .OrderByDescending(x => x.IsDefault).ThenBy(x => x.Template.Months)
            .Select(x => new ProductWarrantyChoice(View(x.Template), x.IsDefault))
            .ToList();

    /// <summary>
    /// Replaces the item's whole set of allowed warranties with allowed, plus defaultTemplate.
    /// </summary>
    public async Task SetOptionsAsync(Guid productId, IReadOnlyList<Guid> allowed, Guid? defaultTemplate, Guid actor,
        CancellationToken ct = default)
    {
        await PermissionQueries.RequirePermissionAsync(db, actor, "products.manage", ct);

        // A soft-deleted item counts as missing.
        if (!await db.Products.AnyAsync(x => x.Id == productId && !x.IsDeleted, ct))
            throw new ArgumentException("الصنف غير موجود. / Item not found.");

        // the default is always one of the allowed warranties
        var ids = allowed.Distinct().ToList();
        if (defaultTemplate is { } d && !ids.Contains(d))
            ids.Add(d);

        // ids holds no duplicates, so every id must match one active template. For example, ids
        // {A, B} with B inactive counts 1, not 2, and throws before anything changes.
        if (await db.WarrantyTemplates.CountAsync(x => ids.Contains(x.Id) && x.IsActive, ct) != ids.Count)
            throw new ArgumentException("قالب ضمان غير موجود أو موقوف. / A warranty template is missing or inactive.");

        var existing = await db.ProductWarrantyOptions.Where(x => x.ProductId == productId).ToListAsync(ct);
        // Links outside the new set are deleted, so an empty list with no default clears every
        // option of the item.
        db.ProductWarrantyOptions.RemoveRange(existing.Where(x => !ids.Contains(x.TemplateId)));
        foreach (var id in ids)
        {
            var link = existing.FirstOrDefault(x => x.TemplateId == id);
            if (link is null)
            {
                link = new ProductWarrantyOption { ProductId = productId, TemplateId = id, CreatedById = actor };
                db.ProductWarrantyOptions.Add(link);
            }
            // Every kept link has its flag reset, so at most one default remains, and none when
            // defaultTemplate is null.
            link.IsDefault = id == defaultTemplate;
        }

        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Each choice applies to every line of the invoice for its product, or only to the devices
    /// named in its serials.
    /// </summary>
    public async Task ChooseAsync(Guid invoiceId, IReadOnlyList<WarrantySaleChoice> choices, Guid actor,
        CancellationToken ct = default)
    {
        await PermissionQueries.RequirePermissionAsync(db, actor, "sales.create", ct);

        // An empty list returns before the invoice or its time window is checked.
        if (choices.Count == 0)
            return;

        // only the person who made the sale, and only while it is fresh: a third party
        // taking the warranty over afterwards is refused outright
        var invoice = await db.SalesInvoices.AsNoTracking()
                          .Where(x => x.Id == invoiceId)
                          .Select(x => new { x.InvoiceDateUtc, x.CreatedById })
                          .SingleOrDefaultAsync(ct)
                      ?? throw new ArgumentException("الفاتورة غير موجودة. / Invoice not found.");
        // The window runs 12 hours from InvoiceDateUtc, measured against the current UTC time.
        if (invoice.CreatedById != actor || DateTime.UtcNow - invoice.InvoiceDateUtc > TimeSpan.FromHours(12))
            throw new InvalidOperationException(
                "يُختار الضمان عند البيع نفسه فقط. / The warranty is chosen at the sale only.");

        // the lines of the invoice
        var saleLines = await db.SalesInvoiceLines.AsNoTracking()
            .Where(x => x.SalesInvoiceId == invoiceId)
            .Select(x => new
            {
                x.Id,
                x.ProductId,
                x.Quantity,
                x.SerialNumbersJson
            })
            .ToListAsync(ct);

        // These grants are tracked, unlike the lines, so changes made to them below are saved by
        // the single SaveChangesAsync.
        var grants = await db.WarrantyGrants
            .Where(x => x.SalesInvoiceId == invoiceId)
            .ToListAsync(ct);

        // The sale's day, passed to CopyFrom as the day a warranty starts from.
        var day = BusinessPeriod.Local(invoice.InvoiceDateUtc).Date;

        foreach (var choice in choices)
        {
            var template = (WarrantyTemplate?)null;
            // A null TemplateId means no warranty, and the matching grants are removed below.
            if (choice.TemplateId is { } templateId)
            {
                // The template must be linked to the item and also be active; either failing
                // throws and nothing is saved.
                var allowed = await db.ProductWarrantyOptions.AsNoTracking()
                    .AnyAsync(x => x.ProductId == choice.ProductId && x.TemplateId == templateId, ct);
                template = await db.WarrantyTemplates.AsNoTracking()
                    .SingleOrDefaultAsync(x => x.Id == templateId && x.IsActive, ct);
                if (!allowed || template is null)
                    throw new ArgumentException("هذا الضمان غير مسموح لهذا الصنف. / This warranty is not allowed for the item.");
            }

            // An empty set means every device on the item's lines.
            var wanted = choice.Serials.Select(SerialNumber.Normalize).ToHashSet();

            foreach (var line in saleLines.Where(x => x.ProductId == choice.ProductId))
            {
                var serials = SerialNumber.Read(line.SerialNumbersJson);
                // When serials are named, a line with none of them is skipped, and so is a line
                // with no serials at all, because Any on an empty list is false.
                if (wanted.Count > 0 && !serials.Any(s => wanted.Contains(SerialNumber.Normalize(s))))
                    continue;

                // a line without serials is one warranty for its whole quantity
                var opportunities = serials.Count > 0
                    ? serials.Where(x => wanted.Count == 0 || wanted.Contains(SerialNumber.Normalize(x)))
                        .Select(x => (Serial: x, Quantity: 1m))
                    : [(null, line.Quantity)];

                // For example, a line with serials A, B and C and wanted {B} yields one
                // opportunity, (B, 1), while a serial-less line of quantity 4 yields (null, 4).
                foreach (var (serial, quantity) in opportunities)
                {
                    // The grant is matched by line and by the exact serial text stored, not by its
                    // normalized form.
                    var grant = grants.FirstOrDefault(x => x.SaleLineId == line.Id && x.SerialNumber == serial);

                    if (template is null)
                    {
                        // no warranty at all: drop it so the invoice prints nothing
                        if (grant is not null)
                        {
                            db.WarrantyGrants.Remove(grant);
                            // Also removed from the local list so a later choice in the same call
                            // does not find it again.
                            grants.Remove(grant);
                        }
                        continue;
                    }

                    if (grant is null)
                    {
                        grant = new WarrantyGrant
                        {
                            SalesInvoiceId = invoiceId,
                            SaleLineId = line.Id,
                            ProductId = line.ProductId,
                            SerialNumber = serial,
                            Quantity = quantity,
                            CreatedById = actor
                        };
                        db.WarrantyGrants.Add(grant);
                        // Added locally so that a later choice for the same line and serial
                        // updates this grant instead of adding a second one.
                        grants.Add(grant);
                    }
                    else
                        grant.UpdatedById = actor;

                    // An existing grant is overwritten from the newly chosen template.
                    grant.CopyFrom(template, day);
                }
            }
        }

        // All additions, updates and removals from every choice are saved in one call.
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Records the day an activation-start warranty begins. This can be done only once per grant.
    /// </summary>
    public async Task ActivateAsync(Guid grantId, DateTime activatedOn, Guid actor, CancellationToken ct = default)
    {
        await PermissionQueries.RequirePermissionAsync(db, actor, "sales.create", ct);

        var grant = await db.WarrantyGrants.SingleOrDefaultAsync(x => x.Id == grantId, ct)
                    ?? throw new ArgumentException("سجل الضمان غير موجود. / Warranty record not found.");
        // Only grants whose warranty starts on activation may be activated.
        if (grant.Start != WarrantyStart.Activation)
            throw new InvalidOperationException("هذا الضمان يبدأ من تاريخ البيع. / This warranty starts on the sale date.");
        // A grant that already has a start day is refused, so an activation cannot be moved later.
        if (grant.StartsOn is not null)
            throw new InvalidOperationException("سُجل تفعيل هذا الجهاز من قبل. / This device's activation is already recorded.");

        // never before the sale, never in the future
        var saleDay = BusinessPeriod.Local(await db.SalesInvoices.AsNoTracking()
            .Where(x => x.Id == grant.SalesInvoiceId)
            .Select(x => x.InvoiceDateUtc).SingleAsync(ct)).Date;
        // The time of day in activatedOn is dropped.
        var day = activatedOn.Date;
        // Both bounds are inclusive, so activating on the sale day or on today is accepted.
        if (day < saleDay || day > BusinessPeriod.Local(DateTime.UtcNow).Date)
            throw new ArgumentException(
                "تاريخ التفعيل بين تاريخ البيع واليوم. / The activation date is between the sale and today.");

        grant.StartsOn = day;
        // AddMonths keeps the day of the month where it can, and otherwise uses the last day. A
        // 1-month warranty activated on the 31st, before a 30-day month, ends on the 30th.
        grant.EndsOn = day.AddMonths(grant.Months);
        grant.UpdatedById = actor;

        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Checks the current user's permission, not an actor passed in, then gathers sale line ids by
    /// trying each kind of query in turn.
    /// </summary>
    public async Task<IReadOnlyList<WarrantyRecord>> LookupAsync(string query, CancellationToken ct = default)
    {
        if (!user.HasPermission("sales.history.view"))
            throw new UnauthorizedAccessException(
                "ليست لديك صلاحية سجل المبيعات. / You cannot view the sales history.");

        // A null query is treated like an empty one.
        var text = (query ?? "").Trim();

        // the invoice lines this query points at
        var ids = new HashSet<Guid>();
        // Once set, this limits the records to the one device the query named.
        var bySerial = (string?)null;

        // With no query, the result is the 100 most recent lines that carry any warranty.
        if (text.Length == 0)
        {
            // no query: the most recent sales with a warranty
            ids.UnionWith(await db.SalesInvoiceLines.AsNoTracking()
                .Where(x => db.WarrantyGrants.Any(grant => grant.SaleLineId == x.Id))
                .OrderByDescending(x => x.SalesInvoice.InvoiceDateUtc).ThenBy(x => x.Id)
                .Select(x => x.Id).Take(100)
                .ToListAsync(ct));
        }
        else
        {
            // 1. an invoice number
            ids.UnionWith(await db.SalesInvoiceLines.AsNoTracking()
                .Where(x => x.SalesInvoice.InvoiceNumber == text).Select(x => x.Id).ToListAsync(ct));

            // 2. a serial the device was sold with, by its event log
            if (ids.Count == 0 && !text.Any(char.IsWhiteSpace))
            {
                bySerial = SerialNumber.Normalize(text);
                // Finds the lines where this device's serial was recorded in a Sale event.
                ids.UnionWith(await db.ProductSerialEvents.AsNoTracking()
                    .Join(db.ProductSerials.AsNoTracking(), e => e.SerialId, s => s.Id, (e, s) => new { e, s })
                    .Where(x => x.s.NormalizedNumber == bySerial && x.e.Kind == "Sale"
                                && x.e.ReferenceLineId != null)
                    .Select(x => x.e.ReferenceLineId!.Value)
                    .ToListAsync(ct));

                // 3. the warranty that was recorded at the sale
                if (ids.Count == 0)
                {
                    // Falls back to the serial stored on a grant, compared in upper case.
                    ids.UnionWith(await db.WarrantyGrants.AsNoTracking()
                        .Where(x => x.SerialNumber != null && x.SerialNumber.ToUpper() == bySerial)
                        .Select(x => x.SaleLineId).Distinct().ToListAsync(ct));
                    // When no serial matched, the filter is cleared so that a phone match below
                    // lists all the devices of its lines.
                    if (ids.Count == 0)
                        bySerial = null;
                }
            }

            // 4. the customer's phone number
            if (text.Count(char.IsDigit) >= 6 && ids.Count == 0)
                ids.UnionWith(await db.SalesInvoiceLines.AsNoTracking()
                    .Where(x => x.SalesInvoice.Customer != null
                                && x.SalesInvoice.Customer.Mobile != null
                                && x.SalesInvoice.Customer.Mobile.Contains(text))
                    .OrderByDescending(x => x.SalesInvoice.InvoiceDateUtc)
                    .Select(x => x.Id).Take(100)
                    .ToListAsync(ct));
        }

        if (ids.Count == 0)
            return [];

        // A list of the ids, used by the Contains filters in the queries below.
        var ordered = ids.ToList();

        var lines = await db.SalesInvoiceLines.AsNoTracking()
            .Where(x => ordered.Contains(x.Id))
            .Select(x => new
            {
                x.Id,
                x.SalesInvoiceId,
                x.SalesInvoice.InvoiceNumber,
                x.SalesInvoice.InvoiceDateUtc,
                Customer = x.SalesInvoice.Customer == null ? null : x.SalesInvoice.Customer.Name,
                Phone = x.SalesInvoice.Customer == null ? null : x.SalesInvoice.Customer.Mobile,
                x.ProductId,
                x.ProductName,
                x.ProductNameEn,
                x.SerialNumbersJson,
                x.Quantity
            })
            .ToListAsync(ct);

        // the warranties on those lines, and what has been returned against each
        var grants = await db.WarrantyGrants.AsNoTracking()
            .Where(x => ordered.Contains(x.SaleLineId))
            .ToListAsync(ct);

        // Credit-note lines against these sale lines give what has been returned.
        var returns = await db.SalesCreditNoteLines.AsNoTracking()
            .Where(x => ordered.Contains(x.SourceLineId))
            .Select(x => new
            {
                LineId = x.SourceLineId,
                x.Quantity,
                x.SerialNumbersJson
            })
            .ToListAsync(ct);

        var list = new List<WarrantyRecord>();
        foreach (var x in lines)
        {
            var devices = SerialNumber.Read(x.SerialNumbersJson);
            var backed = returns.Where(r => r.LineId == x.Id).ToList();
            // The normalized serials that have come back through any return of this line.
            var givenByReturn = backed.SelectMany(r => SerialNumber.Read(r.SerialNumbersJson))
                .Select(SerialNumber.Normalize).ToHashSet();

            var overAll = grants.Where(g => g.SaleLineId == x.Id).ToList();
            // A sale with no customer shows as cash.
            var customer = x.Customer ?? "نقدي / Cash";

            // A line with serials gives one record per device, each with quantity 1 and a returned
            // quantity of 1 or 0.
            if (devices.Count > 0)
            {
                // one record per device, so a result names the exact device
                foreach (var serial in devices.Where(s => bySerial is null || SerialNumber.Normalize(s) == bySerial))
                {
                    var grant = overAll.FirstOrDefault(g => g.SerialNumber is not null
                                                            && SerialNumber.Normalize(g.SerialNumber)
                                                                == SerialNumber.Normalize(serial));
                    // Under a query every device is listed, even one with no warranty.
                    if (text.Length == 0 && grant is null)
                        continue; // with no query only the devices under a warranty are listed

                    list.Add(Record(new[] { serial }, 1m, givenByReturn.Contains(SerialNumber.Normalize(serial)) ? 1m : 0m,
                        grant));
                }
                continue;
            }

            // a line without serials whose warranties name devices: one record per warranty
            if (overAll.Any(g => !string.IsNullOrWhiteSpace(g.SerialNumber)))
            {
                // Each grant that names a device becomes a record. Its whole grant quantity counts
                // as returned when that serial was returned.
                foreach (var grant in overAll.Where(g => !string.IsNullOrWhiteSpace(g.SerialNumber)
                                                         && (bySerial is null
                                                             || SerialNumber.Normalize(g.SerialNumber!) == bySerial)))
                    list.Add(Record([grant.SerialNumber!], grant.Quantity,
                        givenByReturn.Contains(SerialNumber.Normalize(grant.SerialNumber!))
                            ? grant.Quantity
                            : 0m,
                        grant));
                continue;
            }

            // A plain line gives one record for its whole quantity. For example, a quantity of 5
            // with returns of 1 and 2 shows 3 returned, and it takes the line's first grant.
            list.Add(Record([], x.Quantity, backed.Sum(r => r.Quantity), overAll.FirstOrDefault()));

            // Captures the current line x and customer, so every record carries the invoice and
            // product fields of that line.
            WarrantyRecord Record(IReadOnlyList<string> devices, decimal quantity, decimal returned,
                WarrantyGrant? grant)
                => new(x.SalesInvoiceId, x.InvoiceNumber, x.InvoiceDateUtc, customer,
                    x.Phone, x.ProductId, x.ProductName, x.ProductNameEn, devices, quantity, returned,
                    grant?.Id, grant?.Name, grant?.NameEn, grant?.Kind, grant?.Provider, grant?.Months ?? 0,
                    grant?.Start ?? default(WarrantyStart), grant?.StartsOn, grant?.EndsOn, grant?.ClaimMethod, grant?.Terms);
        }

        // Newest sales come first; records of one sale are then sorted by product.
        return list.OrderByDescending(x => x.SoldAtUtc).ThenBy(x => x.Product).ToList();
    }

    /// <summary>
    /// An unknown invoice number gives an empty list.
    /// </summary>
    public async Task<IReadOnlyList<InvoiceWarrantyLine>> InvoiceLinesAsync(string invoiceNumber,
        CancellationToken ct = default)
    {
        var invoice = await db.SalesInvoices.AsNoTracking()
            .Where(x => x.InvoiceNumber == invoiceNumber)
            .Select(x => (Guid?)x.Id)
            .SingleOrDefaultAsync(ct);
        if (invoice is null)
            return [];

        // The ShowOnInvoice flag is read from the grant, so changing the template later does not
        // change what the invoice prints.
        var grants = await db.WarrantyGrants.AsNoTracking()
            .Where(x => x.SalesInvoiceId == invoice && x.ShowOnInvoice)
            .ToListAsync(ct);

        // The product name as printed on the line; a grant whose line is not found gets an empty
        // name.
        var names = await db.SalesInvoiceLines.AsNoTracking()
            .Where(x => x.SalesInvoiceId == invoice)
            .ToDictionaryAsync(x => x.Id, x => x.ProductName, ct);

        // In the order the grants were created. A grant still waiting for activation prints
        // "starts on activation" instead of an end day, for example "Name · 12 months · starts on
        // activation". The English text uses the Arabic name when NameEn is null.
        return grants.OrderBy(x => x.CreatedAtUtc)
            .Select(x => new InvoiceWarrantyLine(
                x.ProductId,
                names.GetValueOrDefault(x.SaleLineId, ""),
                x.SerialNumber,
                $"{x.Name} · {Months(x.Months, false)}"
                + (x.EndsOn is null ? " · يبدأ من التفعيل" : $" · حتى {DateText(x.EndsOn)}"),
                $"{x.NameEn ?? x.Name} · {Months(x.Months, true)}"
                + (x.EndsOn is null ? " · starts on activation" : $" · until {DateText(x.EndsOn)}")))
            .ToList();
    }

    /// <summary>The months of a warranty as text, in Arabic or in English.</summary>
    public static string Months(int months, bool english)
        => english
            ? months == 1 ? "1 month" : $"{months} months"
            : months switch
            {
                1 => "شهر واحد",
                2 => "شهران",
                >= 3 and <= 10 => $"{months} أشهر",
                _ => $"{months} شهرًا"
            };

    /// <summary>The trimmed text cut to at most max characters; blank is null.</summary>
    private static string? Cut(string? value, int max)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim()[..Math.Min(max, value.Trim().Length)];

    /// <summary>A day as yyyy/MM/dd, or empty when there is none.</summary>
    internal static string DateText(DateTime? day)
        => day?.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture) ?? "";
}
