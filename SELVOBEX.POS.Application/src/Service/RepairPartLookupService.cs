/*
 * Sealed positional records that hold repair-part data and carry no behaviour of their own.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.DependencyInjection;

namespace SELVOBEX.POS.Application.Service;

/// <summary>
/// Quantity is a decimal, so a part line can hold a fractional amount.
/// </summary>
public sealed record RepairPartView(Guid ProductId, string ProductNumber, string Name, decimal Quantity, decimal UnitPrice);
public sealed record RepairPartCost(Guid ProductId, decimal Cost);
public sealed record RepairPartMatch(Guid ProductId, string ProductNumber, string Name, string Barcode, decimal SalePrice, decimal Quantity);
/// <summary>
/// Items exposes only read access, so holders of a search cannot add matches to it.
/// </summary>
public sealed record RepairPartSearch(string Category, IReadOnlyList<RepairPartMatch> Items);
/// <summary>
/// Id, CustomerId and TechnicianId are nullable Guids, while Phone, Device and Problem are
/// non-nullable strings.
/// </summary>
public sealed record RepairOrderInput(Guid? Id, Guid? CustomerId, string? CustomerName, string Phone, string Device, string? SerialNumber, string Problem, string? Accessories, string? Condition, decimal EstimatedCost, Guid? TechnicianId, string? Diagnosis, decimal LabourAmount, int WarrantyDays, IReadOnlyList<RepairPartInput> Parts);
