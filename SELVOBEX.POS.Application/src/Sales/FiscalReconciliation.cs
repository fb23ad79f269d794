namespace SELVOBEX.POS.Application.Sales;

/// <summary>Recuento de la fila fiscal por estado.</summary>
public sealed record FiscalQueueStatus(
    int Issued, int Waiting, int Unknown, int Rejected, int Accepted, int Sending);

/// <summary>Documento fiscal aún no aceptado.</summary>
public sealed record FiscalPendingDocument(
    Guid DocumentId, string Number, long Icv, DateTime IssuedAtUtc, bool Standard);

/// <summary>Rechazo o aviso fiscal.</summary>
public sealed record FiscalProblem(
    Guid DocumentId, string Number, long Icv, string State,
    string IssuesJson, DateTime IssuedAtUtc);

/// <summary>Reconciliación de un día concreto.</summary>
public sealed record FiscalDayReconciliation(
    DateOnly Day, int Issued, int Accepted, int Rejected, int Open);
