using System.Security.Cryptography;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Persistence;
using SELVOBEX.POS.Domain.Entities;
using SELVOBEX.POS.Domain.Enums;

namespace SELVOBEX.WebManager;

internal static partial class WebDocumentsApi
#pragma warning restore ASPDEPR008
{
    internal static async Task<IResult> GetShiftReport(HttpContext context, ICurrentUser user, PosDbContext db)
    {
        // The admin check runs before any query, so a non-admin caller gets a 403 without touching
        // the database.
        if (!user.IsAdmin)
        {
            return Results.Forbid();
        }

        var companyId = user.CompanyId;
        var periodDate = GetRequiredDate(context.Request.Query, "periodDate");
        // A warehouse id from the query string wins over the user's own warehouse; a result of
        // zero or below counts as none chosen and yields a 400.
        var warehouseId = GetWarehouseId(context.Request.Query) ?? user.WarehouseId;
        if (warehouseId <= 0)
        {
            return Results.BadRequest(new { error = "Warehouse is required to build the period documents." });
        }

        // The day is treated as a UTC calendar day, and every query uses the half-open range from
        // dayStart up to but excluding dayEnd, so a record stamped exactly at dayEnd belongs to
        // the next day's report.
        var dayStart = DateTime.SpecifyKind(periodDate.Date, DateTimeKind.Utc);
        var dayEnd = dayStart.AddDays(1);
        var warehouses = await db.Warehouses.AsNoTracking()
            .Where(x => x.CompanyId == companyId)
            .ToDictionaryAsync(x => x.Id, x => x.Name);
        var units = await db.Units.AsNoTracking()
            .Where(x => x.CompanyId == companyId)
            .ToDictionaryAsync(x => x.Id, x => new { x.UnitCode, x.UnitName });
        var products = await db.Products.AsNoTracking()
            .Where(x => x.CompanyId == companyId)
            .ToDictionaryAsync(x => x.Id, x => new { x.ProductName, x.ProductCode });

        // The inner join means a completed document with no lines contributes nothing here.
        var salesLines = await (
                from row in db.SalesDocuments.AsNoTracking()
                join line in db.SalesDocumentLines.AsNoTracking() on row.Id equals line.SalesDocumentId
                where row.CompanyId == companyId && row.WarehouseId == warehouseId && row.CreatedAtUtc >= dayStart && row.CreatedAtUtc < dayEnd && row.Status == SalesDocumentStatus.Completed
                select new { line.ProductName, line.Quantity, line.UnitCode, line.UnitPrice, line.DiscountAmount, line.TaxAmount, line.LineTotal })
            .ToListAsync();

        var returnLines = await (
                from row in db.SalesReturnDocuments.AsNoTracking()
                join line in db.SalesReturnDocumentLines.AsNoTracking() on row.Id equals line.SalesReturnDocumentId
                where row.CompanyId == companyId && row.WarehouseId == warehouseId && row.CreatedAtUtc >= dayStart && row.CreatedAtUtc < dayEnd && row.Status == DocumentStatus.Completed
                select new { line.ProductName, line.Quantity, UnitCode = line.Unit == null ? "PCS" : line.Unit.UnitCode, line.UnitPrice, line.NetAmount, line.TaxAmount })
            .ToListAsync();

        var purchaseLines = await (
                from row in db.PurchaseDocuments.AsNoTracking()
                join line in db.PurchaseDocumentLines.AsNoTracking() on row.Id equals line.PurchaseDocumentId
                where row.CompanyId == companyId && row.WarehouseId == warehouseId && row.CreatedAtUtc >= dayStart && row.CreatedAtUtc < dayEnd && row.Status == DocumentStatus.Completed
                select new { line.ProductName, line.Quantity, UnitCode = line.Unit == null ? "PCS" : line.Unit.UnitCode, line.UnitCost, line.NetAmount, line.TaxAmount })
            .ToListAsync();

        var payments = await db.PosPayments.AsNoTracking()
            .Where(x => x.CompanyId == companyId && x.WarehouseId == warehouseId && x.CreatedAtUtc >= dayStart && x.CreatedAtUtc < dayEnd)
            .ToListAsync();
        var settlements = await db.PosChangeSettlements.AsNoTracking()
            .Where(x => x.CompanyId == companyId && x.WarehouseId == warehouseId && x.CreatedAtUtc >= dayStart && x.CreatedAtUtc < dayEnd)
            .ToListAsync();

        var lines = new List<Line>();
        var paymentPayables = new Dictionary<string, decimal>();
        var paymentReceivables = new Dictionary<string, decimal>();
        var grossSales = 0m;
        var returnSales = 0m;
        var purchaseTotal = 0m;

        foreach (var item in salesLines)
        {
            // The amount is the rounded quantity times price, less the discount, clamped at zero:
            // 3 × 1.255 = 3.765 rounds to 3.77, minus 0.50 gives 3.27, while a 5.00 discount gives
            // 0.
            var amount = Math.Max(0m, Math.Round(item.Quantity * item.UnitPrice, 2, MidpointRounding.AwayFromZero) - item.DiscountAmount);
            grossSales += amount;
        }

        // Sales lines carry the stored LineTotal as is, so the summed line totals need not equal
        // the computed sales figure.
        lines.AddRange(salesLines.Select(x => new Line(x.ProductName, x.Quantity, x.UnitCode, x.UnitPrice, x.DiscountAmount, x.TaxAmount, x.LineTotal)));

        foreach (var item in returnLines)
        {
            // Returns are summed as net, pre-tax amounts.
            returnSales += item.NetAmount;
        }

        lines.AddRange(returnLines.Select(x => new Line(
            x.ProductName,
            x.Quantity,
            x.UnitCode,
            x.UnitPrice,
            Math.Max(0m, Math.Round(x.Quantity * x.UnitPrice, 2, MidpointRounding.AwayFromZero) - x.NetAmount),
            x.TaxAmount,
            x.NetAmount + x.TaxAmount)));

        foreach (var item in purchaseLines)
        {
            purchaseTotal += item.NetAmount;
            // Purchase lines pass unit cost as the price, no discount, and net plus tax as the
            // total.
            AddLine(lines, item.ProductName, item.Quantity, item.UnitCode, item.UnitCost, 0m, item.TaxAmount, item.NetAmount + item.TaxAmount);
        }

        foreach (var item in payments)
        {
            // The method is trimmed and upper-cased, so " card" counts as CARD; a null method or
            // any other value is grouped under "TMO".
            var code = item.Method?.Trim().ToUpperInvariant() switch
            {
                "CASH" => "CASH",
                "CARD" => "CARD",
                _ => "TMO"
            };

            paymentReceivables[code] = paymentReceivables.GetValueOrDefault(code) + item.Amount;
        }

        foreach (var item in settlements)
        {
            // All change given out is booked as a cash payable, whatever method the sale used.
            paymentPayables["CASH"] = paymentPayables.GetValueOrDefault("CASH") + item.CashChange;
        }

        // Net sales subtract only returns; purchases are reported separately and never enter this
        // figure.
        var netSales = grossSales - returnSales;

        return Results.Ok(new
        {
            documentNumber = BuildShiftDocumentNumber(warehouseId, periodDate, null),
            warehouseName = warehouses.GetValueOrDefault(warehouseId, "Unknown"),
            shiftNumber = (int?)null,
            reference = (string?)null,
            periodDate = periodDate.ToString("yyyy-MM-dd"),
            lines,
            paymentPayables = BuildPaymentCodeLines(paymentPayables),
            paymentReceivables = BuildPaymentCodeLines(paymentReceivables),
            allowedPaymentPayables = new[] { "Cash" },
            allowedPaymentReceivables = new[] { "Cash", "Bank", "Mobile" },
            relatedDocuments = BuildRelatedDocuments(warehouseId, periodDate, null, salesLines.Count + returnLines.Count + purchaseLines.Count + payments.Count + settlements.Count),
            summary = new
            {
                sales = decimal.Round(grossSales, 2, MidpointRounding.AwayFromZero),
                salesReturn = decimal.Round(returnSales, 2, MidpointRounding.AwayFromZero),
                net = decimal.Round(netSales, 2, MidpointRounding.AwayFromZero),
                purchaseTotal = decimal.Round(purchaseTotal, 2, MidpointRounding.AwayFromZero),
                lineCount = lines.Count
            }
        });
    }

    internal static List<Line> ToDocumentLines(IEnumerable<ReceiptLine> receiptLines)
    {
        return receiptLines
            .Select(x => new Line(x.ProductName, x.Quantity, x.UnitSnapshot?.Name ?? x.UnitCode, x.UnitPrice, x.Discount, x.Tax, x.Total))
            .ToList();
    }

    private static string BuildShiftDocumentNumber(int warehouseId, DateTime periodDate, int? shiftNumber)
    {
        // D3 pads to at least three digits, so warehouse 7 becomes "007" while 1234 stays "1234";
        // with shift 2 the result is "007-<yyyy-MM-dd>-SHIFT2".
        var prefix = warehouseId.ToString("D3");
        var warehouseCode = $"{prefix}-{periodDate:yyyy-MM-dd}";
        return shiftNumber.HasValue ? $"{warehouseCode}-SHIFT{shiftNumber.Value}" : $"{warehouseCode}-DAILY";
    }
}
