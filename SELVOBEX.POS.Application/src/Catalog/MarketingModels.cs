/*
 * Declares immutable positional records with value equality and no behavior; the promotion input
 * and item records differ only in whether Id may be null.
 */

namespace SELVOBEX.POS.Application.Catalog;

/// <summary>
/// Id is nullable here, so a null Id can mark a promotion not yet stored.
/// </summary>
public sealed record PromotionInput(Guid? Id, string NameAr, string NameEn, Guid? ProductId, Guid? CategoryId, DateTime StartsUtc, DateTime EndsUtc, bool Percent, decimal Value, bool IsActive);
public sealed record PromotionItem(Guid Id, string NameAr, string NameEn, Guid? ProductId, Guid? CategoryId, DateTime StartsUtc, DateTime EndsUtc, bool Percent, decimal Value, bool IsActive);



public sealed record LoyaltyBalance(int Points, decimal PointValue, decimal SpendPerPoint, bool Enabled);
/// <summary>
/// Each option carries its own group names and choice flags, so grouping depends on repeating them
/// on every option.
/// </summary>
public sealed record ModifierOption(Guid Id, string NameAr, string NameEn, string GroupNameAr, string GroupNameEn, bool SingleChoice, bool Required, decimal Price, bool IsActive, int SortOrder)
{
    /// <summary>1 for a single-choice group, otherwise null (no limit).</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public int? MaximumSelections => SingleChoice ? 1 : null;
}
