/*
 * Serves the operations timeline: the filter options, a page of rows for a filter, and one
 * document by kind and id.
 */
namespace SELVOBEX.POS.Application.Reports;

/// <summary>Read-only operational documents. New rows are never inserted here.</summary>
public interface IOperationTimeline
{
    public const string Capability = "operations-timeline-v1";

    Task<OperationTimelineOptions> OptionsAsync(CancellationToken ct = default);
    Task<OperationTimelinePage> ReadAsync(OperationTimelineFilter filter, CancellationToken ct = default);
    /// <summary>
    /// The document is nullable, so a kind and id that match nothing can come back as null.
    /// </summary>
    Task<OperationTimelineDocument?> DocumentAsync(string kind, Guid id, CancellationToken ct = default);
}
