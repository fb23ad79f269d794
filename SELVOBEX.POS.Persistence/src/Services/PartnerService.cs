/*
 * Lists, loads and saves customer and supplier records through one EF Core context that every
 * method shares. Searches filter by name, number or mobile, take one page of rows, flag the system
 * cash party and then swap each row's stored opening for its approved opening, which is the
 * opening posting plus its corrections. Saves run inside one atomic write that validates the
 * input, numbers new records and normalises fields. For a new record with a nonzero opening, a
 * save also checks the permission and books a two-sided ledger entry. On edits the submitted
 * opening must equal the approved one.
 */
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Partners;
using SELVOBEX.POS.Domain.Finance;
using SELVOBEX.POS.Domain.Partners;
using System.Text.RegularExpressions;

namespace SELVOBEX.POS.Persistence.Services;

public sealed class PartnerService : IPartnerService
{
    private PosDbContext Db;

    public PartnerService(PosDbContext db) => Db = db;

    public async Task<IReadOnlyList<PartnerListItem>> SearchCustomersAsync(string query, int page, int pageSize, CancellationToken cancellationToken = default)
    {
        IQueryable<Customer> source = Db.Customers.AsNoTracking().Where(x => !x.IsDeleted);

        if (!string.IsNullOrWhiteSpace(query))
        {
            string term = query.Trim();
            // A blank or whitespace query skips this filter, so every non-deleted customer is
            // listed; a null mobile never matches.
            source = source.Where(x => x.Name.Contains(term) || x.Number.Contains(term) || x.Mobile != null && x.Mobile.Contains(term));
        }

        Guid? cashId = await CashPartyGuard.GetIdAsync(Db, true, cancellationToken);

        // Page numbers below 1 count as 1 and the size is clamped to 10–200; for example page 3
        // with size 5 becomes skip 20, take 10.
        List<PartnerListItem> pageRows = await source
            .OrderBy(x => x.Number)
            .Skip((Math.Max(page, 1) - 1) * Math.Clamp(pageSize, 10, 200))
            .Take(Math.Clamp(pageSize, 10, 200))
            .Select(x => new PartnerListItem(
                x.Id,
                x.Number,
                x.Name,
                x.Mobile,
                x.OpeningBalance,
                x.IsActive,
                x.CurrentBalance,
                x.CreditLimit,
                x.NameEn))
            .ToListAsync(cancellationToken);

        // The cash flag is set in memory on the fetched page, using the cash id looked up for
        // customers.
        PartnerListItem[] rows = pageRows
            .Select(x => x with { IsSystemCash = SystemCashParties.Matches(true, x.Id, x.Number, x.Name, cashId) })
            .ToArray();

        // The opening shown comes from the opening ledger rather than the balance cell.
        return await PresentOpeningsAsync(rows, customer: true, cancellationToken);
    }

    public async Task<IReadOnlyList<PartnerListItem>> SearchSuppliersAsync(string query, int page, int pageSize, CancellationToken cancellationToken = default)
    {
        // The cash id is passed into the query so that the cash supplier sorts ahead of the
        // others.
        Guid? cashId = await CashPartyGuard.GetIdAsync(Db, false, cancellationToken);

        IReadOnlyList<PartnerListItem> rows = await SearchAsync(Db.Suppliers.AsNoTracking(), query, page, pageSize, cancellationToken, cashId);

        PartnerListItem[] flaggedRows = rows
            .Select(x => x with { IsSystemCash = SystemCashParties.Matches(false, x.Id, x.Number, x.Name, cashId) })
            .ToArray();

        return await PresentOpeningsAsync(flaggedRows, customer: false, cancellationToken);
    }

    public async Task<PartnerInput?> GetAsync(bool customer, Guid id, CancellationToken cancellationToken = default)
    {
        BusinessPartner? value = customer
            ? await Db.Customers.AsNoTracking().SingleOrDefaultAsync(x => x.Id == id, cancellationToken)
            : await Db.Suppliers.AsNoTracking().SingleOrDefaultAsync(x => x.Id == id, cancellationToken);

        // Returns null when no row has this id; the opening is the approved value rather than the
        // stored column, and suppliers always get a credit limit of 0.
        return value is null ? null : new PartnerInput(
            value.Id,
            value.Number,
            value.Name,
            value.Mobile,
            value.TaxNumber,
            value.CommercialRegistration,
            value.Address,
            await ApprovedOpeningAsync(customer, value.Id, value.OpeningBalance, cancellationToken),
            value is Customer ? ((Customer)value).CreditLimit : 0m,
            value.Notes,
            value.IsActive,
            value.Street,
            value.Building,
            value.District,
            value.City,
            value.PostalCode,
            value.Country,
            value.OtherIdType,
            value.OtherId, value.NameEn);
    }

    public Task<Guid> SaveCustomerAsync(PartnerInput input, Guid userId, CancellationToken cancellationToken = default)
    {
        // The prefix only shapes generated numbers, giving for example C000042 for customers and
        // S000042 for suppliers.
        return SaveAsync<Customer>(input, "C", userId, cancellationToken);
    }

    public Task<Guid> SaveSupplierAsync(PartnerInput input, Guid userId, CancellationToken cancellationToken = default)
    {
        return SaveAsync<Supplier>(input, "S", userId, cancellationToken);
    }

    private async Task<Guid> SaveAsync<T>(PartnerInput input, string prefix, Guid userId, CancellationToken cancellationToken) where T : BusinessPartner, new()
    {
        // A party row and its opening posting are saved as one unit.
        await using AtomicWrite.Lease tx = await AtomicWrite.BeginAtomicAsync(Db, cancellationToken);
        try
        {
            // Any exception rolls back the party row and the ledger rows together.
            Guid id = await SaveCoreAsync<T>(input, prefix, userId, cancellationToken);
            await tx.CommitAsync(cancellationToken);
            return id;
        }
        catch
        {
            // The rollback uses CancellationToken.None so a cancelled request still undoes the
            // write.
            await tx.RollbackAsync(CancellationToken.None);
            // Clearing the tracker drops the unsaved party, posting and entries, so a later
            // SaveChanges on this shared context will not write them.
            Db.ChangeTracker.Clear();
            throw;
        }
    }

    private async Task<Guid> SaveCoreAsync<T>(PartnerInput input, string prefix, Guid userId, CancellationToken cancellationToken) where T : BusinessPartner, new()
    {
        if (string.IsNullOrWhiteSpace(input.Name))
        {
            throw new ArgumentException("الاسم مطلوب.");
        }

        // Because && binds tighter than ||, this rejects a negative opening only on a new record,
        // but rejects a negative credit limit on every save.
        if (!input.Id.HasValue && input.OpeningBalance < 0 || input.CreditLimit < 0)
            throw new ArgumentException("الافتتاح السالب يسجل من صفحة الأرصدة الافتتاحية، والحد الائتماني لا يكون سالبًا / Record negative openings on the Opening balances page; credit limits cannot be negative");

        T value;
        if (input.Id is Guid id)
        {
            // SingleAsync throws when the id does not exist, which aborts the save through the
            // rollback in SaveAsync.
            value = await Db.Set<T>().SingleAsync(x => x.Id == id, cancellationToken);
            value.UpdatedById = userId;
            decimal approved = await ApprovedOpeningAsync(typeof(T) == typeof(Customer), value.Id, value.OpeningBalance, cancellationToken);
            // For example, if the posting is 250 and a correction adds 50, the approved opening is
            // 300: input 300 passes and 350 throws. The opening cannot be changed from the card
            // once set.
            if (input.OpeningBalance != approved)
                throw new InvalidOperationException("الافتتاح المعتمد لا يعدل من البطاقة؛ استخدم مستند تصحيح بصلاحية / Approved openings cannot be edited on the party card; use a correction document");
        }
        else
        {
            // The count covers every row, including rows any global query filter hides. With 41
            // rows and a blank number, the new number is prefix plus 000042.
            int count = await Db.Set<T>().IgnoreQueryFilters().CountAsync(cancellationToken);
            value = new T
            {
                Number = string.IsNullOrWhiteSpace(input.Number) ? $"{prefix}{count + 1:D6}" : input.Number.Trim(),
                CreatedById = userId
            };
            Db.Set<T>().Add(value);
        }

        await CashPartyGuard.RegisterIfLegacyAsync(Db, typeof(T) == typeof(Customer), value, userId, cancellationToken);

        value.Name = input.Name.Trim();
        value.Mobile = NullIfEmpty(input.Mobile);
        value.TaxNumber = NullIfEmpty(input.TaxNumber);
        value.CommercialRegistration = NullIfEmpty(input.CommercialRegistration);
        value.Address = NullIfEmpty(input.Address);
        value.NameEn = NullIfEmpty(input.NameEn);
        value.Street = NullIfEmpty(input.Street);
        value.Building = NullIfEmpty(input.Building);
        value.District = NullIfEmpty(input.District);
        value.City = NullIfEmpty(input.City);
        value.PostalCode = NullIfEmpty(input.PostalCode);
        // Only null falls back to SA; an empty or blank country becomes an empty string and fails
        // the two-letter check below.
        value.Country = (input.Country ?? "SA").Trim().ToUpperInvariant();
        value.OtherIdType = NullIfEmpty(input.OtherIdType);
        value.OtherId = NullIfEmpty(input.OtherId);
        // When no address is given, one is built from street, district and city, skipping blanks
        // and joining them with an Arabic comma.
        if (value.Address is null && !string.IsNullOrWhiteSpace(value.Street))
            value.Address = string.Join("، ", new[] { value.Street, value.District, value.City }
                .Where(x => !string.IsNullOrWhiteSpace(x)));
        if (!Regex.IsMatch(value.Country, "^[A-Z]{2}$"))
            throw new ArgumentException("Country code must have two letters / رمز الدولة حرفان");

        // A new party opening is posted to the ledger against opening balance equity.
        if (!input.Id.HasValue && input.OpeningBalance != 0)
        {
            await PermissionQueries.RequirePermissionAsync(Db, userId, "accounts.opening.manage", cancellationToken);
            bool isCustomer = typeof(T) == typeof(Customer);
            Guid targetId = value.Id;
            string number = value.Number;
            string name = value.Name;
            Guid? activeCashId = await CashPartyGuard.GetIdAsync(Db, isCustomer, cancellationToken);
            // The system cash party cannot carry a credit opening, so the save stops before any
            // posting is added.
            if (SystemCashParties.Matches(isCustomer, targetId, number, name, activeCashId))
            {
                throw new InvalidOperationException("الطرف النقدي لا يقبل افتتاح ذمم / Cash party cannot have a credit opening");
            }
            // SingleAsync requires exactly one active, non-deleted account with this number, or
            // the save fails.
            FinancialAccount target = await Db.FinancialAccounts.SingleAsync(
                a => a.Number == (isCustomer ? "1201" : "2101") && a.IsActive && !a.IsDeleted, cancellationToken);
            FinancialAccount equity = await FinanceAdministrationService.SystemAccount(
                Db, "3104", "حقوق ملكية — أرصدة افتتاحية / Opening balance equity",
                AccountType.Equity, userId, cancellationToken);
            OpeningBalancePosting posting = new()
            {
                Kind = isCustomer ? "Customer" : "Supplier",
                TargetId = value.Id,
                AccountId = target.Id,
                Amount = input.OpeningBalance,
                EffectiveAtUtc = DateTime.UtcNow,
                Reason = "افتتاح الطرف عند إنشائه / Party opening at creation",
                CreatedById = userId
            };
            Db.OpeningBalancePostings.Add(posting);
            // Worked signs: a customer opening of 500 adds +500 to the target account and -500 to
            // equity. A supplier opening of 500 adds -500 to the target account and +500 to
            // equity.
            decimal debit = isCustomer ? input.OpeningBalance : -input.OpeningBalance;
            foreach ((FinancialAccount account, decimal amount) in new[] { (target, debit), (equity, -debit) })
            {
                CashOverShort.Entry(Db, account, amount, "OpeningBalancePosting", posting.Id,
                    posting.Reason, userId);
                // The code relies on Entry having tracked a matching entry; Last takes the newest
                // one for this account and posting and marks it as an opening. If none matches,
                // Last throws.
                Db.AccountEntries.Local.Last(e => e.AccountId == account.Id
                    && e.ReferenceId == posting.Id).Type = FinancialEntryType.OpeningBalance;
            }
            // The current balance starts at the signed opening exactly as entered, for suppliers
            // as well as customers.
            value.CurrentBalance = input.OpeningBalance;
        }

        if (value is Customer customer)
        {
            customer.CreditLimit = input.CreditLimit;
        }
        value.Notes = NullIfEmpty(input.Notes);
        value.IsActive = input.IsActive;
        await CashPartyGuard.RegisterIfLegacyAsync(Db, typeof(T) == typeof(Customer), value, userId, cancellationToken);
        // A single SaveChanges writes the party, the posting and both entries; the commit in
        // SaveAsync follows it.
        await Db.SaveChangesAsync(cancellationToken);
        return value.Id;
    }

    /// <summary>
    /// The approved opening of a party: its opening posting plus all corrections,
    /// or <paramref name="legacy"/> when the party has no posting.
    /// </summary>
    private async Task<decimal> ApprovedOpeningAsync(bool customer, Guid id, decimal legacy, CancellationToken ct)
    {
        string kind = customer ? "Customer" : "Supplier";
        // SingleOrDefault assumes at most one posting per kind and party, and a duplicate throws.
        // Parties with no posting fall back to the stored column.
        OpeningBalancePosting? posting = await Db.OpeningBalancePostings.AsNoTracking()
            .SingleOrDefaultAsync(p => p.Kind == kind && p.TargetId == id, ct);
        if (posting is null)
            return legacy;
        // Summing an empty list yields 0, so a posting with no corrections returns its own amount.
        decimal sum = posting.Amount + (await Db.OpeningBalanceCorrections.AsNoTracking()
            .Where(c => c.PostingId == posting.Id)
            .Select(c => c.Delta)
            .ToListAsync(ct)).Sum();
        return sum;
    }

    /// <summary>
    /// Replaces the opening of each listed row that has an opening posting
    /// with the posting amount plus its corrections.
    /// </summary>
    private async Task<IReadOnlyList<PartnerListItem>> PresentOpeningsAsync(
        IReadOnlyList<PartnerListItem> rows, bool customer, CancellationToken ct)
    {
        // Two queries cover the whole page, one for postings and one for corrections, instead of
        // one query per row.
        string kind = customer ? "Customer" : "Supplier";
        Guid[] ids = rows.Select(r => r.Id).ToArray();
        List<OpeningBalancePosting> postings = await Db.OpeningBalancePostings.AsNoTracking()
            .Where(p => p.Kind == kind && ids.Contains(p.TargetId)).ToListAsync(ct);
        Guid[] postingIds = postings.Select(p => p.Id).ToArray();
        List<OpeningBalanceCorrection> changes = await Db.OpeningBalanceCorrections.AsNoTracking()
            .Where(c => postingIds.Contains(c.PostingId)).ToListAsync(ct);
        // ToDictionary throws if two postings share a target, which keeps the same one-posting
        // rule as ApprovedOpeningAsync.
        Dictionary<Guid, decimal> amounts = postings.ToDictionary(p => p.TargetId, p => p.Amount + changes
            .Where(c => c.PostingId == p.Id).Sum(c => c.Delta));
        // Rows without a posting keep the opening read from the record.
        return rows.Select(r => amounts.TryGetValue(r.Id, out decimal a) ? r with { OpeningBalance = a } : r).ToArray();
    }

    /// <summary>
    /// Returns the trimmed value, or null for empty or whitespace input.
    /// </summary>
    private static string? NullIfEmpty(string value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private static async Task<IReadOnlyList<PartnerListItem>> SearchAsync<T>(IQueryable<T> source, string query, int page, int pageSize, CancellationToken cancellationToken, Guid? cashId = null) where T : BusinessPartner
    {
        if (!string.IsNullOrWhiteSpace(query))
        {
            string term = query.Trim();
            source = source.Where(x => x.Name.Contains(term) || x.Number.Contains(term) || x.Mobile != null && x.Mobile.Contains(term));
        }

        return await source
            .OrderByDescending(x => x.Id == cashId)
            .ThenBy(x => x.Number)
            .Skip((Math.Max(page, 1) - 1) * Math.Clamp(pageSize, 10, 200))
            .Take(Math.Clamp(pageSize, 10, 200))
            .Select(x => new PartnerListItem(x.Id, x.Number, x.Name, x.Mobile, x.OpeningBalance, x.IsActive,
                x.CurrentBalance, 0m, x.NameEn))
            .ToListAsync(cancellationToken);
    }
}
