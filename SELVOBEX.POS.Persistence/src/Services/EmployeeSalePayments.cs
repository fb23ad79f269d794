/*
 * Enforces at sale time the payment methods a user may use, reading that user's policy from the
 * app settings by key. RequireAsync checks every distinct method that has a positive amount. For
 * card payments it also requires an open shift and a clearing account on the actor's employee
 * account.
 */
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Domain.Sales;
using Microsoft.EntityFrameworkCore;
namespace SELVOBEX.POS.Persistence.Services;
internal static class EmployeeSalePayments
{
 internal static async Task<SalePaymentAccess> ReadAsync(PosDbContext db, Guid actor, CancellationToken ct)
 {
  var key=SalePaymentPolicy.Key(actor);
  return SalePaymentPolicy.Read(await db.AppSettings.AsNoTracking().Where(s=>s.Key==key).Select(s=>s.Value).SingleOrDefaultAsync(ct));
 }
 internal static async Task RequireAsync(PosDbContext db, Guid actor, Domain.Shifts.CashShift? shift, IReadOnlyList<SalePaymentInput> payments, CancellationToken ct)
 {
  // Lines with zero or negative amounts are left out, so a card line of 0 starts neither the
  // method check nor the card checks.
  var methods=payments.Where(p=>p.Amount>0).Select(p=>p.Method).Distinct().ToArray();
  var access=await ReadAsync(db,actor,ct);
  // Paying with more than one distinct method also needs Allows(access, null). For example, cash
  // plus card fails even when each method is allowed alone.
  if(methods.Any(method=>!SalePaymentPolicy.Allows(access,method))||(methods.Length>1&&!SalePaymentPolicy.Allows(access,null))) throw new UnauthorizedAccessException("طريقة الدفع غير مسموحة لهذا المستخدم / This payment method is not allowed for this user");
  if(!methods.Contains(PaymentMethod.Card)) return;
  var account=await EmployeeAccountAccess.ForActorAsync(db,actor,ct);
  // This check runs only when the actor has an employee account; with none, card payment passes.
  if(account is not null && (shift is null || !account.RequireShift || account.CardSettlementAccountId is null)) throw new InvalidOperationException("دفع الشبكة يحتاج مناوبة مفعّلة وحساب تجميع عند الإقفال. تحقق قبل الخصم من جهاز الشبكة. / Card payment needs a required open shift and a clearing account. Check before charging the terminal.");
 }
}
