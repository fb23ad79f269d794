/*
 * Administers the central-cashier setup: a JSON options record, branches, cashier terminals and
 * the cash, card and bank accounts tied to each terminal. Each write method follows the same
 * sequence. It checks the "settings.manage" permission, then validates its input, then opens a
 * transaction and checks business rules inside it. Then it stages changes and an audit row, and
 * calls SaveChanges before commit. On any failure it rolls back and clears the change tracker, so
 * the shared context holds no half-applied entities. Licence checks go through
 * CentralFeaturePolicy, and open-shift checks guard changes that would move a running shift's
 * money or origin.
 */
using System.Security.Cryptography; using System.Text; using System.Text.Json; using System.Text.RegularExpressions; using Microsoft.EntityFrameworkCore; using SELVOBEX.POS.Application.Identity; using SELVOBEX.POS.Domain.Auditing; using SELVOBEX.POS.Domain.Finance; using SELVOBEX.POS.Domain.Identity; using SELVOBEX.POS.Domain.Settings; using SELVOBEX.POS.Licensing; using SELVOBEX.POS.Licensing.Services;
namespace SELVOBEX.POS.Persistence.Services;
public sealed class WorkstationAdministration(PosDbContext db, ILicenseService? license = null)
{
 /// <summary>
 /// With no stored setting, the defaults are: disabled, port 5795, empty primary and company ids.
 /// Stored JSON that deserializes to null throws. Validate runs on both paths, so the defaults must
 /// also pass it.
 /// </summary>
 public async Task<CentralCashierOptions> OptionsAsync(CancellationToken ct=default){var s=await db.AppSettings.AsNoTracking().Where(x=>x.Key=="Central.Configuration").Select(x=>x.Value).SingleOrDefaultAsync(ct);var o=s is null?new CentralCashierOptions(false,5795,Guid.Empty,Guid.Empty):JsonSerializer.Deserialize<CentralCashierOptions>(s)??throw new InvalidDataException("Invalid central settings");o.Validate();return o;}
 public Task<List<BranchOption>> BranchesAsync(CancellationToken ct=default)=>db.BusinessBranches.AsNoTracking().OrderBy(x=>x.Code).Select(x=>new BranchOption(x.Id,x.Code,x.Name,x.IsActive)).ToListAsync(ct);
 /// <summary>
 /// LastSeenUtc and ClientVersion are correlated subqueries on TerminalPresences. A terminal with
 /// no presence row gets the default value for both. Terminals are ordered primary first, then by
 /// name.
 /// </summary>
 public Task<List<TerminalOption>> TerminalsAsync(CancellationToken ct=default)=>db.CashierTerminals.AsNoTracking().OrderByDescending(x=>x.IsPrimary).ThenBy(x=>x.Name).Select(x=>new TerminalOption(x.Id,x.BranchId,x.Name,x.Branch.Name,x.CashAccountId,x.IsPrimary,x.IsActive){CardAccountId=x.CardAccountId,BankAccountId=x.BankAccountId,LastSeenUtc=db.TerminalPresences.Where(p=>p.TerminalId==x.Id).Select(p=>p.LastSeenUtc).FirstOrDefault(),ClientVersion=db.TerminalPresences.Where(p=>p.TerminalId==x.Id).Select(p=>p.ClientVersion).FirstOrDefault()}).ToListAsync(ct);
 /// <summary>
 /// Lists only active, undeleted accounts of Card or Bank type, ordered by account number. These
 /// are the accounts SaveTerminalPaymentAccountsAsync will accept.
 /// </summary>
 public async Task<List<TerminalPaymentAccountOption>> PaymentAccountsAsync(Guid actor,CancellationToken ct=default){await PermissionQueries.RequirePermissionAsync(db,actor,"settings.manage",ct);return await db.FinancialAccounts.AsNoTracking().Where(x=>x.IsActive&&!x.IsDeleted&&(x.Type==AccountType.Card||x.Type==AccountType.Bank)).OrderBy(x=>x.Number).Select(x=>new TerminalPaymentAccountOption(x.Id,x.Name,x.Type)).ToListAsync(ct);}
 /// <summary>
 /// The open-shift guard runs only when either account id actually changes. Every non-null id must
 /// name an active, undeleted account of the matching type. Null ids skip validation and clear that
 /// slot. Example: card A→null with bank B unchanged runs the shift check and validates only B.
 /// </summary>
 public async Task SaveTerminalPaymentAccountsAsync(Guid terminalId,Guid? cardAccountId,Guid? bankAccountId,Guid actor,CancellationToken ct=default){await PermissionQueries.RequirePermissionAsync(db,actor,"settings.manage",ct);await using var tx=await AtomicWrite.BeginAtomicAsync(db,ct);try{var t=await db.CashierTerminals.SingleAsync(x=>x.Id==terminalId,ct);if(t.CardAccountId!=cardAccountId||t.BankAccountId!=bankAccountId){if(await HasOpenShiftAsync(t,ct))throw new InvalidOperationException("أقفل مناوبات هذا الجهاز قبل تغيير حسابات الدفع؛ تبقى عمليات المناوبة على حساباتها الحالية / Close this device's shifts before changing payment accounts");}foreach(var pair in new[]{(cardAccountId,AccountType.Card),(bankAccountId,AccountType.Bank)}.Where(x=>x.Item1.HasValue)){var type=pair.Item2;var account=pair.Item1!.Value;if(!await db.FinancialAccounts.AnyAsync(x=>x.Id==account&&x.Type==type&&x.IsActive&&!x.IsDeleted,ct))throw new InvalidOperationException("اختر حسابًا فعالًا يطابق طريقة الدفع / Select an active account matching the payment method");}
 // Revision is incremented even when both ids were unchanged.
 t.CardAccountId=cardAccountId;t.BankAccountId=bankAccountId;t.Revision++;
 Audit(actor,"Central.Terminal.Payments");await db.SaveChangesAsync(ct);await tx.CommitAsync(ct);}catch{await tx.RollbackAsync();db.ChangeTracker.Clear();throw;}}
/// <summary>
/// Only blocks when central mode is enabled and at least one active non-primary terminal exists.
/// With central mode disabled it passes regardless of terminals.
/// </summary>
public async Task RequireCompanySwitchAsync(CancellationToken ct=default)
 {if((await OptionsAsync(ct)).Enabled&&await db.CashierTerminals.AsNoTracking().AnyAsync(x=>!x.IsPrimary&&x.IsActive,ct))throw new InvalidOperationException("أقفل مناوبات الكاشيرات المرتبطة وأوقف الربط من إعدادات المنشأة قبل الانتقال إلى منشأة أخرى. / Close connected cashier shifts and disable central connections before switching company.");}
 /// <summary>
 /// The licence is checked only when enabling, so disabling works without a licence. The port must
 /// be in 1024–65535 inclusive. A Serializable transaction is used here instead of AtomicWrite.
 /// </summary>
 public async Task<CentralCashierOptions> ConfigureAsync(bool enabled,int port,string primaryName,string branchName,Guid actor,CancellationToken ct=default){await PermissionQueries.RequirePermissionAsync(db,actor,"settings.manage",ct);if(enabled&&!CentralFeaturePolicy.Allows(license?.GetStatus()??new(SELVOBEX.POS.Licensing.Models.LicenseStatus.NotConfigured,"",null),false))throw new UnauthorizedAccessException("ميزة النظام المركزي وعدد الكاشيرات غير مفعلة في الترخيص / Central terminals are not licensed");ValidateName(primaryName);ValidateName(branchName);if(port is<1024 or>65535)throw new ArgumentException("المنفذ بين1024و65535 / Invalid port");await using var tx=await db.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);try{
  var old=await OptionsAsync(ct);var primary=await db.CashierTerminals.Include(x=>x.Branch).SingleOrDefaultAsync(x=>x.IsPrimary,ct);
  // Turning central mode on from off requires that no shift at all is open.
  if(enabled && !old.Enabled && await db.CashShifts.AsNoTracking().AnyAsync(x=>x.Status==SELVOBEX.POS.Domain.Shifts.CashShiftStatus.Open,ct))throw new InvalidOperationException("أقفل المناوبات الحالية قبل تشغيل النظام المركزي؛ تبقى إقفالاتها السابقة كما هي. / Close current shifts before enabling central mode; earlier closings remain unchanged.");
  // Turning it off requires that no open shift is tied to a non-primary terminal. A shift is tied
  // either through a terminal's cash account or through an OperationOrigins row naming the shift.
  if(!enabled&&old.Enabled && await db.CashShifts.AsNoTracking().AnyAsync(x=>x.Status==SELVOBEX.POS.Domain.Shifts.CashShiftStatus.Open&&(db.CashierTerminals.Any(t=>!t.IsPrimary&&t.CashAccountId==x.AccountId)||db.OperationOrigins.Any(o=>o.EntityType==nameof(SELVOBEX.POS.Domain.Shifts.CashShift)&&o.EntityId==x.Id&&db.CashierTerminals.Any(t=>t.Id==o.TerminalId&&!t.IsPrimary))),ct))throw new InvalidOperationException("أقفل مناوبات الكاشيرات المرتبطة قبل إيقاف الربط؛ لم تتغير الإعدادات. / Close connected cashier shifts before disabling central connections; settings were not changed.");
  // On first configuration this creates a "MAIN" branch and the primary terminal, bound to the
  // single active account numbered "1001". SingleAsync throws if there is none or more than one.
  // Without a licence the device id is "LOCAL".
  if(primary is null){var cash=await db.FinancialAccounts.SingleAsync(x=>x.Number=="1001"&&x.IsActive,ct);var branch=new BusinessBranch{Code="MAIN",Name=branchName.Trim()};primary=new CashierTerminal{BranchId=branch.Id,Branch=branch,Name=primaryName.Trim(),DeviceId=license?.DeviceId??"LOCAL",IsPrimary=true,CashAccountId=cash.Id};db.BusinessBranches.Add(branch);db.CashierTerminals.Add(primary);}else{primary.Name=primaryName.Trim();primary.Branch.Name=branchName.Trim();primary.Revision++;}
  // The company id keeps its first value across reconfigurations. Precedence is the existing
  // options id, then a parseable "Company.ProfileId" setting, then a fresh Guid.
  var existingProfile=await db.AppSettings.Where(x=>x.Key=="Company.ProfileId").Select(x=>x.Value).SingleOrDefaultAsync(ct);var companyId=old.CompanyId!=Guid.Empty?old.CompanyId:Guid.TryParse(existingProfile,out var storedProfile)?storedProfile:Guid.NewGuid();var next=new CentralCashierOptions(enabled,port,primary.Id,companyId);var setting=await db.AppSettings.SingleOrDefaultAsync(x=>x.Key=="Central.Configuration",ct);if(setting is null)db.AppSettings.Add(new AppSetting{Key="Central.Configuration",Value=JsonSerializer.Serialize(next),CreatedById=actor});else{setting.Value=JsonSerializer.Serialize(next);setting.UpdatedById=actor;}
  // Rollback uses CancellationToken.None, so a cancelled caller token does not stop the rollback
  // itself.
  Audit(actor,"Central.Configure");await db.SaveChangesAsync(ct);await tx.CommitAsync(ct);return next;}catch{await tx.RollbackAsync(CancellationToken.None);db.ChangeTracker.Clear();throw;}}
 /// <summary>
 /// The code is trimmed and must be 1–24 characters. Deactivating a branch is refused while it has
 /// active terminals. For a new branch this check runs against its fresh Id and finds none.
 /// </summary>
 public async Task<Guid> SaveBranchAsync(Guid? id,string code,string name,bool active,Guid actor,CancellationToken ct=default){await PermissionQueries.RequirePermissionAsync(db,actor,"settings.manage",ct);ValidateName(name);code=code.Trim();if(code.Length is<1 or>24)throw new ArgumentException("رمز الفرع مطلوب / Branch code required");await using var tx=await AtomicWrite.BeginAtomicAsync(db,ct);try{var branch=id is null?new BusinessBranch():await db.BusinessBranches.SingleAsync(x=>x.Id==id,ct);if(!active&&await db.CashierTerminals.AnyAsync(x=>x.BranchId==branch.Id&&x.IsActive,ct))throw new InvalidOperationException("عطل كاشيرات الفرع أولًا / Disable branch terminals first");
 // The uniqueness check excludes the branch being saved, so re-saving its own code passes.
 if(await db.BusinessBranches.AnyAsync(x=>x.Id!=branch.Id&&x.Code==code,ct))throw new ArgumentException("رمز الفرع مكرر / Duplicate branch code");
 // Each of the branch's terminals gets its Revision bumped, matching every other terminal edit in
 // this class.
 branch.Code=code;branch.Name=name.Trim();branch.IsActive=active;if(id is null)db.BusinessBranches.Add(branch);foreach(var t in await db.CashierTerminals.Where(x=>x.BranchId==branch.Id).ToListAsync(ct))t.Revision++;Audit(actor,"Central.Branch.Save");await db.SaveChangesAsync(ct);await tx.CommitAsync(ct);return branch.Id;}catch{await tx.RollbackAsync();db.ChangeTracker.Clear();throw;}
}
 /// <summary>
 /// Moving branches uses the broader HasOpenShiftAsync. Deactivation uses a narrower test that
 /// ignores bindings with no terminal. The primary terminal can never be deactivated here. The
 /// target branch must be active even when it is unchanged.
 /// </summary>
 public async Task SaveTerminalAsync(Guid id,Guid branchId,string name,bool active,Guid actor,CancellationToken ct=default){await PermissionQueries.RequirePermissionAsync(db,actor,"settings.manage",ct);ValidateName(name);await using var tx=await AtomicWrite.BeginAtomicAsync(db,ct);try{var terminal=await db.CashierTerminals.SingleAsync(x=>x.Id==id,ct);if(terminal.BranchId!=branchId && await HasOpenShiftAsync(terminal,ct))throw new InvalidOperationException("أقفل مناوبات الجهاز قبل نقله إلى فرع آخر؛ لا يتغير فرع السجلات السابقة / Close the device's shifts before moving it to another branch; prior records keep their branch");if(!active && await db.CashShifts.AnyAsync(s=>s.Status==SELVOBEX.POS.Domain.Shifts.CashShiftStatus.Open&&(s.AccountId==terminal.CashAccountId||db.EmployeeAccountBindings.Any(b=>b.UserId==s.UserId&&b.TerminalId==terminal.Id)||db.OperationOrigins.Any(o=>o.EntityType==nameof(SELVOBEX.POS.Domain.Shifts.CashShift)&&o.EntityId==s.Id&&o.TerminalId==terminal.Id)),ct))throw new InvalidOperationException("أقفل مناوبات الكاشير قبل تعطيله / Close this cashier's shifts before deactivation");if(terminal.IsPrimary&&!active)throw new InvalidOperationException("أوقف النظام المركزي بدل تعطيل الرئيسي / Disable central mode instead of its primary terminal");if(!await db.BusinessBranches.AnyAsync(x=>x.Id==branchId&&x.IsActive,ct))throw new ArgumentException("اختر فرعًا فعالًا / Select an active branch");
 // The limit applies only when reactivating, and the count includes the primary. Example: limit 3
 // with 3 active terminals refuses reactivation.
 if(active&&!terminal.IsActive&&await db.CashierTerminals.CountAsync(x=>x.IsActive,ct)>=CentralFeaturePolicy.Terminals(license?.GetStatus()??new(SELVOBEX.POS.Licensing.Models.LicenseStatus.NotConfigured,"",null)))throw new InvalidOperationException("بلغت عدد الكاشيرات المرخصة / Terminal limit reached");
 terminal.Name=name.Trim();terminal.BranchId=branchId;terminal.IsActive=active;terminal.Revision++;Audit(actor,"Central.Terminal.Save");await db.SaveChangesAsync(ct);await tx.CommitAsync(ct);}catch{await tx.RollbackAsync();db.ChangeTracker.Clear();throw;}}
 /// <summary>
 /// A shift is open on the terminal if its account is the terminal's cash account, or if a binding
 /// ties its user to this terminal. An unassigned binding also counts when the terminal isn't
 /// primary, because &amp;&amp; binds tighter than ||. An origin row naming the terminal counts
 /// too.
 /// </summary>
 private Task<bool> HasOpenShiftAsync(CashierTerminal terminal,CancellationToken ct)=>db.CashShifts.AnyAsync(s=>s.Status==SELVOBEX.POS.Domain.Shifts.CashShiftStatus.Open&&(s.AccountId==terminal.CashAccountId||db.EmployeeAccountBindings.Any(b=>b.UserId==s.UserId&&(b.TerminalId==terminal.Id||b.TerminalId==null&&!terminal.IsPrimary))||db.OperationOrigins.Any(o=>o.EntityType==nameof(SELVOBEX.POS.Domain.Shifts.CashShift)&&o.EntityId==s.Id&&o.TerminalId==terminal.Id)),ct);
 public async Task<CashierTerminal> PairAsync(CentralPairInput input,Guid branchId,string name,Guid actor,CancellationToken ct=default)
 {await PermissionQueries.RequirePermissionAsync(db,actor,"settings.manage",ct);if(!CentralFeaturePolicy.Allows(license?.GetStatus()??new(SELVOBEX.POS.Licensing.Models.LicenseStatus.NotConfigured,"",null),false))throw new UnauthorizedAccessException("Central feature not licensed");
  // The device id must be "D1-" or "D2-" followed by 20–75 uppercase hex digits or dashes. The
  // secret must be exactly 64 lowercase hex characters.
  if(input.TerminalId==Guid.Empty||!Regex.IsMatch(input.DeviceId,"^D[12]-[A-F0-9-]{20,75}$")||!Regex.IsMatch(input.TerminalSecret,"^[a-f0-9]{64}$"))throw new ArgumentException("بيانات اقتران الجهاز غير صحيحة / Invalid pairing identity");
 ValidateName(name);
 // Pairing is repeatable: an active terminal with the same id, device and secret hash is returned
 // unchanged. Any mismatch on an existing id is refused.
 var hash=Hash(input.TerminalSecret);await using var tx=await AtomicWrite.BeginAtomicAsync(db,ct);try{var existing=await db.CashierTerminals.Include(x=>x.Branch).SingleOrDefaultAsync(x=>x.Id==input.TerminalId,ct);if(existing is not null){if(!existing.IsActive||existing.DeviceId!=input.DeviceId||existing.SecretHash!=hash)throw new UnauthorizedAccessException("Pairing identity already used");return existing;}
  // A new seat needs central mode on, room under the licence limit, an active branch, and no
  // stored device id matching by DeviceFingerprint.IsMatch. Plain string equality is not used for
  // the device match.
  if(!(await OptionsAsync(ct)).Enabled)throw new InvalidOperationException("النظام المركزي متوقف / Central mode is disabled");var limit=CentralFeaturePolicy.Terminals(license!.GetStatus());if(await db.CashierTerminals.CountAsync(x=>x.IsActive,ct)>=limit)throw new InvalidOperationException("بلغت عدد الكاشيرات المرخصة / Terminal limit reached");if((await db.CashierTerminals.AsNoTracking().Select(x=>x.DeviceId).ToListAsync(ct)).Any(device=>SELVOBEX.POS.Licensing.Security.DeviceFingerprint.IsMatch(device,input.DeviceId)))throw new InvalidOperationException("الجهاز مسجل سابقًا؛ استعد ربط مقعده بدل إنشاء نسخة / Device already registered; recover its existing seat");var branch=await db.BusinessBranches.SingleAsync(x=>x.Id==branchId&&x.IsActive,ct);
  // Each terminal gets its own system cash account, its drawer for shifts, numbered from the first
  // 16 hex digits of its id. Example: 0f8fad5b-d9cb-469f-… becomes "POS-0f8fad5bd9cb469f".
  var cash=new FinancialAccount{Number=$"POS-{input.TerminalId.ToString("N")[..16]}",Name=$"{branch.Name} — {name.Trim()}",Type=AccountType.Cash,IsActive=true,ShowOnDashboard=true,IsSystem=true,CreatedById=actor};
  // Only the SHA-256 hash of the secret is stored, and PairAsync compares against it on repeat
  // calls.
  var terminal=new CashierTerminal{Id=input.TerminalId,BranchId=branch.Id,Branch=branch,Name=name.Trim(),DeviceId=input.DeviceId,CashAccountId=cash.Id,SecretHash=hash};
  db.FinancialAccounts.Add(cash);
  // The account, terminal and audit row are saved together, so the terminal never exists without
  // its cash account.
  db.CashierTerminals.Add(terminal);Audit(actor,"Central.Terminal.Pair");await db.SaveChangesAsync(ct);await tx.CommitAsync(ct);return terminal;}catch{await tx.RollbackAsync();db.ChangeTracker.Clear();throw;}}
 // Attach a valid pairing file to an existing seat without creating a duplicate cash account/workstation.
 public async Task<CashierTerminal> RecoverPairingAsync(CentralPairInput input,Guid target,Guid actor,CancellationToken ct=default)
 {await PermissionQueries.RequirePermissionAsync(db,actor,"settings.manage",ct);if(!CentralFeaturePolicy.Allows(license?.GetStatus()??new(SELVOBEX.POS.Licensing.Models.LicenseStatus.NotConfigured,"",null),false))throw new UnauthorizedAccessException("Central feature not licensed");if(target==Guid.Empty||input.TerminalId!=target||!Regex.IsMatch(input.TerminalSecret,"^[a-f0-9]{64}$"))throw new ArgumentException("بيانات استعادة الربط غير صحيحة / Invalid pairing recovery");
  // The caller must pass the same id as target and inside the pairing file. The device id is not
  // regex-checked here, but the fingerprint match below is applied instead.
  await using var tx=await AtomicWrite.BeginAtomicAsync(db,ct);
  try{if(!(await OptionsAsync(ct)).Enabled)throw new InvalidOperationException("Central mode is disabled");
  // Recovery never applies to the primary terminal or to terminals in inactive branches. The
  // device must fingerprint-match the stored one.
  var terminal=await db.CashierTerminals.Include(x=>x.Branch).SingleAsync(x=>x.Id==target,CancellationToken.None);if(terminal.IsPrimary||!terminal.Branch.IsActive||!SELVOBEX.POS.Licensing.Security.DeviceFingerprint.IsMatch(terminal.DeviceId,input.DeviceId))throw new UnauthorizedAccessException("ملف الاستعادة يخص جهازًا آخر أو فرعًا متوقفًا / Recovery targets another device or an inactive branch");
  // Only an inactive target counts against the licence limit. Recovering an already active seat
  // skips it.
  if(!terminal.IsActive&&await db.CashierTerminals.CountAsync(x=>x.IsActive,ct)>=CentralFeaturePolicy.Terminals(license!.GetStatus()))throw new InvalidOperationException("بلغت عدد الكاشيرات المرخصة / Terminal limit reached");
  // Replacing the hash means the previous secret no longer passes PairAsync's identity check for
  // this terminal.
  terminal.SecretHash=Hash(input.TerminalSecret);terminal.IsActive=true;terminal.Revision++;Audit(actor,"Central.Terminal.RecoverPairing");await db.SaveChangesAsync(ct);await tx.CommitAsync(ct);
  return terminal;}catch{await tx.RollbackAsync();db.ChangeTracker.Clear();throw;}
 }
 /// <summary>
 /// Produces 64 lowercase hex characters, the same format the secret itself must have.
 /// </summary>
 public static string Hash(string text)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
 /// <summary>
 /// Whitespace-only names fail. Length is measured after trimming, up to 100 characters.
 /// </summary>
 static void ValidateName(string name){if(string.IsNullOrWhiteSpace(name)||name.Trim().Length>100) throw new ArgumentException("الاسم مطلوب وبحد100حرف / Name required, max100 characters");}
 /// <summary>
 /// Only staged here. The row is written by the caller's SaveChanges inside the same transaction.
 /// EntityName is always "CashierTerminal", even for branch and configuration changes, and no
 /// entity id is recorded.
 /// </summary>
 void Audit(Guid actor,string action)=>db.AuditLogs.Add(new AuditLog{UserId=actor,CreatedById=actor,Action=action,EntityName="CashierTerminal"});
}
