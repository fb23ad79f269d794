using SELVOBEX.POS.Domain.Common;

namespace SELVOBEX.POS.Domain.Auditing;

/// <summary>
/// A single record of a security-relevant action.
/// </summary>
public sealed class AuditLog : AuditableEntity
{
	/// <summary>The user performing the action, or <see langword="null"/> when no user is known.</summary>
	public Guid? UserId { get; set; }
	/// <summary>A stable verb such as "Login", "PriceChanged", "SaleVoided".</summary>
	public string Action { get; set; } = string.Empty;
	/// <summary>The kind of entity affected, e.g. "User" or "Product".</summary>
	public string EntityName { get; set; } = string.Empty;
	/// <summary>The Id of the entity affected, captured as text so it works for both integer and Guid keys.</summary>
	public string? EntityId { get; set; }
	/// <summary>A JSON snapshot of the previous values.</summary>
	public string? OldValuesJson { get; set; }
	/// <summary>A JSON snapshot of the new values.</summary>
	public string? NewValuesJson { get; set; }
	/// <summary>The machine the action happened on.</summary>
	public string DeviceName { get; set; } = string.Empty;
}
