/*
 * Numbered states of a sale's e-invoicing submission, covering signing, clearance or reporting,
 * retries, rejection and an unknown outcome.
 */
namespace SELVOBEX.POS.Domain.Sales;

/// <summary>
/// Lifecycle of a sale's fiscal (e-invoicing) submission.
/// </summary>
public enum FiscalSubmissionState
{
	PhaseOneArchived = 0,
	PendingSigning = 1,
	PendingClearance = 2,
	PendingReporting = 3,
	Cleared = 4,
	Reported = 5,
	Rejected = 6,
	RetryPending = 7,
	Sending = 8,
	Unknown = 9,
	RetryAuthorized = 10,
}
