/*
 * Base classes that give each new entity a fresh Guid id and the UTC creation time when it is
 * constructed. Update and soft-delete stamps start null or false.
 */
namespace SELVOBEX.POS.Domain.Common;

public abstract class AuditableEntity
{
    /// <summary>
    /// Set at construction, so an entity has its id before it is saved.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
    public DateTime? UpdatedAtUtc { get; set; }
    public Guid? CreatedById { get; set; }
    public Guid? UpdatedById { get; set; }
}

public abstract class SoftDeletableEntity : AuditableEntity
{
    public bool IsDeleted { get; set; }
    public DateTime? DeletedAtUtc { get; set; }
    public Guid? DeletedById { get; set; }
}
