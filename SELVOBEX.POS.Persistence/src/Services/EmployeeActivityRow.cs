namespace SELVOBEX.POS.Persistence.Services;

/// <summary>
/// One employee-activity row. The document-link fields
/// (<see cref="DocumentId"/> and <see cref="DocumentKind"/>) are optional
/// trailing constructor parameters that default to null.
/// </summary>
public sealed record EmployeeActivityRow(
    DateTime Local,
    Guid? UserId,
    string Employee,
    string Kind,
    string Action,
    string Document,
    decimal? Amount,
    string Details,
    string Device,
    Guid? DocumentId = null,
    string? DocumentKind = null);
