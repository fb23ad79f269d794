/*
 * A money account of the ledger (cash box, bank, card clearing, expense ...). Its Balance is the
 * stored running balance that AccountEntries move; the database does not derive it. System
 * accounts are created by the program and cannot be removed by the user.
 */
using SELVOBEX.POS.Domain.Common;

namespace SELVOBEX.POS.Domain.Finance;

public sealed class FinancialAccount : SoftDeletableEntity
{
    public string Number { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public AccountType Type { get; set; }
    public decimal Balance { get; set; }
    public bool IsActive { get; set; } = true;
    public bool IsSystem { get; set; }
    public bool ShowOnDashboard { get; set; }
}
