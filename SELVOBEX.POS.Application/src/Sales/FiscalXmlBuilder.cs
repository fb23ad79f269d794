/*
 * Builds an unsigned UBL-style VAT e-invoice XML draft from a sale receipt and collects the
 * compliance issues found along the way. BuildDraft drives everything: it starts from the
 * validator's issues, adds header, references, parties, payment means, VAT totals and lines in
 * document order, and uses the small helpers to format amounts and skip empty elements. Missing
 * counter or previous hash still yields a draft but adds pending issues. The result carries the
 * XML text, invoice number and issue list.
 */
using System.Globalization; using SELVOBEX.POS.Domain.Sales; using System.Xml.Linq;
namespace SELVOBEX.POS.Application.Sales;
/// <summary>
/// Always two decimals with a dot, whatever the machine culture, e.g. 12.5 becomes "12.50".
/// </summary>
public static class FiscalXmlBuilder { static string Amount(decimal value)=>value.ToString("0.00",CultureInfo.InvariantCulture);
 /// <summary>
 /// Drops trailing zeros and keeps up to 28 decimals, e.g. 1.500 gives "1.5" and 2 gives "2".
 /// </summary>
 static string Number(decimal value)=>value.ToString("0.############################",CultureInfo.InvariantCulture);
 /// <summary>
 /// Returns null for null or blank strings; LINQ to XML ignores null content, so optional fields
 /// disappear instead of producing empty elements.
 /// </summary>
 static XElement Text(string name,object? value)=>value is null || value is string s && string.IsNullOrWhiteSpace(s) ? null! : new(Cbc+name,value);
 static XElement Money(string name,decimal value)=>new(Cbc+name,new XAttribute("currencyID","SAR"),Amount(value));
 static XElement TaxCategory(string category,decimal rate,string? reasonCode=null,string? reason=null)=>new(Cac+"TaxCategory",Text("ID",category),Text("Percent",Number(rate)),string.IsNullOrWhiteSpace(reasonCode)?null:Text("TaxExemptionReasonCode",reasonCode),string.IsNullOrWhiteSpace(reason)?null:Text("TaxExemptionReason",reason),new XElement(Cac+"TaxScheme",Text("ID","VAT")));
 static XElement Address(string? street,string? building,string city,string postal,string? district,string country)=>new(Cac+"PostalAddress",Text("StreetName",street),Text("BuildingNumber",building),Text("CitySubdivisionName",district),Text("CityName",city),Text("PostalZone",postal),new XElement(Cac+"Country",Text("IdentificationCode",country)));
 /// <summary>
 /// PartyIdentification appears only with a non-blank id, with scheme "OTH" when none is given, and
 /// PartyTaxScheme only when a VAT number exists.
 /// </summary>
 static XElement Party(string kind,string name,string? vat,string? idScheme,string? id,XElement address)=>new(Cac+kind,new XElement(Cac+"Party",string.IsNullOrWhiteSpace(id)?null:new XElement(Cac+"PartyIdentification",new XElement(Cbc+"ID",new XAttribute("schemeID",idScheme??"OTH"),id)),address,string.IsNullOrWhiteSpace(vat)?null:new XElement(Cac+"PartyTaxScheme",Text("CompanyID",vat),new XElement(Cac+"TaxScheme",Text("ID","VAT"))),new XElement(Cac+"PartyLegalEntity",Text("RegistrationName",name))));
 public static FiscalXmlDraft BuildDraft(SaleReceipt receipt,long? archivedCounter=null,string? previousHash=null)
 {var fiscal=receipt.Fiscal??throw new InvalidOperationException("Cannot recreate historical seller data from current settings / يلزم أرشيف البائع الأصلي للمسودة"); var issues=FiscalValidator.Check(receipt,true,true).ToList();
  if(archivedCounter is null)issues.Add(new FiscalIssue("BR-KSA-33","Pending","عداد المستند غير محفوظ / Archived document counter unavailable")); if(string.IsNullOrWhiteSpace(previousHash))issues.Add(new FiscalIssue("BR-KSA-61","Pending","PIH الحقيقي لسلسلة EGS غير متوفر / Real EGS previous invoice hash unavailable"));
  // Any other document kind stops the build with an ArgumentException.
  var typeCode=receipt.DocumentKind switch{"Invoice"=>"388","CreditNote"=>"381","DebitNote"=>"383",_=>throw new ArgumentException("Unsupported document kind")};
  var iso=FiscalTime.Local(receipt.InvoiceDateUtc);
  // The type name joins two parts, e.g. a standard, non-export invoice gives "01" + "00000" =
  // "0100000".
  var root=new XElement(Ubl+"Invoice",new XAttribute(XNamespace.Xmlns+"cbc",Cbc),new XAttribute(XNamespace.Xmlns+"cac",Cac),Text("ProfileID","reporting:1.0"),Text("ID",receipt.InvoiceNumber),Text("UUID",fiscal.Uuid.ToString()),Text("IssueDate",iso.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture)),Text("IssueTime",iso.ToString("HH:mm:ss",CultureInfo.InvariantCulture)),new XElement(Cbc+"InvoiceTypeCode",new XAttribute("name",(fiscal.Type==TaxInvoiceType.Standard?"01":"02")+(fiscal.IsExport?"00100":"00000")),typeCode),string.IsNullOrWhiteSpace(receipt.Notes)?null:Text("Note",receipt.Notes),Text("DocumentCurrencyCode","SAR"),Text("TaxCurrencyCode","SAR"));
  // Credit and debit notes point back to the original invoice; a blank original number leaves the
  // reference without an ID.
  if(receipt.DocumentKind!="Invoice")root.Add(new XElement(Cac+"BillingReference",new XElement(Cac+"InvoiceDocumentReference",Text("ID",receipt.OriginalInvoiceNumber))));
  if(archivedCounter is not null)root.Add(new XElement(Cac+"AdditionalDocumentReference",Text("ID","ICV"),Text("UUID",archivedCounter.Value.ToString(CultureInfo.InvariantCulture)))); //BR-KSA-33
  // The hash is added only when present; its absence was already recorded as a pending issue
  // above.
  if(!string.IsNullOrWhiteSpace(previousHash))root.Add(new XElement(Cac+"AdditionalDocumentReference",Text("ID","PIH"),new XElement(Cac+"Attachment",new XElement(Cbc+"EmbeddedDocumentBinaryObject",new XAttribute("mimeCode","text/plain"),previousHash))));
  var seller=fiscal.Seller;root.Add(Party("AccountingSupplierParty",seller.NameAr,seller.VatNumber,seller.IdentifierScheme,seller.Identifier??seller.CommercialRegistration,Address(seller.Street,seller.Building,seller.City,seller.PostalCode,seller.District,seller.Country)));
  // Export sales leave out the buyer VAT number, and a receipt without a buyer still gets an empty
  // customer party.
  if(fiscal.Buyer is { } b)root.Add(Party("AccountingCustomerParty",b.Name,fiscal.IsExport?null:b.VatNumber,b.OtherIdType,b.OtherId,Address(b.Street,b.Building,b.City,b.PostalCode,b.District,b.Country))); else root.Add(new XElement(Cac+"AccountingCustomerParty",new XElement(Cac+"Party"))); if(fiscal.SupplyDate is { } supply)root.Add(new XElement(Cac+"Delivery",Text("ActualDeliveryDate",supply.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture))));
  // Each payment is mapped to a code and duplicates are removed, so two cash payments count as one
  // method.
  var paymentMeans=receipt.Payments.Select(x=>x.Method switch{PaymentMethod.Cash=>"10",PaymentMethod.Wallet=>"48",PaymentMethod.Transfer=>"42",PaymentMethod.Card=>"48",PaymentMethod.Credit=>"1",_=>"1"}).Distinct().ToList();
  // Exactly one distinct code is kept (card and wallet share "48"); other mixes or no payments
  // fall back to "1".
  root.Add(new XElement(Cac+"PaymentMeans",Text("PaymentMeansCode",paymentMeans.Count==1?paymentMeans[0]:"1"),receipt.DocumentKind=="Invoice"?null:Text("InstructionNote",receipt.Notes)));
  root.Add(new XElement(Cac+"TaxTotal",Money("TaxAmount",receipt.TaxTotal)));
  // VAT subtotals group the breakdown by category and rate, summing net and tax within each group.
  var taxTotal=new XElement(Cac+"TaxTotal",Money("TaxAmount",receipt.TaxTotal)); foreach(var bucket in FiscalValidator.Breakdown(receipt).GroupBy(x=>new{x.Category,x.Rate})){
   var reasonCodes=bucket.Select(x=>x.ReasonCode).Where(x=>!string.IsNullOrWhiteSpace(x)).Distinct().ToList();
   // Conflicting reason codes are reported as an error, but the draft is still built using the
   // first code.
   if(reasonCodes.Count>1)issues.Add(new FiscalIssue("VAT-REASONS","Error","أصناف من نفس الفئة الضريبية بأسباب إعفاء مختلفة لا تجتمع في فاتورة واحدة؛ افصلها في فواتير مستقلة / Items of one VAT category with different exemption reasons cannot share an invoice; issue them separately"));
   // Distinct reason texts are joined with "; ", so two items sharing the text "X" give just "X".
   taxTotal.Add(new XElement(Cac+"TaxSubtotal",Money("TaxableAmount",bucket.Sum(x=>x.Net)),Money("TaxAmount",bucket.Sum(x=>x.Tax)),TaxCategory(bucket.Key.Category,bucket.Key.Rate,reasonCodes.FirstOrDefault(),string.Join("; ",bucket.Select(x=>x.ReasonText).Where(x=>!string.IsNullOrWhiteSpace(x)).Distinct()))));
  } root.Add(taxTotal);
  // Both amounts are the subtotal after discounts, e.g. 100 - 10 = 90; payable equals the grand
  // total.
  var net=receipt.Subtotal-receipt.DiscountTotal; root.Add(new XElement(Cac+"LegalMonetaryTotal",Money("LineExtensionAmount",net),Money("TaxExclusiveAmount",net),Money("TaxInclusiveAmount",receipt.GrandTotal),Money("PayableAmount",receipt.GrandTotal)));
  // Line IDs start at 1, and the category and rate written for the item come from the resolved
  // profile, not from the raw line values.
  int i=0; foreach(var line in receipt.Lines){int lineNumber=++i;var profile=TaxPolicy.Resolve(line.TaxCategory,line.TaxRate,line.TaxReasonCode,line.TaxReasonText,false); var xmlLine=new XElement(Cac+"InvoiceLine",Text("ID",lineNumber),string.IsNullOrWhiteSpace(line.LineNote)?null:Text("Note",line.LineNote),
            new XElement(Cbc+"InvoicedQuantity",string.IsNullOrWhiteSpace(line.UnitCode)?null:new XAttribute("unitCode",line.UnitCode),Number(line.Quantity)),Money("LineExtensionAmount",line.Total-line.Tax)); //taxable amount is total less VAT
            // The allowance is written only for a positive discount.
            if(line.Discount>0)xmlLine.Add(new XElement(Cac+"AllowanceCharge",Text("ChargeIndicator","false"),Text("AllowanceChargeReasonCode","95"),Text("AllowanceChargeReason","Discount"),Money("Amount",line.Discount)));
            // The unit price uses Number, not Amount, so prices keep their full precision instead
            // of being cut to two decimals.
            xmlLine.Add(new XElement(Cac+"TaxTotal",Money("TaxAmount",line.Tax),Money("RoundingAmount",line.Total)),new XElement(Cac+"Item",Text("Name",line.ProductName),new XElement(Cac+"ClassifiedTaxCategory",Text("ID",profile.Category),Text("Percent",Number(profile.Rate)),new XElement(Cac+"TaxScheme",Text("ID","VAT")))),new XElement(Cac+"Price",new XElement(Cbc+"PriceAmount",new XAttribute("currencyID","SAR"),Number(line.UnitPrice))));
            root.Add(xmlLine);}
  // The embedded comment marks the output as an unsigned draft not meant for submission.
  var draft=new XDocument(new XDeclaration("1.0","utf-8",null),new XComment("DRAFT ONLY: UNSIGNED, NOT SDK VALIDATED, NOT FOR SUBMISSION OR CUSTOMER ISSUANCE"),root).ToString(); return new(draft,receipt.InvoiceNumber,issues,false,false);}
 /// <summary>
 /// Static fields are initialized before any method of the class runs, so declaring them after the
 /// methods is fine.
 /// </summary>
 static readonly XNamespace Ubl="urn:oasis:names:specification:ubl:schema:xsd:Invoice-2";
 static readonly XNamespace Cbc="urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";
 static readonly XNamespace Cac="urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2";
}
