/*
 * Rolls a set of integrity checks, each with examined and problem counts, into a pass flag and
 * error and warning totals.
 */
using SELVOBEX.POS.Domain.Common;
using SELVOBEX.POS.Domain.Finance;
using SELVOBEX.POS.Domain.Partners;

namespace SELVOBEX.POS.Application.Reports;

public sealed record ConsistencyReport(
    DateTime CheckedUtc,
    IReadOnlyList<ConsistencyCheck> Checks,
    IReadOnlyList<ConsistencyFinding> Findings,
    bool Truncated)
{
    /// <summary>
    /// True when Checks is empty, because All over no items returns true.
    /// </summary>
    public bool Clean => Checks.All(x => x.Passed);
    /// <summary>
    /// Sums problem counts, not the number of failing checks.
    /// </summary>
    public int Errors => Checks.Where(x => x.Severity == ConsistencySeverity.Error).Sum(x => x.Problems);
    public int Warnings => Checks.Where(x => x.Severity == ConsistencySeverity.Warning).Sum(x => x.Problems);
}

public sealed record ConsistencyCheck(
    string Code,
    string Title,
    string Rule,
    int Examined,
    int Problems,
    ConsistencySeverity Severity)
{
    public bool Passed => Problems == 0;
}

public sealed record ConsistencyFinding(
    string Code,
    ConsistencySeverity Severity,
    string Kind,
    string Subject,
    string Detail,
    DateTime? DateUtc = null);
