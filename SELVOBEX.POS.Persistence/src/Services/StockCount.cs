using System;

namespace SELVOBEX.POS.Persistence.Services;

/// <summary>جرد فعلي: الرصيد الجسدي المعدود لمادة في مخزن. يُسجَّل
/// <paramref name="ObservedAtUtc"/> وقت العدّ، و<paramref name="SystemAtSync"/> رصيد
/// النظام الذي رآه الجهاز محلياً وقتها — وإن تباعدا عن الرصيد الحالي: تُبقي
/// التسوية تحويلاً محاسبياً، والتصادم بين جردَين يظهر مقترَحاً لا خرقاً صمتاً.</summary>
public sealed record StockCountLine(
    Guid ProductId, Guid WarehouseId, decimal Counted,
    DateTime? ObservedAtUtc, decimal? SystemAtSync);

/// <summary>مقترَح تسوية — قرار تاجر، لا تطبيق خلفي.</summary>
public sealed record StockCountProposal(
    StockCountLine Line, decimal BalanceAtCount, decimal Current, bool AlreadyApplied)
{
    /// <summary>الفرق الجسدي الموجب كسباً والسالب هدراً، من زاوية المخزون.</summary>
    public decimal Adjustment => Line.Counted - BalanceAtCount;

    /// <summary>هل تغيّر الرصيد عمّا رصده الجرد — إن كان كذلك فللتسوية مقترَح
    /// سياقيّ، لا تحويل آلي يمسح حركة أحدث يجهلها الجرد.</summary>
    public bool ChangedSinceCount => Current != BalanceAtCount;

    /// <summary>ما سيصبح عليه الرصيد لو طُبَّق — تحويل محاسبي سالب/موجب، لا
    /// حذف للحركة.</summary>
    public decimal NewBalance => Current + Adjustment;
}
