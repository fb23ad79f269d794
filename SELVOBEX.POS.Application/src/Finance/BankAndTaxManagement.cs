/*
 * Positional records with value equality that carry reconciliation data; each holds its values as
 * given and none validates them.
 */
using Microsoft.Extensions.DependencyInjection;
using System.Text.Json;

namespace SELVOBEX.POS.Application.Finance;

// A bank account choice for reconciliation.
public sealed record BankAccountChoice(Guid Id, string Name);

/// <summary>
/// Cancelled defaults to false, so callers passing only the first seven values get a statement that
/// is not cancelled.
/// </summary>
public sealed record StatementView(Guid Id, string Account, DateTime StartUtc, DateTime EndUtc,
    decimal Opening, decimal Closing, bool Finalized, bool Cancelled = false);

/// <summary>
/// Ordinal is a plain int with no range check here, and MatchId is nullable.
/// </summary>
public sealed record StatementLineView(Guid Id, int Ordinal, DateTime DateUtc, decimal Amount,
    string Description, string Reference, Guid? MatchId);

// A posted bank/cashbook entry, available to be matched against a statement line.
public sealed record BankEntryView(Guid Id, DateTime DateUtc, decimal Amount, string Description,
    string Reference, bool Matched = false, string Kind = "");
