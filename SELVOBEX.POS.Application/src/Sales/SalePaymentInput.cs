/*
 * One tender on a sale: method, amount and an optional reference.
 */
using SELVOBEX.POS.Domain.Sales;

namespace SELVOBEX.POS.Application.Sales;

public sealed record SalePaymentInput(PaymentMethod Method, decimal Amount, string? Reference = null);
