/*
 * Gates service operations on the subscription status from an ILicenseService and throws
 * InvalidOperationException when access is refused. Passing no service skips every check. Require
 * checks validity and, on request, the tax feature. The settlement variants let an ended
 * subscription through only when its status is marked as settlement, and in that case they check
 * tax through Has("tax").
 */
using SELVOBEX.POS.Licensing;
using SELVOBEX.POS.Licensing.Models;
using SELVOBEX.POS.Licensing.Services;

namespace SELVOBEX.POS.Persistence.Services;

/// <summary>التنفيذ الموحّد لبوابات الاشتراك داخل الخدمات.</summary>
internal static class LicenseAccess
{
    internal static void Require(ILicenseService? licenses, bool tax = false)
    {
        if (licenses is null) return;
        LicenseValidationResult status = licenses.GetStatus();
        if (!status.IsValid)
        {
            throw new InvalidOperationException(status.MessageAr);
        }

        if (tax && !SubscriptionTerms.HasTax(status))
        {
            throw new InvalidOperationException(
                "الاشتراك الحالي لا يشمل ميزة الضريبة. حدّث الاشتراك؛ لا تغير وضع المنشأة لتجاوز التزامها الضريبي. / Tax feature is not included in this subscription.");
        }
    }

    /// <summary>مسار التسوية: يتجاوز انتهاء الاشتراك فقط بعد تحقق حزمة النسخة.</summary>
    internal static void RequireSettlementTax(ILicenseService? licenses)
    {
        if (licenses is null) return;
        LicenseValidationResult status = licenses.GetStatus();
        // On the settlement path the tax right comes from the status's own feature list. IsValid
        // is never checked here, so an ended subscription can pass.
        bool allowed = status.Settlement ? status.Has("tax") : SubscriptionTerms.HasTax(status);
        if (!allowed) throw new InvalidOperationException("الاشتراك لا يشمل ميزة الضريبة. / Tax feature is not included in this subscription.");
    }

    /// <summary>
    /// In settlement mode this returns the scope from db.BeginSettlement, and the caller must
    /// dispose it. Otherwise it falls back to Require and returns null.
    /// </summary>
    internal static IDisposable? RequireSettlement(PosDbContext db, ILicenseService? licenses, bool tax = false)
    {
        if (licenses is null) return null;
        LicenseValidationResult status = licenses.GetStatus();
        if (status.Settlement)
        {
            if (tax && !status.Has("tax")) throw new InvalidOperationException("الاشتراك المنتهي لم يكن يشمل الضريبة. / The ended subscription did not include tax.");
            return db.BeginSettlement();
        }
        Require(licenses, tax);
        return null;
    }
}
