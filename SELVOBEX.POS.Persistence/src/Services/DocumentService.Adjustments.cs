/*
 * Applies one signed change to a product's stock or to a money account's balance, and adds a
 * matching inventory movement or account entry tied to the document id and reference. Stock
 * changes refuse to go below zero unless negative stock is allowed. Money going out is checked by
 * CashGuard, and when deleting a cash-type account may not go below zero. The changes and records
 * are only added to the context here and are never saved in this code.
 */
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Finance;
using SELVOBEX.POS.Domain.Catalog;
using SELVOBEX.POS.Domain.Finance;
using SELVOBEX.POS.Domain.Inventory;

namespace SELVOBEX.POS.Persistence.Services;

public sealed partial class DocumentService : IDocumentService
{
    private async Task AdjustStockAsync(Guid id, bool isReturn, string reason, string reference, bool allowNegative,
        Guid productId, decimal delta, Guid? warehouseId)
    {
        // A zero change returns before loading the product, so no movement row is written.
        if (delta == decimal.Zero)
        {
            return;
        }
        Product product = await db.Products.SingleAsync(x => x.Id == productId);
        decimal quantityBefore = product.CurrentQuantity;
        // For example, quantity 3 with delta -5 gives -2 and throws, while delta -3 gives 0 and
        // passes.
        if (!allowNegative && quantityBefore + delta < decimal.Zero)
        {
            throw new InvalidOperationException("المخزون لا يكفي للصنف " + product.NameAr + ".");
        }
        product.CurrentQuantity += delta;
        product.UpdatedById = user.UserId;
        // A null warehouse posts to Warehouse.MainId, and a return is always typed as a purchase or
        // sales return, after the reference, whatever the sign of delta.
        db.InventoryMovements.Add(new InventoryMovement
        {
            PostingWarehouseId = warehouseId ?? Warehouse.MainId,
            AllowNegativeWarehouseStock = allowNegative,
            ProductId = product.Id,
            QuantityChange = delta,
            BalanceBefore = quantityBefore,
            BalanceAfter = product.CurrentQuantity,
            Type = isReturn
                ? reference == "PurchaseInvoice" ? InventoryMovementType.PurchaseReturn : InventoryMovementType.SalesReturn
                : delta > decimal.Zero ? InventoryMovementType.PositiveAdjustment : InventoryMovementType.NegativeAdjustment,
            ReferenceType = reference,
            ReferenceId = id,
            Notes = reason,
            CreatedById = user.UserId
        });
    }

    private async Task AdjustAccountAsync(Guid id, DocumentDetails before, bool isReturn, bool deleting, string reason,
        string reference, Guid accountId, decimal amount)
    {
        if (amount == decimal.Zero)
        {
            return;
        }
        FinancialAccount account = await db.FinancialAccounts.SingleAsync(x => x.Id == accountId);
        // A negative amount takes money out, so CashGuard is passed its positive value.
        if (amount < decimal.Zero)
        {
            await CashGuard.RequireAvailableAsync(db, account, -amount, CancellationToken.None);
        }
        bool cashAccount = account.Type is AccountType.Cash or AccountType.Bank or AccountType.Wallet;
        // For example, balance 100 with amount -150 gives -50 and throws when deleting.
        if (deleting && cashAccount && account.Balance + amount < decimal.Zero)
        {
            throw new InvalidOperationException("الرصيد لا يكفي لعكس المدفوع؛ استخدم المعالجة المحاسبية / Insufficient funds to reverse the payment");
        }
        decimal balanceBefore = account.Balance;
        account.Balance += amount;
        db.AccountEntries.Add(new AccountEntry
        {
            AccountId = account.Id,
            Type = FinancialEntryType.Adjustment,
            Amount = amount,
            BalanceBefore = balanceBefore,
            BalanceAfter = account.Balance,
            ReferenceType = reference,
            ReferenceId = id,
            Description = $"{(isReturn ? "مرتجع" : "تعديل")} {before.Header.Number}: {reason}",
            CreatedById = user.UserId
        });
    }
}
