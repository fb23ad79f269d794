/*
 * Immutable records carry a voucher list request and its answer: a filter goes in, and a page of
 * rows comes back with a count and a page number.
 */
using System;
using System.Collections.Generic;

namespace SELVOBEX.POS.Application.Finance;

public sealed record VoucherRegisterFilter(
    string Kind,
    string Search,
    DateTime FromLocalDate,
    DateTime ThroughLocalDate,
    int Page = 1);

public sealed record VoucherRegisterRow(
    Guid Id,
    string Kind,
    string Number,
    DateTime Date,
    string Account,
    string CounterAccount,
    string Party,
    string User,
    decimal Amount,
    bool Reversed,
    string Description,
    bool IsCorrection = false,
    string LinkedNumber = "",
    bool CanReverse = true);

/// <summary>
/// Count is stored apart from Rows, so it need not equal Rows.Count.
/// </summary>
public sealed record VoucherRegisterPage(
    IReadOnlyList<VoucherRegisterRow> Rows,
    int Count,
    int Page);
