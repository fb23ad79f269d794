/*
 * Numbered workshop stages of a repair job, from received through delivered or cancelled.
 */
namespace SELVOBEX.POS.Domain.Service;

/// <summary>
/// Where a repair job currently stands in its workshop lifecycle.
/// </summary>
public enum RepairStatus
{
	Received = 0,
	InProgress = 1,
	WaitingParts = 2,
	Ready = 3,
	Delivered = 4,
	Cancelled = 5
}
