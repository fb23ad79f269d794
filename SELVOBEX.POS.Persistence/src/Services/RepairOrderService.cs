/*
 * Runs repair orders on one PosDbContext: each public method checks the actor's permissions, loads
 * or builds RepairOrder rows, stages parts, events and settings, and commits with a single
 * SaveChangesAsync before reading the order back through GetAsync and ViewsAsync. An order starts
 * as Received and ends as Delivered or Cancelled. Delivery comes either from ChangeStatusAsync or
 * from DeliverBilledAsync, after BillingAsync has turned the order into lines for a sales invoice,
 * and both paths run CloseDeliveryAsync to freeze the warranty end and the technician's
 * commission. Policy and display options are plain AppSettings string rows, read with fallbacks
 * and written through SetAsync or ApplicationSettingsService. The labour product is tracked by its
 * own setting key and is created or revived on demand.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Reports;
using SELVOBEX.POS.Application.Catalog;
using SELVOBEX.POS.Application.Service;
using SELVOBEX.POS.Domain.Catalog;
using SELVOBEX.POS.Domain.Identity;
using SELVOBEX.POS.Domain.Inventory;
using SELVOBEX.POS.Domain.Partners;
using SELVOBEX.POS.Domain.Sales;
using SELVOBEX.POS.Domain.Service;

namespace SELVOBEX.POS.Persistence.Services;

public sealed partial class RepairOrderService(PosDbContext db) : IRepairOrderService
{
    /// <summary>
    /// AppSettings key whose value is the labour product's Id as a Guid string;
    /// LabourProductIdAsync reads it and EnsureLabourProductAsync rewrites it.
    /// </summary>
    internal const string LabourProductKey = "Repairs.LabourProductId";
    /// <summary>
    /// Settings keys for the commission base, the default warranty days and the rework flag;
    /// PolicyAsync reads all three at once and SavePolicyAsync writes them.
    /// </summary>
    internal const string BaseKey = "Repairs.CommissionBase";
    internal const string WarrantyKey = "Repairs.DefaultWarrantyDays";
    internal const string ReworkKey = "Repairs.ReworkEarnsCommission";
    /// <summary>
    /// Product number used to find, create or revive the labour product, and the number put on the
    /// labour billing line.
    /// </summary>
    internal const string LabourProductNumber = "SRV-REPAIR";

    /// <summary>
    /// Statuses that end an order; saving, changing status, billing and billed delivery all refuse
    /// an order already in one of these.
    /// </summary>
    private static readonly RepairStatus[] Closed = [RepairStatus.Delivered, RepairStatus.Cancelled];

    /// <summary>The product that stands for repair labour, as recorded in the settings.</summary>
    internal static async Task<Guid?> LabourProductIdAsync(PosDbContext db, CancellationToken ct)
    {
        // Yields null when the key is absent or its value does not parse as a Guid, so callers
        // treat a missing labour product and a garbled setting alike.
        var value = await db.AppSettings.AsNoTracking()
            .Where(x => x.Key == LabourProductKey).Select(x => x.Value).SingleOrDefaultAsync(ct);
        return Guid.TryParse(value, out var id) ? id : null;
    }

    /// <summary>
    /// Validates the whole form before touching the order, then either edits a tracked open order
    /// or creates a new one, rewrites its parts and commits everything in one save.
    /// </summary>
    public async Task<RepairOrderView> SaveAsync(RepairOrderInput input, Guid actor, CancellationToken ct = default)
    {
        // Receiving a new device needs only the receipt permission; editing an order, its parts,
        // labour or diagnosis needs the repair work itself.
        if (await PermissionQueries.HasPermissionAsync(db, actor, "repairs.work", ct) is false)
        {
            await PermissionQueries.RequirePermissionAsync(db, actor, "repairs.receive", ct);
            // Without the work permission, only a brand-new order with no parts, zero labour and a
            // blank diagnosis passes; any Id means an edit and is refused.
            if (input.Id is not null || input.Parts.Count > 0 || input.LabourAmount != 0
                || !string.IsNullOrWhiteSpace(input.Diagnosis))
            {
                throw new UnauthorizedAccessException("صلاحيتك لاستلام جهاز جديد فقط / Your permission only receives a new device");
            }
        }

        // a customer is optional, but what is kept must still resolve to one.
        var customerName = Required(input.CustomerName, 200, "اسم العميل", "The customer's name");
        var device = Required(input.Device, 200, "الجهاز", "The device");
        var problem = Required(input.Problem, 1000, "وصف العطل", "The fault");
        if (input.EstimatedCost < 0 || input.LabourAmount < 0)
        {
            throw new ArgumentException("التكلفة التقديرية وأجور الصيانة لا تكون سالبة. / The estimate and the labour cannot be negative.");
        }
        // Inclusive range 0 to 3650, the same bounds PolicyAsync and SavePolicyAsync apply to the
        // default.
        if (input.WarrantyDays is < 0 or > 3650)
        {
            throw new ArgumentException("أيام ضمان الصيانة من 0 إلى 3650. / The repair warranty is 0 to 3650 days.");
        }
        // Only checked when an id is given; a null CustomerId is a walk-in and passes.
        if (input.CustomerId is { } knownCustomer
            && await db.Customers.AnyAsync(x => x.Id == knownCustomer, ct) is false)
        {
            throw new ArgumentException("العميل غير موجود. / Customer not found.");
        }

        string? technicianName = null;
        // A technician must pass two checks: an active RepairTechnicians row and an active user,
        // whose display name becomes the stored Technician text.
        if (input.TechnicianId is { } technician)
        {
            var exists = await db.RepairTechnicians.AnyAsync(x => x.UserId == technician && x.IsActive, ct);
            if (exists is false)
            {
                throw new ArgumentException("اختر فنيًا من قائمة الفنيين. / Choose a technician from the technicians list.");
            }
            technicianName = await db.Users.Where(x => x.Id == technician && x.IsActive)
                .Select(x => x.DisplayName).SingleOrDefaultAsync(ct)
                ?? throw new ArgumentException("الفني غير فعال. / The technician is inactive.");
        }

        var lines = input.Parts ?? Array.Empty<RepairPartInput>();
        if (lines.Any(x => x.Quantity <= 0 || x.UnitPrice < 0))
        {
            throw new ArgumentException("كمية القطعة أكبر من صفر وسعرها غير سالب. / A part's quantity is above zero and its price is not negative.");
        }
        // Rejects repeats before the lookup, e.g. two lines for the same product give 1 distinct
        // id against 2 lines.
        if (lines.Select(x => x.ProductId).Distinct().Count() != lines.Count)
        {
            throw new ArgumentException("القطعة مكررة؛ اجمع كميتها في سطر واحد. / A part is repeated; put its quantity on one line.");
        }
        var wanted = lines.Select(x => x.ProductId).ToList();
        var products = await db.Products.AsNoTracking()
            .Where(x => wanted.Contains(x.Id) && x.IsActive)
            .Select(x => new { x.Id, x.ProductNumber, x.NameAr })
            .ToDictionaryAsync(x => x.Id, ct);
        // Duplicates are already excluded, so a smaller dictionary means some id is unknown or
        // inactive.
        if (products.Count != lines.Count)
        {
            throw new ArgumentException("إحدى القطع غير موجودة أو موقوفة. / A part is missing or inactive.");
        }
        // Labour is priced per order, so the labour product must not come in as a part either.
        if (await LabourProductIdAsync(db, ct) is { } labourId && wanted.Contains(labourId))
        {
            throw new ArgumentException("أجور الصيانة تُكتب في خانتها لا في القطع. / Labour goes in its own field, not among the parts.");
        }

        RepairOrder order;
        if (input.Id is { } id)
        {
            // Loaded with tracking, so the assignments below become an update on save.
            var now = await db.RepairOrders.SingleOrDefaultAsync(x => x.Id == id, ct)
                ?? throw new ArgumentException("أمر الصيانة غير موجود. / Repair order not found.");
            if (Closed.Contains(now.Status))
            {
                throw new InvalidOperationException("أمر الصيانة مغلق ولا يُعدل. / A closed repair order cannot be edited.");
            }
            now.UpdatedById = actor;
            // Replaced wholesale.
            var kept = await db.RepairOrderParts.Where(x => x.RepairOrderId == id).ToListAsync(ct);
            // Old part rows are removed and the input lines added again below, so the saved parts
            // always equal the submitted list.
            db.RepairOrderParts.RemoveRange(kept);
            order = now;
        }
        else
        {
            // New orders start as Received; the matching first event makes the history begin with
            // the intake, while edits add no event.
            order = new RepairOrder
            {
                // Through the same counter an invoice uses, so a number never repeats.
                Number = await SequentialDocumentNumbers.NextAsync(
                    db, nameof(RepairOrder), "M-", db.RepairOrders.Select(x => x.Number), ct),
                Status = RepairStatus.Received,
                CreatedById = actor
            };
            db.RepairOrders.Add(order);
            db.RepairOrderEvents.Add(new RepairOrderEvent
            {
                RepairOrderId = order.Id,
                Status = RepairStatus.Received,
                CreatedById = actor
            });
        }

        order.CustomerId = input.CustomerId;
        order.CustomerName = customerName;
        order.Phone = Cut(input.Phone, 40);
        order.Device = device;
        order.SerialNumber = Cut(input.SerialNumber, 80);
        order.Problem = problem;
        order.Accessories = Cut(input.Accessories, 400);
        order.Condition = Cut(input.Condition, 400);
        // Math.Round with two places uses the default to-even midpoint, e.g. 12.345 becomes 12.34;
        // labour and part prices are rounded the same way.
        order.EstimatedCost = Math.Round(input.EstimatedCost, 2);
        // The name follows the form; an edit that had no technician before and names none now
        // leaves the stored name as it is.
        if (input.TechnicianId is not null || order.TechnicianId is not null || input.Id is null)
        {
            order.Technician = Cut(technicianName, 120);
        }
        order.TechnicianId = input.TechnicianId;
        order.Diagnosis = Cut(input.Diagnosis, 1000);
        order.LabourAmount = Math.Round(input.LabourAmount, 2);
        order.WarrantyDays = input.WarrantyDays;

        // One row per input line, each with its own rounded price; the products dictionary is
        // keyed by the ids checked above, so the lookup cannot miss.
        foreach (var line in lines)
        {
            var product = products[line.ProductId];
            db.RepairOrderParts.Add(new RepairOrderPart
            {
                RepairOrderId = order.Id,
                ProductId = line.ProductId,
                // Frozen, so a later rename does not rewrite what the customer was asked for
                ProductNumber = product.ProductNumber,
                ProductName = product.NameAr,
                Quantity = line.Quantity,
                UnitPrice = Math.Round(line.UnitPrice, 2),
                CreatedById = actor
            });
        }
        // One save commits the removed and new parts, the order fields and, for a new order, its
        // first event together.
        await db.SaveChangesAsync(ct);
        // Reads the order back, so the caller sees stored values such as the rounded amounts and
        // the assigned number.
        return await GetAsync(order.Id, ct);
    }

    /// <summary>
    /// Moves an open order to a new status, recording one event and, at Delivered, linking an
    /// optional sales invoice and freezing warranty and commission.
    /// </summary>
    public async Task<RepairOrderView> ChangeStatusAsync(
        Guid id, RepairStatus status, string? note, string? salesInvoiceNumber,
        Guid actor, CancellationToken ct = default)
    {
        // Taking a job over is the repair work itself. The receipt screen can rewrite what the job
        // is for but must not be able to declare it fixed and delivered to a customer waiting for it.
        await RequireRepairsAsync(actor, ct);
        var order = await db.RepairOrders.SingleOrDefaultAsync(x => x.Id == id, ct)
            ?? throw new ArgumentException("أمر الصيانة غير موجود. / Repair order not found.");
        if (Closed.Contains(order.Status))
        {
            throw new InvalidOperationException("أمر الصيانة مغلق. / The repair order is closed.");
        }
        // Received is only an intake state, and a repeat of the current status is refused so every
        // event marks a real change.
        if (status == RepairStatus.Received || status == order.Status)
        {
            throw new ArgumentException("اختر حالة جديدة. / Choose a new status.");
        }
        // How it was stopped is the whole point of the record afterwards.
        if (status == RepairStatus.Cancelled && string.IsNullOrWhiteSpace(note))
        {
            throw new ArgumentException("اذكر سبب الإلغاء. / Give the reason for cancelling.");
        }
        // Cut turns a blank invoice number into null, so whitespace counts as no invoice rather
        // than a failed lookup.
        var invoice = Cut(salesInvoiceNumber, 64);
        Guid? invoiceId = null;
        if (invoice is not null)
        {
            if (status != RepairStatus.Delivered)
            {
                throw new ArgumentException("رقم الفاتورة يُسجل عند التسليم. / The invoice number is kept at delivery.");
            }
            // Must be an actual sale, or a typo would promise a fake one.
            invoiceId = await db.SalesInvoices.Where(x => x.InvoiceNumber == invoice)
                .Select(x => (Guid?)x.Id).FirstOrDefaultAsync(ct)
                ?? throw new ArgumentException("لا توجد فاتورة بيع بهذا الرقم. / No sales invoice has this number.");
            // One repair, one sale.
            await RequireFreeInvoiceAsync(invoiceId.Value, order.Id, ct);
        }
        // The status is set before the timestamps and CloseDeliveryAsync, which all depend on it.
        order.Status = status;
        order.UpdatedById = actor;
        // Each move into Ready overwrites ReadyAtUtc, so it holds the latest time the job was
        // ready.
        if (status == RepairStatus.Ready)
        {
            order.ReadyAtUtc = DateTime.UtcNow;
        }
        // For Cancelled the invoice is always null, since an invoice number for any status but
        // Delivered is refused above.
        if (Closed.Contains(status))
        {
            order.ClosedAtUtc = DateTime.UtcNow;
            order.SalesInvoiceNumber = invoice;
            order.SalesInvoiceId = invoiceId;
        }
        if (status == RepairStatus.Delivered)
        {
            await CloseDeliveryAsync(order, ct);
        }
        // The note is trimmed and capped at 500 characters; a blank note is stored as null.
        db.RepairOrderEvents.Add(new RepairOrderEvent
        {
            RepairOrderId = order.Id,
            Status = status,
            Note = Cut(note, 500),
            CreatedById = actor
        });
        await db.SaveChangesAsync(ct);
        return await GetAsync(order.Id, ct);
    }

    /// <summary>The permission for the repair work itself.</summary>
    private async Task RequireRepairsAsync(Guid actor, CancellationToken ct) =>
        await PermissionQueries.RequirePermissionAsync(db, actor, "repairs.work", ct);

    /// <summary>
    /// Throws when another order already holds this invoice; the order itself is excluded, so
    /// linking it again to the same invoice passes.
    /// </summary>
    private async Task RequireFreeInvoiceAsync(Guid invoiceId, Guid orderId, CancellationToken ct)
    {
        var other = await db.RepairOrders.AsNoTracking()
            .Where(x => x.SalesInvoiceId == invoiceId && x.Id != orderId)
            .Select(x => x.Number).FirstOrDefaultAsync(ct);
        if (other is not null)
        {
            throw new InvalidOperationException(
                $"الفاتورة مربوطة بأمر الصيانة {other}. / The invoice already belongs to repair order {other}.");
        }
    }

    /// <summary>Whatever needs knowing about the sale that ended a job, at the moment it ends.</summary>
    private async Task CloseDeliveryAsync(RepairOrder order, CancellationToken ct)
    {
        // Only the commission base and the rework flag are used here; the warranty comes from the
        // order's own WarrantyDays, not the policy default.
        var policy = await PolicyAsync(ct);
        // How long the device is guaranteed from this day, frozen here so a later policy change does not
        // move someone else's.
        order.WarrantyUntilUtc = order.WarrantyDays <= 0 ? null
            : order.ClosedAtUtc!.Value.AddDays(order.WarrantyDays);
        // Frozen, exactly as the sale freezes the cost of what it sold — so raising the technician's
        // percentage tomorrow does not pay more for a job already carried out today.
        var percent = order.TechnicianId is { } technician
            ? await db.RepairTechnicians.AsNoTracking().Where(x => x.UserId == technician)
                .Select(x => (decimal?)x.CommissionPercent).SingleOrDefaultAsync(ct) ?? 0m
            : 0m;
        // A repair that came back is the same device's second mend, not new work.
        if (order.ReworkOfId is not null && policy.ReworkEarnsCommission is false)
        {
            percent = 0;
        }
        // The percent and base are copied onto the order so later reports work from what applied
        // at delivery.
        order.CommissionPercent = percent;
        order.CommissionBase = policy.CommissionBase;
    }

    /// <summary>
    /// Cancels or restores a delivered order's commission, keeping the frozen percent and recording
    /// who did it, why and when.
    /// </summary>
    public async Task<RepairOrderView> SetCommissionAsync(
        Guid id, bool cancelled, string? reason, Guid actor, CancellationToken ct = default)
    {
        await PermissionQueries.RequirePermissionAsync(db, actor, "repairs.technicians.manage", ct);
        var order = await db.RepairOrders.SingleOrDefaultAsync(x => x.Id == id, ct)
            ?? throw new ArgumentException("أمر الصيانة غير موجود. / Repair order not found.");
        if (order.Status != RepairStatus.Delivered)
        {
            throw new InvalidOperationException("النسبة تخص الصيانة المسلّمة. / A commission belongs to a delivered repair.");
        }
        // A blank reason must not cancel a percentage.
        var note = Cut(reason, 500);
        if (cancelled && note is null)
        {
            throw new ArgumentException("اذكر سبب إلغاء النسبة. / Give the reason for cancelling the commission.");
        }
        // A request matching the current state returns the view without saving or adding an event,
        // e.g. cancelling an already cancelled commission.
        if (cancelled == (order.CommissionCancelledAtUtc is not null))
        {
            return await GetAsync(id, ct);
        }
        // Restoring clears the time, the actor and the reason together, so the three fields are
        // either all set or all null.
        order.CommissionCancelledAtUtc = cancelled ? DateTime.UtcNow : null;
        order.CommissionCancelledById = cancelled ? actor : null;
        order.CommissionCancelReason = cancelled ? note : null;
        order.UpdatedById = actor;
        // The event keeps the order's current status, Delivered, and carries the change in its
        // note.
        db.RepairOrderEvents.Add(new RepairOrderEvent
        {
            RepairOrderId = id,
            Status = order.Status,
            Note = Cut(
                cancelled ? $"إلغاء نسبة الفني: {note} / Technician's commission cancelled"
                          : "إعادة نسبة الفني / Technician's commission restored",
                500),
            CreatedById = actor
        });
        await db.SaveChangesAsync(ct);
        return await GetAsync(id, ct);
    }

    /// <summary>
    /// Opens a new order for a delivered device that came back, linked through ReworkOfId so
    /// delivery later applies the rework commission rule.
    /// </summary>
    public async Task<RepairOrderView> ReceiveReworkAsync(Guid originalId, string problem, Guid actor,
        CancellationToken ct = default)
    {
        // Either the repair work or receiving devices is enough to open a return.
        if (await PermissionQueries.HasPermissionAsync(db, actor, "repairs.work", ct) is false)
        {
            await PermissionQueries.RequirePermissionAsync(db, actor, "repairs.receive", ct);
        }

        // Read without tracking; the original is only copied from and never changed here.
        var original = await db.RepairOrders.AsNoTracking().SingleOrDefaultAsync(x => x.Id == originalId, ct)
            ?? throw new ArgumentException("أمر الصيانة غير موجود. / Repair order not found.");
        if (original.Status != RepairStatus.Delivered)
        {
            throw new InvalidOperationException("الإرجاع يكون لصيانة مسلّمة. / Only a delivered repair can come back.");
        }
        var fault = Cut(problem, 1000)
            ?? throw new ArgumentException("اكتب ما عاد به الجهاز. / Describe why the device came back.");
        var technician = original.TechnicianId;
        // The technician carries over only while both the technician row and the user are active;
        // otherwise the new order starts unassigned.
        var technicianActive = technician is not null
            && await db.RepairTechnicians.AnyAsync(x => x.UserId == technician && x.IsActive, ct)
            && await db.Users.AnyAsync(x => x.Id == technician && x.IsActive, ct);
        // Inside the warranty while its end has not yet passed.
        var inside = original.WarrantyUntilUtc is { } until && until >= DateTime.UtcNow;
        // Accessories, condition, estimate, diagnosis, labour, warranty days and parts are not
        // carried over; the return starts as its own intake.
        var order = new RepairOrder
        {
            Number = await SequentialDocumentNumbers.NextAsync(
                db, nameof(RepairOrder), "M-", db.RepairOrders.Select(x => x.Number), ct),
            Status = RepairStatus.Received,
            CreatedById = actor,
            CustomerId = original.CustomerId,
            CustomerName = original.CustomerName,
            Phone = original.Phone,
            Device = original.Device,
            SerialNumber = original.SerialNumber,
            Problem = fault,
            TechnicianId = technicianActive ? original.TechnicianId : null,
            // Only when staying with the same person; a former employee's name is not invented onto a job
            Technician = technicianActive ? original.Technician : null,
            ReworkOfId = original.Id,
        };
        db.RepairOrders.Add(order);
        // The note records the original number and whether the return came inside its warranty,
        // plus the original technician's name when one was recorded.
        db.RepairOrderEvents.Add(new RepairOrderEvent
        {
            RepairOrderId = order.Id,
            Status = RepairStatus.Received,
            CreatedById = actor,
            Note = (inside
                ? $"إرجاع داخل ضمان الأمر {original.Number}"
                : $"إرجاع بعد ضمان الأمر {original.Number}")
                + (original.Technician is null ? "" : $" — الفني: {original.Technician}")
                + (inside ? " / Returned under the warranty of " : " / Returned after the warranty of ") + original.Number,
        });
        await db.SaveChangesAsync(ct);
        return await GetAsync(order.Id, ct);
    }

    /// <summary>
    /// Lists orders with no permission check: open ones only unless asked otherwise, filtered by
    /// free text, newest first and capped at 300.
    /// </summary>
    public async Task<IReadOnlyList<RepairOrderView>> ListAsync(
        string? query, bool includeClosed, CancellationToken ct = default)
    {
        var result = db.RepairOrders.AsNoTracking().AsQueryable();
        if (includeClosed is false)
        {
            result = result.Where(x => x.Status != RepairStatus.Delivered && x.Status != RepairStatus.Cancelled);
        }
        var text = query?.Trim();
        if (string.IsNullOrEmpty(text) is false)
        {
            // find is by the number, or by part of the phone, name, device or serial — what is on the slip.
            result = result.Where(x =>
                x.Number == text
                || x.Phone != null && x.Phone.Contains(text)
                || x.CustomerName.Contains(text)
                || x.Device.Contains(text)
                || x.SerialNumber != null && x.SerialNumber.Contains(text));
        }
        var orders = await result.OrderByDescending(x => x.CreatedAtUtc).Take(300).ToListAsync(ct);
        return await ViewsAsync(orders, ct);
    }

    /// <summary>
    /// Read-only single lookup that throws on an unknown id; the write methods call it to return
    /// their result.
    /// </summary>
    public async Task<RepairOrderView> GetAsync(Guid id, CancellationToken ct = default)
    {
        var order = await db.RepairOrders.AsNoTracking().SingleOrDefaultAsync(x => x.Id == id, ct)
            ?? throw new ArgumentException("أمر الصيانة غير موجود. / Repair order not found.");
        return (await ViewsAsync([order], ct)).Single();
    }

    /// <summary>
    /// Builds views for a batch of orders with one query for all their parts and one for the
    /// numbers of any originals, instead of one query per order.
    /// </summary>
    private async Task<IReadOnlyList<RepairOrderView>> ViewsAsync(IReadOnlyList<RepairOrder> orders, CancellationToken ct)
    {
        var ids = orders.Select(x => x.Id).ToList();
        var parts = await db.RepairOrderParts.AsNoTracking()
            .Where(x => ids.Contains(x.RepairOrderId))
            .OrderBy(x => x.CreatedAtUtc)
            .ToListAsync(ct);
        // A lookup gives an empty sequence for an order with no parts, so byOrder never throws
        // below.
        var byOrder = parts.ToLookup(x => x.RepairOrderId);

        // A return shows the number of the job it came back on.
        var originals = orders.Where(x => x.ReworkOfId is not null).Select(x => x.ReworkOfId!.Value)
            .Distinct().ToList();
        // Skips the query entirely when no order in the batch is a return.
        var numbers = originals.Count == 0
            ? new Dictionary<Guid, string>()
            : await db.RepairOrders.AsNoTracking().Where(x => originals.Contains(x.Id))
                .ToDictionaryAsync(x => x.Id, x => x.Number, ct);

        // An original that is no longer found gives a null number through GetValueOrDefault, while
        // ReworkOfId is still shown.
        return orders.Select(x => new RepairOrderView(
            x.Id, x.Number, x.CreatedAtUtc, x.CustomerId, x.CustomerName, x.Phone, x.Device,
            x.SerialNumber, x.Problem, x.Accessories, x.Condition, x.EstimatedCost, x.TechnicianId,
            x.Technician, x.Diagnosis, x.Status, x.SalesInvoiceId, x.SalesInvoiceNumber, x.ReadyAtUtc,
            x.ClosedAtUtc, x.LabourAmount, byOrder[x.Id].Select(p => new RepairPartView(
                p.ProductId, p.ProductNumber, p.ProductName, p.Quantity, p.UnitPrice)).ToList(),
            x.WarrantyDays, x.WarrantyUntilUtc, x.ReworkOfId,
            x.ReworkOfId is { } of ? numbers.GetValueOrDefault(of) : null,
            x.CommissionPercent, x.CommissionCancelledAtUtc is not null,
            x.CommissionCancelReason)).ToList();
    }

    /// <summary>
    /// Returns an order's events oldest first, each with the name of the user who made it.
    /// </summary>
    public async Task<IReadOnlyList<RepairOrderEventView>> HistoryAsync(Guid id, CancellationToken ct = default)
    {
        var events = await db.RepairOrderEvents.AsNoTracking().Where(x => x.RepairOrderId == id)
            .OrderBy(x => x.CreatedAtUtc).ToListAsync(ct);
        // Query filters are ignored, so a removed user still names the events they made.
        var users = events.Where(x => x.CreatedById is not null).Select(x => x.CreatedById!.Value).Distinct().ToList();
        var names = await db.Users.IgnoreQueryFilters().AsNoTracking().Where(x => users.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id, x => x.DisplayName, ct);
        // An event with no creator, or a creator not found, shows a dash instead of a name.
        return events.Select(x => new RepairOrderEventView(
            x.CreatedAtUtc, x.Status, x.Note, x.CreatedById is not null ? names.GetValueOrDefault(x.CreatedById.Value, "—") : "—")).ToList();
    }

    /// <summary>
    /// Picks technicians for assignment without a permission check; the percentage is always
    /// reported as 0, and only TechnicianCandidatesAsync, behind the manage permission, fills it.
    /// </summary>
    public async Task<IReadOnlyList<RepairTechnicianView>> TechniciansAsync(bool includeInactive, CancellationToken ct = default)
    {
        // With includeInactive every linked user comes back; otherwise both the technician row and
        // the user must be active.
        var rows = await (from user in db.Users.AsNoTracking()
                          join technician in db.RepairTechnicians.AsNoTracking() on user.Id equals technician.UserId
                          where includeInactive || technician.IsActive && user.IsActive
                          orderby user.DisplayName
                          select new { user.Id, user.DisplayName, technician.IsActive })
            .ToListAsync(ct);
        return rows.Select(x => new RepairTechnicianView(x.Id, x.DisplayName, 0, x.IsActive)).ToList();
    }

    /// <summary>
    /// Lists every active user beside their technician settings, so a manager can turn any user
    /// into a technician.
    /// </summary>
    public async Task<IReadOnlyList<RepairTechnicianView>> TechnicianCandidatesAsync(Guid actor, CancellationToken ct = default)
    {
        await PermissionQueries.RequirePermissionAsync(db, actor, "repairs.technicians.manage", ct);
        var users = await db.Users.AsNoTracking()
            .Where(x => x.IsActive)
            .OrderBy(x => x.DisplayName)
            .Select(x => new { x.Id, x.DisplayName })
            .ToListAsync(ct);
        var technicians = await db.RepairTechnicians.AsNoTracking()
            .ToDictionaryAsync(x => x.UserId, ct);
        // A user without a technician row appears as inactive with a 0 percent.
        return users.Select(x => technicians.TryGetValue(x.Id, out var technician)
                ? new RepairTechnicianView(x.Id, x.DisplayName, technician.CommissionPercent, technician.IsActive)
                : new RepairTechnicianView(x.Id, x.DisplayName, 0, false))
            .ToList();
    }

    /// <summary>
    /// Creates or updates a user's technician row, logging the change as employee activity;
    /// unchanged input writes nothing.
    /// </summary>
    public async Task SaveTechnicianAsync(RepairTechnicianInput input, Guid actor, CancellationToken ct = default)
    {
        await PermissionQueries.RequirePermissionAsync(db, actor, "repairs.technicians.manage", ct);
        // Money rounds to two places, so any extra digit fails the comparison, e.g. 12.345 rounds
        // to 12.35 and is refused while 12.5 passes.
        if (input.CommissionPercent is < 0 or > 100 || Money(input.CommissionPercent) != input.CommissionPercent)
        {
            throw new ArgumentException("نسبة الفني من 0 إلى 100 وبمنزلتين. / A technician's percentage is 0 to 100 with two decimals.");
        }
        if (await db.Users.AnyAsync(x => x.Id == input.UserId, ct) is false)
        {
            throw new ArgumentException("المستخدم غير موجود. / User not found.");
        }
        var technician = await db.RepairTechnicians.SingleOrDefaultAsync(x => x.UserId == input.UserId, ct);
        if (technician is null)
        {
            // An inactive, zero-percent row for a user who has none would change nothing, so
            // nothing is created.
            if (input is { IsActive: false, CommissionPercent: 0 })
            {
                return;
            }
            technician = new RepairTechnician { UserId = input.UserId, CreatedById = actor };
            db.RepairTechnicians.Add(technician);
        }
        else if (technician.CommissionPercent == input.CommissionPercent && technician.IsActive == input.IsActive)
        {
            return;
        }

        var employeeName = await db.Users.Where(x => x.Id == input.UserId)
            .Select(x => x.DisplayName).SingleAsync(ct);
        // The log text is built before the new values are assigned, so it shows the old percent
        // followed by the new one.
        EmployeeActivity.Add(db, actor, "EmployeeChanged", employeeName,
            $"فني صيانة / Repair technician: {(input.IsActive ? "فعال / active" : "موقوف / inactive")} | النسبة / Commission: {technician.CommissionPercent:0.##}% → {input.CommissionPercent:0.##}%");
        technician.CommissionPercent = input.CommissionPercent;
        technician.IsActive = input.IsActive;
        technician.UpdatedById = actor;
        // The technician change and the activity entry are saved together.
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Reads the three policy settings with fallbacks, so it never throws on missing or bad values.
    /// </summary>
    public async Task<RepairPolicy> PolicyAsync(CancellationToken ct = default)
    {
        var values = await db.AppSettings.AsNoTracking()
            .Where(x => x.Key == BaseKey || x.Key == WarrantyKey || x.Key == ReworkKey)
            .ToDictionaryAsync(x => x.Key, x => x.Value, ct);
        var basis = values.GetValueOrDefault(BaseKey);
        // Unparsable or out-of-range days fall back to 0, e.g. a stored 4000 gives 0, not 3650.
        var days = int.TryParse(values.GetValueOrDefault(WarrantyKey), out var parsed) && parsed is >= 0 and <= 3650
            ? parsed : 0;
        // An invalid or missing base becomes PROFIT; the rework flag is true only when the stored
        // text parses as true.
        return new RepairPolicy(
            RepairCommissionBase.Valid(basis) ? basis! : "PROFIT",
            days,
            bool.TryParse(values.GetValueOrDefault(ReworkKey), out var rework) && rework);
    }

    /// <summary>
    /// Validates the policy, stages the three settings through SetAsync and commits them in one
    /// save, so they change together.
    /// </summary>
    public async Task SavePolicyAsync(RepairPolicy policy, Guid actor, CancellationToken ct = default)
    {
        await PermissionQueries.RequirePermissionAsync(db, actor, "repairs.policy.manage", ct);
        if (RepairCommissionBase.Valid(policy.CommissionBase) is false)
        {
            throw new ArgumentException("أساس النسبة غير معروف. / Unknown commission base.");
        }
        if (policy.DefaultWarrantyDays is < 0 or > 3650)
        {
            throw new ArgumentException("أيام ضمان الصيانة من 0 إلى 3650. / The repair warranty is 0 to 3650 days.");
        }
        await SetAsync(BaseKey, policy.CommissionBase, actor, ct);
        await SetAsync(WarrantyKey, policy.DefaultWarrantyDays.ToString(CultureInfo.InvariantCulture), actor, ct);
        await SetAsync(ReworkKey, policy.ReworkEarnsCommission ? "true" : "false", actor, ct);
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Writes the parts categories and the show-cost flag inside one transaction; categoryIds is
    /// stored as given and parsed only when searching.
    /// </summary>
    public async Task SaveDisplayPolicyAsync(string categoryIds, bool showPartCost, Guid actor, CancellationToken ct = default)
    {
        await PermissionQueries.RequirePermissionAsync(db, actor, "repairs.policy.manage", ct);
        // One save, both values or neither.
        await using var tx = await AtomicWrite.BeginAtomicAsync(db, ct);
        try
        {
            var settings = new ApplicationSettingsService(db);
            await settings.SetAsync("Repairs.PartsCategoryId", categoryIds, actor, ct);
            await settings.SetAsync("Repairs.ShowPartCost", showPartCost ? "true" : "false", actor, ct);
            await tx.CommitAsync(ct);
        }
        catch
        {
            // Rolls back with CancellationToken.None so a cancelled request cannot stop the
            // rollback itself.
            await tx.RollbackAsync(CancellationToken.None);
            // Drops whatever the failed attempt left tracked, so a later save on this context does
            // not send it again.
            db.ChangeTracker.Clear();
            throw;
        }
    }

    /// <summary>
    /// Returns two strings in a fixed order: the category id list, empty when unset, then the
    /// show-cost flag, true when unset.
    /// </summary>
    public async Task<IReadOnlyList<string>> ReadDisplayPolicyAsync(Guid actor, CancellationToken ct = default)
    {
        await PermissionQueries.RequirePermissionAsync(db, actor, "repairs.policy.manage", ct);
        var settings = new ApplicationSettingsService(db);
        return [
            await settings.GetAsync("Repairs.PartsCategoryId", ct) ?? "",
            await settings.GetAsync("Repairs.ShowPartCost", ct) ?? "true"
        ];
    }

    /// <summary>
    /// Only stages the change; the caller's SaveChangesAsync writes it.
    /// </summary>
    private async Task SetAsync(string key, string value, Guid actor, CancellationToken ct)
    {
        var setting = await db.AppSettings.SingleOrDefaultAsync(x => x.Key == key, ct);
        if (setting is null)
        {
            db.AppSettings.Add(new Domain.Settings.AppSetting
            {
                Key = key,
                Value = value,
                CreatedById = actor
            });
            return;
        }
        // An identical value is left alone, so UpdatedById is not touched when nothing changed.
        if (setting.Value == value)
        {
            return;
        }
        setting.Value = value;
        setting.UpdatedById = actor;
    }

    /// <summary>
    /// Searches products to add as parts, limited to the configured categories unless allItems is
    /// set, and returns the category names as a warning line.
    /// </summary>
    public async Task<RepairPartSearch> SearchPartsAsync(
        string? query, bool allItems, Guid actor, CancellationToken ct = default)
    {
        await RequireRepairsAsync(actor, ct);
        // The setting is a comma list; blank entries are dropped and unparsable ones become
        // Guid.Empty and are filtered out, so a garbled list just narrows to its valid ids.
        var wanted = (await db.AppSettings.AsNoTracking()
            .Where(x => x.Key == "Repairs.PartsCategoryId")
            .Select(x => x.Value).SingleOrDefaultAsync(ct) ?? "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(x => Guid.TryParse(x, out var id) ? id : Guid.Empty)
            .Where(x => x != Guid.Empty).ToList();
        // Names kept for the warning line.
        var names = wanted.Count == 0
            ? []
            : await db.Categories.AsNoTracking()
                .Where(x => wanted.Contains(x.Id)).OrderBy(x => x.SortOrder).ThenBy(x => x.NameAr)
                .Select(x => new { x.Id, x.NameAr }).ToListAsync(ct);
        // Only categories that still exist are named; if none of the configured ids exist, names
        // is empty and the search below covers all products.
        var warning = names.Count == 0
            ? null
            : string.Join("، ", names.Select(x => x.NameAr));

        // A blank query returns the warning alone, so the screen can show the category line before
        // any typing.
        if (string.IsNullOrWhiteSpace(query))
        {
            return new RepairPartSearch(warning, []);
        }

        // Labour is priced on the order, so its own product must not be offered as a line to add —
        // otherwise the same work is billed twice.
        var labour = await LabourProductIdAsync(db, ct);
        var service = new ProductService(db, null);
        var found = new List<ProductListItem>();
        // Searches everything when asked, or when no configured category exists.
        if (allItems || names.Count == 0)
        {
            found.AddRange(await service.SearchAsync(query.Trim(), page: 1, pageSize: 30, cancellationToken: ct));
        }
        else
        {
            // One lookup per category, because the service takes a single category filter — and
            // union, not intersect, is what an operator expects from a list of categories.
            foreach (var category in names)
            {
                found.AddRange(await service.SearchAsync(
                    query.Trim(), page: 1, pageSize: 30, categoryId: category.Id, cancellationToken: ct));
                // Stops asking further categories once 30 candidates are collected.
                if (found.Count >= 30)
                {
                    break;
                }
            }
        }
        // Inactive products and the labour product are dropped, products found under several
        // categories are kept once, and at most 30 are returned.
        var results = found.Where(x => x.IsActive && x.Id != labour).DistinctBy(x => x.Id).Take(30)
            .Select(x => new RepairPartMatch(
                x.Id, x.ProductNumber, x.NameAr, x.Barcode, x.SalePrice, x.CurrentQuantity))
            .ToList();
        return new RepairPartSearch(warning, results);
    }

    /// <summary>
    /// Returns rounded product costs for the part lines on screen, for users who may see profit or
    /// last purchase prices.
    /// </summary>
    public async Task<IReadOnlyList<RepairPartCost>> PartCostsAsync(
        IReadOnlyList<Guid> productIds, Guid actor, CancellationToken ct = default)
    {
        // Costs need the profit report or, failing that, the last purchase price.
        if (await PermissionQueries.HasPermissionAsync(db, actor, "reports.profit", ct) is false)
        {
            await PermissionQueries.RequirePermissionAsync(db, actor, "sales.showLastPurchase", ct);
        }
        // Costs are hidden only when the setting is exactly false; a missing setting shows them,
        // matching the default in ReadDisplayPolicyAsync.
        if (await db.AppSettings.AsNoTracking()
            .AnyAsync(x => x.Key == "Repairs.ShowPartCost" && x.Value == "false", ct))
        {
            return [];
        }
        // A null list becomes empty, repeats are removed and at most 200 ids are looked up;
        // unknown ids simply have no entry in the result.
        var ids = (productIds ?? []).Distinct().Take(200).ToList();
        var costs = await db.Products.AsNoTracking().Where(x => ids.Contains(x.Id))
            .Select(x => new { x.Id, x.Cost })
            .ToListAsync(ct);
        return costs.Select(x => new RepairPartCost(x.Id, InventoryAverageCost.Round(x.Cost))).ToList();
    }

    /// <summary>
    /// Turns an open order into sales lines without closing it; delivery happens later through
    /// DeliverBilledAsync with the resulting invoice.
    /// </summary>
    public async Task<RepairBilling> BillingAsync(Guid id, Guid actor, CancellationToken ct = default)
    {
        // Pricing a repair into money the customer is charged is a sales act that creates records; a
        // receipt that merely opens the repair screen does not get to issue that bill.
        await PermissionQueries.RequirePermissionAsync(db, actor, "sales.create", ct);
        await RequireRepairsAsync(actor, ct);
        var order = await db.RepairOrders.AsNoTracking().SingleOrDefaultAsync(x => x.Id == id, ct)
            ?? throw new ArgumentException("أمر الصيانة غير موجود. / Repair order not found.");
        if (Closed.Contains(order.Status))
        {
            throw new InvalidOperationException("أمر الصيانة مغلق. / The repair order is closed.");
        }
        var parts = await db.RepairOrderParts.AsNoTracking()
            .Where(x => x.RepairOrderId == id).OrderBy(x => x.CreatedAtUtc).ToListAsync(ct);
        // Nothing to bill is not something the sales screen should have to discover on its own.
        if (parts.Count == 0 && order.LabourAmount <= 0)
        {
            throw new InvalidOperationException("اكتب أجور الصيانة أو أضف قطعة قبل الفوترة. / Enter the labour or add a part before billing.");
        }
        // Parts are billed by their frozen product number, quantity and unit price, in the order
        // they were added.
        var lines = parts.Select(x => new RepairBillingLine(
            x.ProductNumber, x.Quantity, x.UnitPrice, Labour: false)).ToList();
        // Labour becomes one line of quantity 1 at the order's amount. Example: parts 2 at 15.00
        // plus labour 40.00 give the part line and a SRV-REPAIR line of 1 at 40.00.
        if (order.LabourAmount > 0)
        {
            // This may save a new or revived product and the setting, so billing can write to the
            // database even though it returns only a bill.
            await EnsureLabourProductAsync(actor, ct);
            lines.Add(new RepairBillingLine(
                LabourProductNumber, 1, order.LabourAmount, Labour: true));
        }
        return new RepairBilling(order.Id, order.Number, order.CustomerId, order.CustomerName, lines);
    }

    /// <summary>The product that stands for labour, found or minted so the bill goes through normal stock and accounts.</summary>
    private async Task EnsureLabourProductAsync(Guid actor, CancellationToken ct)
    {
        // When the setting already points to an active product, that product is used whatever its
        // number.
        var known = await LabourProductIdAsync(db, ct);
        if (known is { } knownId && await db.Products.AnyAsync(x => x.Id == knownId && x.IsActive, ct))
        {
            return;
        }
        // Query filters are ignored so a soft-deleted labour product is found by its number and
        // revived below.
        var product = await db.Products.IgnoreQueryFilters()
            .SingleOrDefaultAsync(x => x.ProductNumber == LabourProductNumber, ct);
        Guid category;
        Guid unit;
        if (product is null)
        {
            // The oldest category that is not purchase-only, or else the oldest of any.
            category = await db.Categories.AsNoTracking()
                .Where(x => x.Usage != "PURCHASE")
                .OrderBy(x => x.CreatedAtUtc).Select(x => (Guid?)x.Id).FirstOrDefaultAsync(ct)
                ?? await db.Categories.AsNoTracking()
                    .OrderBy(x => x.CreatedAtUtc).Select(x => (Guid?)x.Id).FirstOrDefaultAsync(ct)
                ?? throw new InvalidOperationException("أضف قسمًا للأصناف أولًا. / Add an item category first.");
            // The oldest unit is used; with no categories or no units the product cannot be made
            // and the bill fails with a message.
            unit = await db.Units.AsNoTracking().OrderBy(x => x.CreatedAtUtc)
                .Select(x => (Guid?)x.Id).FirstOrDefaultAsync(ct)
                ?? throw new InvalidOperationException("أضف وحدة للأصناف أولًا. / Add an item unit first.");
            // Marked taxable and active so it bills like any sellable item.
            product = new Product
            {
                ProductNumber = LabourProductNumber,
                NameAr = "أجور صيانة",
                NameEn = "Repair labour",
                CategoryId = category,
                UnitId = unit,
                OpeningWarehouseId = Warehouse.MainId,
                IsTaxable = true,
                TaxCategory = "S",
                IsActive = true,
                CreatedById = actor
            };
            db.Products.Add(product);
        }
        else
        {
            // A soft-deleted row cannot be seen by the ordinary sales search. Bring it back instead of
            // minting a second.
            product.IsActive = true;
            product.IsDeleted = false;
            product.UpdatedById = actor;
        }
        // The setting is pointed at the found or created product, so later lookups through
        // LabourProductIdAsync go straight to it.
        var setting = await db.AppSettings.SingleOrDefaultAsync(x => x.Key == LabourProductKey, ct);
        if (setting is null)
        {
            db.AppSettings.Add(new Domain.Settings.AppSetting { Key = LabourProductKey, Value = product.Id.ToString() });
        }
        else
        {
            setting.Value = product.Id.ToString();
        }
        // Saved here, before the billing lines are returned, so the sale can already find the
        // product by its number.
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Closes an open order as Delivered against a sales invoice identified by id, from any open
    /// status, freezing warranty and commission.
    /// </summary>
    public async Task<RepairOrderView> DeliverBilledAsync(Guid id, Guid salesInvoiceId, Guid actor, CancellationToken ct = default)
    {
        await PermissionQueries.RequirePermissionAsync(db, actor, "sales.create", ct);
        // Closing the repair is still a repair act, so the gate belongs here and not only on the
        // sales screen beside it.
        await RequireRepairsAsync(actor, ct);
        var order = await db.RepairOrders.SingleOrDefaultAsync(x => x.Id == id, ct)
            ?? throw new ArgumentException("أمر الصيانة غير موجود. / Repair order not found.");
        if (Closed.Contains(order.Status))
        {
            throw new InvalidOperationException("أمر الصيانة مغلق. / The repair order is closed.");
        }
        // The invoice must exist; its number is copied onto the order for display and search.
        var number = await db.SalesInvoices.Where(x => x.Id == salesInvoiceId)
            .Select(x => x.InvoiceNumber).SingleOrDefaultAsync(ct)
            ?? throw new ArgumentException("فاتورة الصيانة غير موجودة. / The repair's invoice was not found.");
        // Stops one invoice from closing two repairs; the order itself is excluded from the check.
        await RequireFreeInvoiceAsync(salesInvoiceId, order.Id, ct);
        order.Status = RepairStatus.Delivered;
        order.UpdatedById = actor;
        // Set before CloseDeliveryAsync, which counts the warranty from this time.
        order.ClosedAtUtc = DateTime.UtcNow;
        order.SalesInvoiceId = salesInvoiceId;
        order.SalesInvoiceNumber = number;
        await CloseDeliveryAsync(order, ct);
        db.RepairOrderEvents.Add(new RepairOrderEvent
        {
            RepairOrderId = order.Id,
            Status = RepairStatus.Delivered,
            Note = $"فاتورة {number} / Invoice {number}",
            CreatedById = actor
        });
        await db.SaveChangesAsync(ct);
        return await GetAsync(order.Id, ct);
    }

    /// <summary>
    /// Rounds halves away from zero, e.g. 0.125 becomes 0.13; used to check that a percentage has
    /// at most two decimals.
    /// </summary>
    private static decimal Money(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Trims, turns blank into null and cuts to max characters, e.g. "  abcd " with max 2 gives
    /// "ab".
    /// </summary>
    private static string? Cut(string? value, int max) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim()[..Math.Min(max, value.Trim().Length)];

    /// <summary>
    /// Throws a message built from both labels on blank input; otherwise the non-blank value is
    /// trimmed and capped, so the result is never null.
    /// </summary>
    internal static string Required(string? value, int max, string ar, string en)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException(ar + " مطلوب. / " + en + " is required.");
        }
        return Cut(value, max)!;
    }

    /// <summary>
    /// The repair-commission report over delivered orders closed in the local-date window. Holders
    /// of repairs.reports.view see every technician (optionally one); a technician without it sees
    /// only their own jobs (OwnOnly). Part costs come from the items' current average cost and are
    /// left out (null, and no profit) when Repairs.ShowPartCost is "false" or the reader may not
    /// see profit. The commission is the frozen percent of the frozen base: labour, the whole
    /// revenue, or the profit (labour when no cost is known); a cancelled one reads as zero with
    /// its amount shown as cancelled.
    /// </summary>
    public async Task<RepairReport> ReportAsync(RepairReportFilter filter, Guid actor, CancellationToken ct = default)
    {
        var all = await PermissionQueries.HasPermissionAsync(db, actor, "repairs.reports.view", ct);
        if (!all) await PermissionQueries.RequirePermissionAsync(db, actor, "repairs.work", ct);
        if (filter.To.Date < filter.From.Date) throw new ArgumentException("تاريخ النهاية قبل البداية. / The end date is before the start date.");
        var from = BusinessPeriod.Utc(filter.From.Date);
        var to = BusinessPeriod.Utc(filter.To.Date.AddDays(1));
        Guid? technician = all ? filter.TechnicianId : actor;
        var orders = await db.RepairOrders.AsNoTracking()
            .Where(x => x.Status == RepairStatus.Delivered && x.ClosedAtUtc >= from && x.ClosedAtUtc < to
                && (technician == null || x.TechnicianId == technician))
            .OrderBy(x => x.ClosedAtUtc).ToListAsync(ct);
        var ids = orders.Select(x => x.Id).ToList();
        var parts = await db.RepairOrderParts.AsNoTracking().Where(x => ids.Contains(x.RepairOrderId)).ToListAsync(ct);
        var productIds = parts.Select(x => x.ProductId).Distinct().ToList();
        var showCost = !await db.AppSettings.AsNoTracking().AnyAsync(x => x.Key == "Repairs.ShowPartCost" && x.Value == "false", ct)
            && await PermissionQueries.HasPermissionAsync(db, actor, "reports.profit", ct);
        var costs = showCost
            ? await db.Products.AsNoTracking().Where(x => productIds.Contains(x.Id)).ToDictionaryAsync(x => x.Id, x => x.Cost, ct)
            : new Dictionary<Guid, decimal>();
        var reworkIds = orders.Where(x => x.ReworkOfId != null).Select(x => x.ReworkOfId!.Value).Distinct().ToList();
        var reworkNumbers = await db.RepairOrders.AsNoTracking().Where(x => reworkIds.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id, x => x.Number, ct);
        var returns = await db.RepairOrders.AsNoTracking().Where(x => x.ReworkOfId != null && ids.Contains(x.ReworkOfId.Value))
            .GroupBy(x => x.ReworkOfId!.Value).Select(g => new { g.Key, Count = g.Count() }).ToDictionaryAsync(x => x.Key, x => x.Count, ct);
        var technicianIds = orders.Where(x => x.TechnicianId != null).Select(x => x.TechnicianId!.Value).Distinct().ToList();
        var names = await db.Users.IgnoreQueryFilters().AsNoTracking().Where(x => technicianIds.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id, x => x.DisplayName, ct);

        var rows = orders.Select(order =>
        {
            var own = parts.Where(x => x.RepairOrderId == order.Id).ToList();
            var revenue = Money(order.LabourAmount + own.Sum(x => x.Quantity * x.UnitPrice));
            decimal? partsCost = showCost ? Money(own.Sum(x => x.Quantity * costs.GetValueOrDefault(x.ProductId))) : null;
            decimal? profit = partsCost is { } cost ? revenue - cost : null;
            var basis = order.CommissionBase switch
            {
                RepairCommissionBase.Total => revenue,
                RepairCommissionBase.Profit => profit ?? order.LabourAmount,
                _ => order.LabourAmount,
            };
            var commission = Money(Math.Max(0m, basis) * order.CommissionPercent / 100m);
            var cancelled = order.CommissionCancelledAtUtc is not null;
            var name = order.TechnicianId is { } id ? names.GetValueOrDefault(id, order.Technician ?? "—") : "—";
            return new RepairReportRow(order.Id, order.Number, order.ClosedAtUtc!.Value, order.CustomerName, order.Device,
                order.TechnicianId, name, order.SalesInvoiceId, order.SalesInvoiceNumber ?? "", revenue, order.LabourAmount,
                partsCost, profit, order.CommissionPercent, order.CommissionBase ?? RepairCommissionBase.Labour,
                cancelled ? 0m : commission, cancelled, order.CommissionCancelReason ?? "", cancelled ? commission : 0m,
                order.ReworkOfId is not null, order.ReworkOfId is { } original ? reworkNumbers.GetValueOrDefault(original, "") : "",
                returns.GetValueOrDefault(order.Id));
        }).ToList();
        var summaries = rows.GroupBy(x => new { x.TechnicianId, x.Technician }).Select(g => new RepairTechnicianSummary(
            g.Key.TechnicianId, g.Key.Technician, g.Count(), g.Count(x => x.Rework), g.Sum(x => x.ReturnsUnderWarranty),
            g.Sum(x => x.Revenue), showCost ? g.Sum(x => x.PartsCost ?? 0m) : null, showCost ? g.Sum(x => x.Profit ?? 0m) : null,
            g.Sum(x => x.Commission), g.Sum(x => x.CancelledCommission))).OrderByDescending(x => x.Revenue).ToList();
        return new RepairReport(summaries, rows, !all);
    }
}
