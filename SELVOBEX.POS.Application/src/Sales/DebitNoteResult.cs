/*
 * Outcome of a posted debit note: its id, number and money amounts.
 */
namespace SELVOBEX.POS.Application.Sales;

public sealed record DebitNoteResult(Guid Id, string Number, decimal Total, decimal Paid, decimal Due);
