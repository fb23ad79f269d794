/*
 * What one outbox read hands back: the pending jobs with their ids (the file name without .bin),
 * and the file names of corrupt jobs that the read set aside so callers can log them.
 */
namespace SELVOBEX.POS.Infrastructure.Delivery;

public sealed record OutboxItem<T>(string Id, T Job);

public sealed record OutboxBatch<T>(IReadOnlyList<OutboxItem<T>> Items, IReadOnlyList<string> Quarantined);
