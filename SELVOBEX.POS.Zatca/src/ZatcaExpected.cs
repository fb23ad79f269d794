/*
 * Declares the record of an invoice's expected identifiers, hash and VAT.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace SELVOBEX.POS.Zatca;

public sealed record ZatcaExpected(string Uuid, long Icv, string Hash, bool Standard, string Vat);
