/*
 * Completes one sale. It validates the request, prices every line, and posts all stock, money and
 * loyalty effects inside a single atomic write; any exception rolls that write back and clears the
 * change tracker. Control first passes through guards: license, permissions, payment shape, replay
 * detection by request id and SHA-256 hash, quote match, trial counter, customer, products and
 * settings. It then builds the invoice header, resolves the open shift and its cash account, and
 * walks the lines to apply units, scale labels, modifiers, the best promotion, a share of the
 * points redemption and VAT, drawing down stock as it goes. After the loop it settles discount
 * approval, requires the payments to equal the grand total, and adds payment, receivable, revenue,
 * output VAT and loyalty entries before fiscal archiving. Products, accounts, customer, shift and
 * invoice are all changed in the tracked context and reach the database only through the one
 * SaveChangesAsync before commit.
 */
using System.Security.Cryptography;
using System.ComponentModel.DataAnnotations;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Catalog;
using SELVOBEX.POS.Application.Identity;
using SELVOBEX.POS.Application.Reports;
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Domain.Catalog;
using SELVOBEX.POS.Domain.Common;
using SELVOBEX.POS.Domain.Inventory;
using SELVOBEX.POS.Domain.Partners;
using SELVOBEX.POS.Domain.Sales;
using SELVOBEX.POS.Domain.Shifts;
using SELVOBEX.POS.Domain.Identity;
using SELVOBEX.POS.Domain.Settings;
using SELVOBEX.POS.Domain.Finance;
using SELVOBEX.POS.Licensing;
using SELVOBEX.POS.Licensing.Models;
using SELVOBEX.POS.Licensing.Services;

namespace SELVOBEX.POS.Persistence.Services;

public sealed partial class SalesService : ISalesService, IEarlierSaleService, IInstallmentSales
{
    /// <summary>
    /// The earlier argument back-dates the sale to earlier.Date and adds an audit record. The
    /// installment argument lets the payments list be empty and makes installment.Amount the paid
    /// total. Each of them also enters the replay payload, so the same input sent through another
    /// mode hashes differently.
    /// </summary>
    private async Task<CompletedSale> CompleteSaleAsync(Guid userId, CompleteSaleInput input, EarlierEntry? earlier, InstallmentTender? installment, CancellationToken cancellationToken)
    {
        LicenseAccess.Require(licenses);
        // Permission and shape checks run before the atomic write opens, so a refused request
        // starts no transaction.
        if (!await PermissionQueries.HasPermissionAsync(db, userId, "sales.create", cancellationToken))
            throw new UnauthorizedAccessException("No sales permission / ليست لديك صلاحية البيع");
        if (input.Lines.Count == 0)
            throw new ArgumentException("الفاتورة لا تحتوي على أصناف.");
        if (input.QuickPayment && !await PermissionQueries.HasPermissionAsync(db, userId, "sales.quickPay", cancellationToken))
            throw new UnauthorizedAccessException("الدفع المباشر يتطلب صلاحية / Direct payment requires permission");
        // Requests whose operation source is remote never get an open supervisor discount
        // approval, so a discount without "sales.discount" fails for them at once.
        var discountApproval = db.OperationSource?.Remote == true
            ? null
            : await SupervisorApprovalService.OpenDiscountAsync(db, userId, cancellationToken);
        var discountApproved = false;
        // Quote conversions skip this check because their discounts must equal the quote's saved
        // discounts, which the quote comparison below enforces.
        if (input.QuoteId is null && input.Lines.Any(x => x.DiscountAmount > 0))
        {
            if (!await PermissionQueries.HasPermissionAsync(db, userId, "sales.discount", cancellationToken))
            {
                // With an open approval the discount is let through here; its total is checked
                // against the approval limit after the line loop, once the discounts have been
                // summed.
                if (discountApproval is null)
                    throw SupervisorApprovalSignal.Mark(new UnauthorizedAccessException("ليست لديك صلاحية الخصم."), "SalesDiscount");
                discountApproved = true;
            }
        }
        // Only installment checkout may come without payments, because installment.Amount then
        // stands in as the paid total.
        if (input.Payments.Count == 0 && installment is null) throw new ArgumentException("اختر طريقة الدفع.");
        if (input.Payments.Any(x => x.Method == PaymentMethod.Installment))
            throw new ArgumentException("اختر المزود من مسار دفع التقسيط / Select the provider in installment checkout");
        if (input.Payments.Any(x => x.Amount <= 0)) throw new ArgumentException("مبالغ الدفع يجب أن تكون أكبر من صفر.");
        // A payment of 10.005 rounds to 10.01 and is rejected, while 10.5 passes. The summed
        // payments are later compared exactly with the two-decimal grand total.
        if (input.Payments.Any(x => decimal.Round(x.Amount, 2, MidpointRounding.AwayFromZero) != x.Amount))
            throw new ArgumentException("مبالغ الدفع تكون بمنزلتين عشريتين كحد أقصى؛ لا تقبل كسور الهللة / Payment amounts must use at most two decimal places");
        // Credit sales need both a chosen customer and the credit permission, because the due
        // amount is added to that customer's balance.
        if (input.Payments.Any(x => x.Method == PaymentMethod.Credit) && input.CustomerId is null) throw new ArgumentException("يجب اختيار عميل للبيع الآجل.");
        if (input.Payments.Any(x => x.Method == PaymentMethod.Credit) && !await PermissionQueries.HasPermissionAsync(db, userId, "sales.credit", cancellationToken)) throw new UnauthorizedAccessException("البيع بالآجل يتطلب صلاحية «البيع بالآجل للعملاء». / Selling on credit needs the credit sales permission.");
        // Every change from here on belongs to one atomic write that either commits as a whole or
        // is rolled back in the catch block.
        await using var atomic = await AtomicWrite.BeginAtomicAsync(db, cancellationToken);
        try
        {
        // The 2000-character cap is checked on the untrimmed memo, although the stored memo is
        // trimmed.
        if (input.InternalMemo?.Length > 2000) throw new ArgumentException("بيان الفاتورة بحد أقصى2000حرف / Invoice memo exceeds 2000 characters");
        if (earlier is not null) await ValidateEarlierAsync(earlier, input, userId, cancellationToken);
        if (installment is not null) await RequireInstallmentCheckoutAsync(input, installment, userId, cancellationToken);
        // The hash covers the whole serialized input, RequestId included, together with the
        // earlier or installment data. A retry matches only when lines, payments and mode are all
        // identical.
        var replayPayload = installment is null
            ? earlier is null ? JsonSerializer.Serialize(input) : JsonSerializer.Serialize(new { Sale = input, Earlier = earlier })
            : JsonSerializer.Serialize(new { Sale = input, Installment = installment });
        var requestHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(replayPayload)));
        // The invoice id is set to RequestId, so this lookup finds an earlier completion of the
        // same request. It returns the stored totals without posting again, provided the hash and
        // creator match; otherwise the request id counts as reused.
        if (input.RequestId is { } requestId)
        {
            var existing = await db.SalesInvoices.AsNoTracking().SingleOrDefaultAsync(x => x.Id == requestId, cancellationToken);
            if (existing is not null)
            {
                if (existing.RequestHash != requestHash || existing.CreatedById != userId)
                    throw new ArgumentException("طلب مكرر ببيانات مختلفة / Request ID already used");
                return new CompletedSale(existing.Id, existing.InvoiceNumber, existing.GrandTotal, existing.PaidTotal, existing.DueTotal);
            }
        }
        SalesQuote? sourceQuote = null;
        List<DraftLine>? quoteLines = null;
        // A quote must still be Saved and must match the input line by line in order: same count,
        // and at each position the same product, quantity, unit price and discount. It is marked
        // Converted just before saving.
        if (input.QuoteId is { } quoteId)
        {
            sourceQuote = await db.SalesQuotes.SingleOrDefaultAsync(x => x.Id == quoteId, cancellationToken)
                ?? throw new InvalidOperationException("عرض السعر غير موجود / Quote not found");
            if (sourceQuote.Status != DraftStatus.Open)
                throw new InvalidOperationException("عرض السعر حُوّل أو أُلغي من قبل / Quote already converted or cancelled");
            quoteLines = JsonSerializer.Deserialize<List<DraftLine>>(sourceQuote.LinesJson) ?? [];
            if (quoteLines.Count != input.Lines.Count || quoteLines.Zip(input.Lines).Any(p =>
                p.First.ProductId != p.Second.ProductId || p.First.Quantity != p.Second.Quantity
                || p.First.UnitPrice != p.Second.UnitPrice || p.First.Discount != p.Second.DiscountAmount))
                throw new InvalidOperationException("أصناف الفاتورة لا تطابق عرض السعر؛ عدّل العرض أو أنشئ فاتورة عادية / Lines differ from the quote");
        }
        // The trial counter takes the larger of its stored value and the count of all invoices,
        // query filters ignored. For example, a stored 40 with 99 invoices becomes 99, the check
        // passes, and this sale moves it to 100, which blocks the next one. The increment is saved
        // only with the sale, so a rolled-back sale does not use up a trial slot.
        if (licenses?.GetStatus().Status == LicenseStatus.Trial)
        {
            var commercialTrialSequence = await db.DocumentSequences.SingleAsync(x => x.Name == "CommercialTrialSales", cancellationToken);
            var commercialTrialSales = await db.SalesInvoices.IgnoreQueryFilters().LongCountAsync(cancellationToken);
            commercialTrialSequence.CurrentValue = Math.Max(commercialTrialSequence.CurrentValue, commercialTrialSales);
            if (commercialTrialSequence.CurrentValue >= 100)
                throw new InvalidOperationException($"انتهت تجربة {100} فاتورة؛ فعّل الاشتراك لإصدار فاتورة جديدة. / Trial limit reached.");
            commercialTrialSequence.CurrentValue++;
        }
        Customer? customer = null;
        if (input.CustomerId is { } explicitCustomerId)
        {
            // An explicit customer must exist and be active and not deleted. Without one, the sale
            // proceeds with no customer, which also turns off points handling.
            customer = await db.Customers.SingleOrDefaultAsync(x => x.Id == explicitCustomerId && x.IsActive && !x.IsDeleted, cancellationToken)
                ?? throw new InvalidOperationException("العميل المحدد غير موجود أو غير فعال.");
        }
        if (customer is not null && input.Payments.Any(x => x.Method == PaymentMethod.Credit)
            && await CashPartyGuard.IsCashAsync(db, true, customer, cancellationToken))
            throw new InvalidOperationException("العميل النقدي الافتراضي لا يقبل البيع الآجل / The system cash customer cannot buy on credit");
        // Lines that repeat a product share one id in productIds. A count mismatch therefore means
        // some product is missing, deleted or inactive.
        var productIds = input.Lines.Select(x => x.ProductId).Distinct().ToList();
        var products = await db.Products.Include(x => x.Unit).Where(x => productIds.Contains(x.Id) && !x.IsDeleted && x.IsActive).ToDictionaryAsync(x => x.Id, cancellationToken);
        if (products.Count != productIds.Count) throw new InvalidOperationException("أحد الأصناف غير موجود أو غير فعال.");
        var taxEnabled = await db.AppSettings.Where(x => x.Key == "Tax.Enabled").Select(x => x.Value).SingleOrDefaultAsync(cancellationToken);
        // Tax stays on unless Tax.Enabled parses to false; a missing or unparsable value counts as
        // on.
        var taxOn = !bool.TryParse(taxEnabled, out var parsedTaxOn) || parsedTaxOn;
        // A missing Fiscal.Mode is treated as "Disabled". Any other mode requires the license
        // check that is passed true.
        var fiscalMode = await db.AppSettings.Where(x => x.Key == "Fiscal.Mode").Select(x => x.Value).SingleOrDefaultAsync(cancellationToken) ?? "Disabled";
        if (fiscalMode != "Disabled")
            LicenseAccess.Require(licenses, true);
        // Once fiscal archiving has ever been activated, or any fiscal document exists, selling
        // with the mode set back to Disabled is refused.
        if (fiscalMode == "Disabled" && (await db.AppSettings.AnyAsync(x => x.Key == "Fiscal.EverActivated" && x.Value == "true", cancellationToken)
            || await db.FiscalDocuments.IgnoreQueryFilters().AnyAsync(cancellationToken)))
            throw new InvalidOperationException("سبق تفعيل الأرشفة الضريبية؛ أعد تفعيل وضع الإصدار قبل البيع / Fiscal archiving was previously enabled; restore the issuance mode before selling");
        var allowUnavailableStock = await StockPolicy.MaySellUnavailableAsync(db, userId, cancellationToken);
        var repairLabourProductId = await RepairOrderService.LabourProductIdAsync(db, cancellationToken);
        // Prices count as tax-inclusive only when tax is on and Tax.PricesIncludeTax exists and
        // parses to true.
        var taxPricesIncludeTax = taxOn && await db.AppSettings.AsNoTracking().Where(x => x.Key == "Tax.PricesIncludeTax")
            .Select(x => x.Value).SingleOrDefaultAsync(cancellationToken) is { } pricesInclude && bool.TryParse(pricesInclude, out var parsedPricesIncludeTax) && parsedPricesIncludeTax;
        // Tax.DefaultRate must exist because SingleAsync throws otherwise. An unparsable value
        // falls back to 15.
        var defaultTaxText = await db.AppSettings.Where(x => x.Key == "Tax.DefaultRate").Select(x => x.Value).SingleAsync(cancellationToken);
        var defaultTaxRate = decimal.TryParse(defaultTaxText, out var parsedTax) ? parsedTax : 15m;
        // RequestHash is stored only when a RequestId exists, since only such requests can be
        // replayed. SupplyDate defaults to the business-local date of now.
        var invoice = new SalesInvoice
        {
            Id = input.RequestId ?? Guid.NewGuid(),
            RequestHash = input.RequestId is null ? null : requestHash,
            InvoiceNumber = await NextNumberAsync(cancellationToken),
            CustomerId = input.CustomerId,
            Customer = customer,
            Status = SalesInvoiceStatus.Completed,
            Notes = input.Notes,
            InternalMemo = string.IsNullOrWhiteSpace(input.InternalMemo) ? null : input.InternalMemo.Trim(),
            SupplyDate = (input.SupplyDate ?? BusinessPeriod.Local(DateTime.UtcNow)).Date,
            IsExport = input.IsExport,
            RevenueExcludesTax = true,
            CreatedById = userId
        };
        if (earlier is not null)
        {
            // The earlier sale is dated at midnight of its document date. InvoiceDateUtc is
            // overridden only while fiscal mode is Disabled.
            invoice.SupplyDate = earlier.Date.ToDateTime(TimeOnly.MinValue);
            // عدم الإصدار محض أرشيف: تُؤرَّخ الحركات بتاريخ السند لا وقت النسخ.
            if (fiscalMode == "Disabled") invoice.InvoiceDateUtc = BusinessPeriod.Utc(invoice.SupplyDate.Value);
            AddEarlierAudit(invoice, earlier, userId);
        }
        // The sales employee defaults to the caller. Naming someone else needs
        // "sales.assignEmployee", and that employee must hold "sales.create" in their own right.
        // The display name is copied onto the invoice.
        var employeeId = input.SalesEmployeeId ?? userId;
        if (employeeId != userId)
            await PermissionQueries.RequirePermissionAsync(db, userId, "sales.assignEmployee", cancellationToken);
        if (!await PermissionQueries.HasPermissionAsync(db, employeeId, "sales.create", cancellationToken))
            throw new UnauthorizedAccessException("موظف البيع غير فعال أو ليست لديه صلاحية البيع. / Sales employee is inactive or has no sales permission.");
        invoice.SalesEmployeeId = employeeId;
        invoice.SalesEmployeeName = await db.Users.Where(x => x.Id == employeeId).Select(x => x.DisplayName).SingleAsync(cancellationToken);
        // Order type and dining label each need their own permission. Either one also needs a
        // company activity type that allows dining.
        if (input.OrderType is not null && !await PermissionQueries.HasPermissionAsync(db, userId, "sales.orderType", cancellationToken)) throw new UnauthorizedAccessException("نوع الطلب يتطلب صلاحية / Order type requires permission");
        if (!string.IsNullOrWhiteSpace(input.DiningLabel) && !await PermissionQueries.HasPermissionAsync(db, userId, "sales.diningLabel", cancellationToken))
            throw new UnauthorizedAccessException("رقم الطاولة يتطلب صلاحية / Table number requires permission");
        if (input.OrderType is not null || !string.IsNullOrWhiteSpace(input.DiningLabel))
        {
            var activity = await db.AppSettings.AsNoTracking()
                .Where(x => x.Key == "Company.ActivityType").Select(x => x.Value).SingleOrDefaultAsync(cancellationToken);
            if (!BusinessActivity.AllowsDining(activity))
                throw new InvalidOperationException("نشاط المنشأة محل؛ أعد فتح شاشة البيع لإخفاء المحلي والسفري والطاولات. / Shop activity does not use dining options; reopen the sales screen.");
        }
        // Only DINE_IN and TAKEAWAY survive; any other order type becomes null. A dining label is
        // kept only for DINE_IN, trimmed and cut to 40 characters.
        invoice.OrderType = input.OrderType is "DINE_IN" or "TAKEAWAY" ? input.OrderType : null;
        invoice.DiningLabel = invoice.OrderType != "DINE_IN" || string.IsNullOrWhiteSpace(input.DiningLabel) ? null : input.DiningLabel.Trim()[..Math.Min(40, input.DiningLabel.Trim().Length)];
        // الوردية المفتوحة لهذا المستخدم تُحدِّد الصندوق الموحَّد الذي تُرحَّل إليه المبيعات
        // (الصندوق الموحَّد): كل موظف له صندوق مخصَّص، والمبيعات النقدية تُقيَّد على هذا الصندوق
        // لا على الحساب النقدي المشترك للإدارة.
        var shift = await db.CashShifts.SingleOrDefaultAsync(x => x.UserId == userId && x.Status == CashShiftStatus.Open, cancellationToken);
        // The shift found here may be null. The guards and CashForSaleAsync receive it as it is
        // and settle which cash account this sale uses.
        await CentralPostingGuard.RequireShiftAsync(db, userId, shift, cancellationToken);
        await EmployeeSalePayments.RequireAsync(db, userId, shift, input.Payments, cancellationToken);
        var cashAccountId = await EmployeeAccountAccess.CashForSaleAsync(db, userId, shift, cancellationToken);
        // Whatever account was resolved must be an active, non-deleted account of type Cash.
        if (!await db.FinancialAccounts.AnyAsync(x => x.Id == cashAccountId && x.Type == FinancialAccountType.Cash && x.IsActive && !x.IsDeleted, cancellationToken))
            throw new InvalidOperationException("صندوق المناوبة غير فعال؛ راجع المدير. / The shift cash account is inactive; contact the administrator.");
        if (shift is not null)
        {
            // A shift's first order seeds its sequence from Shift.OrderStart minus one. A setting
            // of 100 gives 99, so this order becomes 100; a missing or non-positive setting makes
            // the first order 1.
            if (shift.OrderSequence == 0)
            {
                var orderStart = await db.AppSettings.Where(x => x.Key == "Shift.OrderStart").Select(x => x.Value).SingleOrDefaultAsync(cancellationToken);
                shift.OrderSequence = int.TryParse(orderStart, out var parsedStart) && parsedStart > 0 ? parsedStart - 1 : 0;
            }
            invoice.CashShiftId = shift.Id;
            invoice.OrderNumber = ++shift.OrderSequence;
        }
        // now is captured once so that the promotion query and every AppliesTo call judge the same
        // instant.
        var now = DateTime.UtcNow;
        // عروض نشطة ضمن الفترة الزمنية؛ يُطبَّق على كل صنف العرض المطابق ذو الخصم الأكبر.
        var offers = await db.Promotions.AsNoTracking().Where(x => !x.IsDeleted && x.IsActive
            && x.StartsUtc <= now && x.EndsUtc > now).ToListAsync(cancellationToken);
        var loyalty = await new MarketingService(db).GetLoyaltyAsync(input.CustomerId, cancellationToken);
        // Negative points are rejected. Positive points need loyalty enabled, a customer and
        // enough balance; zero passes without further checks.
        if (input.RedeemPoints < 0 || (input.RedeemPoints > 0
            && (!loyalty.Enabled || customer is null || input.RedeemPoints > loyalty.Points)))
            throw new ArgumentException("رصيد النقاط لا يكفي أو الولاء غير مفعل / Invalid points redemption");
        // RedemptionValue comes from the server-side policy; the client never supplies it.
        var redemptionValue = Math.Round(input.RedeemPoints * loyalty.PointValue, 2, MidpointRounding.AwayFromZero);
        // لا يتجاوز قيمة الاستبدال ما قُدِّم هنا فعلاً؛ إجمالي الأصناف المسعّرة (قبل
        // الضريبة، موجبات فقط) هو السقف.
        var lineNets = input.Lines.Select(PricedNet).ToList();
        var eligibleSubtotal = lineNets.Sum();
        if (redemptionValue > eligibleSubtotal)
            throw new ArgumentException("النقاط تتجاوز قيمة الأصناف قبل الضريبة / Points exceed eligible net value");
        // remainingRedemption shrinks by each line's share, so the shares always add up to
        // redemptionValue exactly.
        var remainingRedemption = redemptionValue;
        var lineIndex = 0;
        var calculatedLines = new List<InvoiceLineCalculation>();
        decimal declaredGross = 0, discountTotal = 0;
        foreach (var item in input.Lines)
        {
            // The lookup cannot miss, because the count check above proved that every line's
            // product was loaded.
            var product = products[item.ProductId];
            // مستودع الخط من مواصفاته؛ الموظف المحصور يُجبر على مستودعه.
            var warehouseId = await EmployeeWarehouseScope.ResolveAsync(db, userId, item.WarehouseId, cancellationToken);
            var warehouseOpen = await db.Warehouses.AsNoTracking().AnyAsync(
                x => x.Id == warehouseId && x.IsActive, cancellationToken);
            if (!warehouseOpen)
                throw new InvalidOperationException("مستودع البيع غير فعال أو غير موجود / Sale warehouse is missing or inactive");
            // Without a UnitId the line uses a snapshot of the product's base unit with factor 1.
            // RequireCurrentFactor then compares the unit with the factor the client expected.
            var unit = item.UnitId is null
                ? new ProductUnitSnapshot(product.Id, product.UnitId, product.Unit.NameAr, product.Unit.StandardCode, 1m) { ProductCode = product.ProductNumber }
                : await new ProductUnitService(db).ResolveAsync(product, item.UnitId, cancellationToken);
            ProductUnitService.RequireCurrentFactor(item.ExpectedUnitFactor, unit);
            // baseQty, in base units, drives every stock check, serial draw and movement.
            // item.Quantity stays in the chosen unit for pricing.
            var baseQty = unit?.ToBaseQuantity(item.Quantity) ?? item.Quantity;
            // For a non-base unit the reference price must come from exactly one active unit
            // option. It only serves to detect a changed price and is replaced once the line is
            // priced.
            var unitPrice = item.UnitId is { } selectedUnit && selectedUnit != product.UnitId
                ? await db.ProductUnitOptions.AsNoTracking().Where(x => x.ProductId == product.Id
                    && x.UnitId == selectedUnit && x.IsActive).Select(x => x.SalePrice).SingleAsync(cancellationToken)
                : product.SalePrice;
            // When converting a quote, the draft's stored unit snapshot must agree with the unit
            // resolved now.
            if (quoteLines is not null) ProductUnitService.RequireDraftUnit(product, quoteLines[lineIndex].UnitSnapshot, unit);
            var scaleInclusive = false;
            // A scale label is accepted only for a scale product in its base unit, with a matching
            // product code and no modifiers. It is decoded with the stored profile, or defaults
            // when none is set. The label's tax rate follows the same rules as the line rate. The
            // quantity and price derived from the label must equal the client's within 0.00000001;
            // otherwise the label has to be scanned again.
            if (item.ScaleBarcode is not null)
            {
                if (unit is not null && unit.UnitId != product.UnitId)
                    throw new ArgumentException("ملصق الميزان يستخدم الوحدة الأساسية فقط / Scale labels use the base unit only");
                if (!product.IsScaleProduct)
                    throw new ArgumentException("ملصق الميزان يتطلب صنفًا من النوع ميزاني / Scale labels require a scale item");
                var profileText = await db.AppSettings.AsNoTracking()
                    .Where(x => x.Key == "Scale.BarcodeProfile").Select(x => x.Value).SingleOrDefaultAsync(cancellationToken);
                var profile = JsonSerializer.Deserialize<ScaleBarcodeProfile>(profileText ?? "{}") ?? new ScaleBarcodeProfile();
                var decoded = profile.Decode(item.ScaleBarcode);
                if (!ScaleBarcodeProfile.MatchesCode(decoded.ProductCode, product.ProductNumber, product.Barcode)
                    || (item.ModifierIds?.Count ?? 0) > 0)
                    throw new ArgumentException("ملصق الميزان لا يطابق الصنف أو يحتوي إضافات غير مسموحة. / Scale label does not match the product or has modifiers.");
                var labelTax = taxOn && product.IsTaxable ? product.TaxRate ?? defaultTaxRate : 0;
                if (product.TaxCategory is "Z" or "E" or "O") labelTax = 0;
                var derived = profile.Resolve(decoded, product.SalePrice, labelTax);
                scaleInclusive = profile.PriceIncludesTax(decoded, labelTax, taxPricesIncludeTax);
                if (Math.Abs(derived.Quantity - item.Quantity) > 0.00000001m
                    || Math.Abs(derived.UnitPrice - item.UnitPrice) > 0.00000001m)
                    throw new ArgumentException("تغيرت كمية أو سعر الملصق؛ امسح الباركود مجددًا. / Label quantity or price changed; scan it again.");
            }
            else if (input.QuoteId is null && item.UnitPrice != unitPrice && product.Id != repairLabourProductId)
            {
                if (!await PermissionQueries.HasPermissionAsync(db, userId, "sales.changePrice", cancellationToken))
                    throw new UnauthorizedAccessException("No price change permission / ليست لديك صلاحية تغيير السعر");
            }
            // Stock comes from the warehouse balance. Without a balance row, the main warehouse
            // falls back to the product's total quantity and other warehouses count as zero. Both
            // the total and the warehouse figure must cover baseQty, unless unavailable stock is
            // allowed or the product is repair labour.
            var storedStock = await db.WarehouseBalances.AsNoTracking()
                .Where(x => x.ProductId == product.Id && x.WarehouseId == warehouseId)
                .Select(x => (decimal?)x.Quantity).SingleOrDefaultAsync(cancellationToken);
            var availableQty = storedStock ?? (warehouseId == Warehouse.MainId ? product.CurrentQuantity : 0m);
            if (!allowUnavailableStock && product.Id != repairLabourProductId
                && (product.CurrentQuantity < baseQty || availableQty < baseQty))
                throw new InvalidOperationException($"الكمية المتاحة من '{product.NameAr}' لا تكفي (منع البيع عند نفاد المخزون مفعّل).");
            // The rate is 0 when tax is off or the product is not taxable; otherwise it is the
            // product rate, or the default. Categories Z, E and O force 0 while tax is on.
            var taxRate = taxOn && product.IsTaxable ? product.TaxRate ?? defaultTaxRate
                : 0;
            if (taxOn)
            {
                if (product.TaxCategory is "Z" or "E" or "O") taxRate = 0;
            }
            // With tax off, TaxPolicy receives no category or reason, so the line carries no tax
            // classification.
            var tax = TaxPolicy.Resolve(taxOn ? product.TaxCategory : null, taxRate,
                taxOn ? product.TaxReasonCode : null, taxOn ? product.TaxReasonText : null, false);
            if (item.LineNote?.Length > 500) throw new ArgumentException("ملاحظة الصنف بحد أقصى 500 حرف / Item note maximum 500 characters");
            // Chosen modifier ids must be distinct and belong to this product's active modifiers.
            // Groups are keyed by Arabic group name, and the Required and SingleChoice flags are
            // read from each group's first row.
            var available = await db.ProductModifiers.AsNoTracking().Where(x => x.ProductId == product.Id && !x.IsDeleted && x.IsActive).ToListAsync(cancellationToken);
            var ids = item.ModifierIds ?? [];
            if (ids.Distinct().Count() != ids.Count || ids.Any(id => available.All(x => x.Id != id))) throw new ArgumentException("خيارات الصنف غير صحيحة.");
            var chosenModifiers = available.Where(x => ids.Contains(x.Id)).ToList();
            foreach (var group in available.GroupBy(x => x.GroupNameAr))
            {
                var selected = chosenModifiers.Count(x => x.GroupNameAr == group.Key);
                if (group.First().Required && selected == 0) throw new ArgumentException($"اختر إضافة من المجموعة {group.Key}.");
                if (group.First().SingleChoice && selected > 1) throw new ArgumentException($"اختر إضافة واحدة فقط من المجموعة {group.Key}.");
            }
            // declaredGross and discountTotal add up the client's own figures, rounded per line,
            // for the discount-limit check after the loop. For example, 3 × (4.335 + 0) = 13.005
            // becomes 13.01.
            var chosenModifierTotal = chosenModifiers.Sum(x => x.Price);
            declaredGross += Math.Round(item.Quantity * (item.UnitPrice + chosenModifierTotal), 2, MidpointRounding.AwayFromZero);
            discountTotal += Math.Round(item.DiscountAmount, 2, MidpointRounding.AwayFromZero);
            // The promotion with the largest unit discount wins, and ties go to the lowest Id. Its
            // discount is rounded per line, not per unit.
            var bestOffer = offers.Where(o => (o.ProductId == product.Id || o.ProductId == null && o.CategoryId == product.CategoryId) && o.StartsUtc <= now && o.EndsUtc > now && item.UnitPrice > 0)
                .OrderByDescending(o => o.UnitDiscount(item.UnitPrice)).ThenBy(o => o.Id).FirstOrDefault();
            var promoUnit = bestOffer?.UnitDiscount(item.UnitPrice) ?? 0;
            var promoDiscount = Math.Round(promoUnit * item.Quantity, 2, MidpointRounding.AwayFromZero);
            // حصة الخط من قيمة الاستبدال تتناسب مع صافيه قبل الضريبة، ويذهب الباقي
            // للخط الأخير فلا يضيع شيء بالتقريب.
            var redeemShare = lineIndex == input.Lines.Count - 1
                ? remainingRedemption
                : Math.Min(remainingRedemption,
                    eligibleSubtotal == 0m ? 0m : Math.Round(redemptionValue * lineNets[lineIndex] / eligibleSubtotal, 2, MidpointRounding.AwayFromZero));
            remainingRedemption -= redeemShare;
            lineIndex++;
            // التضمين القطعي يقطع من الخطّ المجموع (SAR 5 @15%: 0.65/4.35 ≠ 0.66/4.34).
            var extendedUnitPrice = item.UnitPrice + chosenModifierTotal;
            InvoiceLineCalculation costed;
            // Normal lines follow the prices-include-tax setting, while scale lines follow their
            // label. On the inclusive path unitPrice becomes the net unit price; on the exclusive
            // path it is the price plus modifiers. Both paths subtract manual, promotion and
            // redemption discounts together.
            if (item.ScaleBarcode is null ? taxPricesIncludeTax : scaleInclusive)
            {
                var (netUnitPrice, calc) = TaxInclusivePricing.CalculateLine(item.Quantity, extendedUnitPrice,
                    item.DiscountAmount + promoDiscount + redeemShare, taxRate);
                costed = calc;
                unitPrice = netUnitPrice;
            }
            else
            {
                unitPrice = extendedUnitPrice;
                costed = InvoiceCalculator.CalculateLine(item.Quantity, extendedUnitPrice,
                    item.DiscountAmount + promoDiscount + redeemShare, taxRate);
            }
            calculatedLines.Add(costed);
            // UnitCost starts as average cost times the unit factor. It is replaced below when
            // serial devices carry their own cost.
            var line = new SalesInvoiceLine
            {
                WarehouseId = warehouseId,
                ProductId = product.Id,
                ProductName = product.NameAr,
                Quantity = item.Quantity,
                UnitPrice = unitPrice,
                UnitCost = product.Cost * (unit?.BaseFactor ?? 1m),
                UnitSnapshotJson = unit is null ? null : JsonSerializer.Serialize(unit),
                ProductNameEn = product.NameEn,
                CategoryId = product.CategoryId,
                UnitCode = unit?.StandardCode,
                TaxCategory = tax.Category,
                TaxReasonCode = tax.ReasonCode,
                TaxReasonText = tax.ReasonText,
                LineNote = string.IsNullOrWhiteSpace(item.LineNote) ? null : item.LineNote.Trim(),
                ModifierUnitPrice = chosenModifierTotal,
                PromotionName = bestOffer?.NameAr,
                PromotionDiscount = promoDiscount,
                ModifiersJson = JsonSerializer.Serialize(chosenModifiers.Select(x => new { x.Id, x.NameAr, x.NameEn, x.Price }).ToList()),
                DiscountAmount = costed.Discount,
                TaxRate = taxRate,
                TaxAmount = costed.Tax,
                LineTotal = costed.Total,
                CreatedById = userId
            };
            (var serialNumbers, var valuedLayerBase, var valuedUnits) = await new SerialInventoryService(db)
                .SellWithCostAsync(product, warehouseId, baseQty, item.SerialNumbers, invoice.Id, line.Id, userId, cancellationToken);
            line.SerialNumbersJson = serialNumbers;
            invoice.Lines.Add(line);
            // The product entity is shared by every line for the same product, so the stock check
            // on a later line sees the quantity already taken by earlier lines.
            var previousQty = product.CurrentQuantity;
            product.CurrentQuantity -= baseQty;
            product.UpdatedById = userId;
            db.InventoryMovements.Add(new InventoryMovement
            {
                PostingWarehouseId = warehouseId,
                AllowNegativeWarehouseStock = allowUnavailableStock || product.Id == repairLabourProductId,
                ProductId = product.Id,
                Type = InventoryMovementType.Sale,
                QuantityChange = -baseQty,
                BalanceBefore = previousQty,
                BalanceAfter = product.CurrentQuantity,
                ReferenceType = nameof(SalesInvoice),
                ReferenceId = invoice.Id,
                CreatedById = userId
            });
            // Take baseQty 3, average cost 100 and one device valued at 150. The true total is 150
            // + 2 × 100 = 350, not 300, so UnitCost becomes 350 divided by the line quantity and
            // the cost ledger is corrected by -350.
            if (valuedUnits > 0)
            {
                // الأجهزة المسلسلة تُكلَّف بتكلفة شرائها، وبقية الكمية بالمتوسط.
                var averageCost = product.Cost;
                var truthTotal = InventoryAverageCost.Round(valuedLayerBase + (baseQty - valuedUnits) * averageCost);
                if (truthTotal != InventoryAverageCost.Round(baseQty * averageCost))
                {
                    line.UnitCost = InventoryAverageCost.Round(truthTotal / line.Quantity);
                    await new InventoryCostLedger(db).CorrectAsync(product, previousQty,
                        averageCost, -baseQty, -truthTotal, InventoryCostEventKind.SpecificCostSale,
                        nameof(SalesInvoice), invoice.Id, userId,
                        "بيع أجهزة بتكلفة شرائها / Devices sold at their own cost: " + string.Join(", ", SerialNumber.Read(serialNumbers)),
                        cancellationToken);
                }
            }
        }
        // An approval covers manual discounts only up to its limit. Promotion and points discounts
        // are not part of discountTotal.
        if (discountApproved && discountTotal > discountApproval!.Limit)
            throw SupervisorApprovalSignal.Mark(new InvalidOperationException($"الخصم اليدوي {discountTotal:N2} يتجاوز ما وافق عليه المشرف {discountApproval.Limit:N2}. / Manual discount {discountTotal:N2} exceeds the supervisor's approved {discountApproval.Limit:N2}."), "SalesDiscount");
        // Without a supervisor approval already in use, SalesDiscountLimit.RequireAsync checks the
        // declared gross against the discount total, and its result says whether an approval was
        // consumed.
        if (!discountApproved)
            discountApproved = await SalesDiscountLimit.RequireAsync(db, userId, declaredGross, discountTotal, cancellationToken, discountApproval);
        // A consumed approval is stamped with the time and this invoice's id.
        if (discountApproved)
        {
            discountApproval!.UsedAtUtc = DateTime.UtcNow;
            discountApproval.UsedDocumentId = invoice.Id;
        }
        var totals = InvoiceCalculator.CalculateInvoice(calculatedLines);

        // The payments must match the calculated grand total exactly. For installment checkout,
        // installment.Amount alone is the payment total.
        var paymentTotal = installment is null
            ? Math.Round(input.Payments.Sum(x => x.Amount), 2, MidpointRounding.AwayFromZero)
            : installment.Amount;
        if (paymentTotal != totals.GrandTotal) throw new InvalidOperationException($"إجمالي طرق الدفع ({paymentTotal:N2}) لا يساوي الفاتورة ({totals.GrandTotal:N2}).");
        invoice.Subtotal = totals.Subtotal;
        invoice.DiscountTotal = totals.DiscountTotal;
        invoice.TaxTotal = totals.TaxTotal;
        invoice.GrandTotal = totals.GrandTotal;
        // Credit payments count as due, and every other payment counts as paid.
        invoice.PaidTotal = installment is null
            ? input.Payments.Where(x => x.Method != PaymentMethod.Credit).Sum(x => x.Amount)
            : installment.Amount;
        invoice.DueTotal = input.Payments.Where(x => x.Method == PaymentMethod.Credit).Sum(x => x.Amount);
        // A credit limit of 0 means no limit. With a balance of 800, a limit of 1000 and 300 due,
        // the new balance of 1100 is rejected, and the message shows 200 available.
        if (invoice.DueTotal > 0)
        {
            var newBalance = customer!.CurrentBalance + invoice.DueTotal;
            if (customer.CreditLimit > 0 && newBalance > customer.CreditLimit)
                throw new InvalidOperationException($"تجاوز البيع الحد الائتماني للعميل. المتاح {Math.Max(0, customer.CreditLimit - customer.CurrentBalance):N2} ر.س.");
            customer.CurrentBalance = newBalance;
            customer.UpdatedById = userId;
        }

        // Every payment is recorded on the invoice. Credit payments post no account entry here;
        // their amount goes to receivables below.
        foreach (var payment in input.Payments)
        {
            invoice.Payments.Add(new SalesPayment
            {
                Method = payment.Method,
                Amount = payment.Amount,
                Reference = payment.Reference,
                CreatedById = userId
            });
            if (payment.Method == PaymentMethod.Credit) continue;
            // The shift cash account is passed so the resolver can use it. Each balance change is
            // logged with its before and after values.
            var account = await SalesPaymentAccount.ResolveAsync(db, payment.Method, cashAccountId, cancellationToken, userId);
            var previous = account.Balance;
            account.Balance += payment.Amount;
            account.UpdatedById = userId;
            db.AccountEntries.Add(new AccountEntry
            {
                AccountId = account.Id, Type = FinancialEntryType.SalePayment, Amount = payment.Amount,
                BalanceBefore = previous, BalanceAfter = account.Balance,
                ReferenceType = nameof(SalesInvoice), ReferenceId = invoice.Id,
                Description = $"مبيعات {invoice.InvoiceNumber}", CreatedById = userId
            });
        }

        // The installment is posted after the regular payments, and its payment record is handed
        // to fiscal archiving.
        var installmentPayment = installment is null ? null : await AddInstallmentAsync(invoice, installment, userId, cancellationToken);
        // Card fees are applied once, to the summed POS payments, against the resolved POS account
        // and the invoice's shift.
        var cardPayment = input.Payments.Where(p => p.Method == PaymentMethod.Card).Sum(p => p.Amount);
        if (cardPayment > 0)
        {
            var pos = await SalesPaymentAccount.ResolveAsync(db, PaymentMethod.Card,
                cashAccountId, cancellationToken, userId);
            await CardFeePosting.ApplyAsync(db, nameof(SalesInvoice), invoice.Id,
                pos.Id, invoice.CashShiftId, cardPayment, userId, cancellationToken);
        }
        // The due amount raises account number 1201, which must exist and be active.
        if (invoice.DueTotal > 0)
        {
            var receivables = await db.FinancialAccounts.SingleOrDefaultAsync(
                x => x.Number == "1201" && x.IsActive && !x.IsDeleted, cancellationToken)
                ?? throw new InvalidOperationException("حساب ذمم العملاء غير موجود أو غير فعال.");
            var previous = receivables.Balance;
            receivables.Balance += invoice.DueTotal;
            receivables.UpdatedById = userId;
            db.AccountEntries.Add(new AccountEntry
            {
                AccountId = receivables.Id, Type = FinancialEntryType.CreditSale, Amount = invoice.DueTotal,
                BalanceBefore = previous, BalanceAfter = receivables.Balance,
                ReferenceType = nameof(SalesInvoice), ReferenceId = invoice.Id,
                Description = $"بيع آجل {invoice.InvoiceNumber} - {customer!.Name}", CreatedById = userId
            });
        }

        // Revenue is posted as a negative balance movement of Subtotal minus DiscountTotal, which
        // excludes tax, matching RevenueExcludesTax.
        var revenue = await db.FinancialAccounts.SingleOrDefaultAsync(x => x.Number == "4101" && x.IsActive && !x.IsDeleted, cancellationToken)
            ?? throw new InvalidOperationException("حساب إيرادات المبيعات غير موجود أو غير فعال.");
        var revenueBefore = revenue.Balance;
        revenue.Balance -= invoice.Subtotal - invoice.DiscountTotal;
        revenue.UpdatedById = userId;
        db.AccountEntries.Add(new AccountEntry
        {
            AccountId = revenue.Id, Type = FinancialEntryType.SalesRevenue, Amount = -(invoice.Subtotal - invoice.DiscountTotal),
            BalanceBefore = revenueBefore, BalanceAfter = revenue.Balance,
            ReferenceType = nameof(SalesInvoice), ReferenceId = invoice.Id,
            Description = $"إيراد فاتورة {invoice.InvoiceNumber}", CreatedById = userId
        });

        // Output VAT is posted only when there is tax, and with the same negative sign as revenue.
        // SingleAsync throws if the VAT-OUT account is missing.
        if (invoice.TaxTotal != 0m)
        {
            var vat = await db.FinancialAccounts.SingleAsync(x => x.Number == "VAT-OUT" && x.IsActive && !x.IsDeleted, cancellationToken);
            var outputVatBefore = vat.Balance;
            vat.Balance -= invoice.TaxTotal;
            db.AccountEntries.Add(new AccountEntry
            {
                AccountId = vat.Id, Type = FinancialEntryType.SalesRevenue, Amount = -invoice.TaxTotal,
                BalanceBefore = outputVatBefore, BalanceAfter = vat.Balance,
                ReferenceType = nameof(SalesInvoice), ReferenceId = invoice.Id,
                Description = $"Output VAT {invoice.InvoiceNumber}", CreatedById = userId
            });
        }

        // Points are earned on the net after all discounts, redemption included. A net of 95 with
        // a SpendPerPoint of 10 earns 9. The redeem entry is written before the earn entry so
        // their BalanceAfter values chain.
        if (customer is not null && loyalty.Enabled)
        {
            invoice.PointsRedeemed = input.RedeemPoints;
            invoice.LoyaltyDiscount = redemptionValue;
            if (input.RedeemPoints > 0)
            {
                customer.LoyaltyPoints -= input.RedeemPoints;
                db.LoyaltyEntries.Add(new LoyaltyEntry { CustomerId = customer.Id, ReferenceId = invoice.Id, Kind = "Redeem", Points = -input.RedeemPoints, BalanceAfter = customer.LoyaltyPoints, Description = invoice.InvoiceNumber, CreatedById = userId });
            }
            invoice.PointsEarned = (int)Math.Floor((invoice.Subtotal - invoice.DiscountTotal) / loyalty.SpendPerPoint);
            customer.LoyaltyPoints += invoice.PointsEarned;
            if (invoice.PointsEarned > 0)
                db.LoyaltyEntries.Add(new LoyaltyEntry { CustomerId = customer.Id, ReferenceId = invoice.Id, Kind = "Earn", Points = invoice.PointsEarned, BalanceAfter = customer.LoyaltyPoints, Description = invoice.InvoiceNumber, CreatedById = userId });
        }

        // أرشفة ضريبية قبل الحفظ لتُحفظ مع الفاتورة في عملية واحدة.
        await new FiscalService(db, licenses, units).ArchiveAsync(invoice, input.InvoiceType, userId, cancellationToken, installmentPayment);
        // The quote is marked Converted in the same write, so a rollback leaves it Saved and
        // convertible again.
        if (quoteLines is not null)
        {
            sourceQuote!.Status = DraftStatus.Converted;
            sourceQuote.ConvertedInvoiceId = invoice.Id;
            sourceQuote.ConvertedAtUtc = DateTime.UtcNow;
            sourceQuote.UpdatedById = userId;
        }
        // The invoice is added last. The single SaveChangesAsync stores it together with every
        // tracked change, and only then is the write committed.
        db.SalesInvoices.Add(invoice);
        await db.SaveChangesAsync(cancellationToken);
        await atomic.CommitAsync(cancellationToken);
        return new CompletedSale(invoice.Id, invoice.InvoiceNumber, invoice.GrandTotal, invoice.PaidTotal, invoice.DueTotal);
        }
        catch (Exception)
        {
            // Clearing the tracker drops half-built invoices and changed balances, so a later save
            // on the same context cannot pick them up.
            await atomic.RollbackAsync(CancellationToken.None);
            db.ChangeTracker.Clear();
            throw;
        }
    }

    /// <summary>
    /// A line's priced value as the cashier entered it: quantity times unit price less the line
    /// discount, rounded to cents, never below zero. Loyalty redemption may not exceed the sum.
    /// </summary>
    private static decimal PricedNet(SaleLineInput line) =>
        Math.Max(0m, Math.Round(line.Quantity * line.UnitPrice - line.DiscountAmount, 2, MidpointRounding.AwayFromZero));
}
