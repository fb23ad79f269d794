namespace SELVOBEX.POS.Application.Identity;

/// <summary>طلب موافقة مدير على خصم لعملية كاملة.</summary>
public sealed record SupervisorDiscountRequest(
    string SupervisorUserName,
    string SupervisorPassword,
    decimal Gross,
    decimal Discount,
    string Reason);

/// <summary>تصريح موافقة مدير مؤقت بحد وتاريخ انتهاء.</summary>
public sealed record SupervisorApprovalGrant(
    Guid Id,
    string SupervisorName,
    decimal Limit,
    DateTime ExpiresAtUtc);
