/*
 * Validates a sale receipt and returns every problem found as a FiscalIssue with a rule code, a
 * severity and an Arabic/English message, rather than stopping at the first failure. Check
 * reconciles line and header totals, checks each line's VAT, then uses Breakdown to test rounding
 * per VAT group. It then checks note references, the archived seller snapshot and the QR payload.
 * When phaseTwoData is set, it also requires structured addresses and identifiers.
 */
using System.Text.RegularExpressions;
using SELVOBEX.POS.Domain.Sales;

namespace SELVOBEX.POS.Application.Sales;

/// <summary>
/// Resolves each line's tax profile and groups lines by resolved category, rate and reason. Each
/// bucket holds net as Total minus Tax, since a line Total includes its VAT, together with the
/// summed tax.
/// </summary>
public static class FiscalValidator { public static IReadOnlyList<VatBucket> Breakdown(SaleReceipt receipt) => receipt.Lines.Select(l=>{var t=TaxPolicy.Resolve(l.TaxCategory,l.TaxRate,l.TaxReasonCode,l.TaxReasonText); return (Line:l,Profile:t);}).GroupBy(x=>(x.Profile.Category,x.Profile.Rate,x.Profile.ReasonCode,x.Profile.ReasonText)).Select(g=>new VatBucket(g.Key.Category,g.Key.Rate,g.Key.ReasonCode,g.Key.ReasonText,g.Sum(x=>x.Line.Total-x.Line.Tax),g.Sum(x=>x.Line.Tax))).ToList();
    /// <summary>
    /// Every issue added through Error gets severity "Error" and a message of the form "{Arabic} /
    /// {English}". Issues added directly carry their own severity.
    /// </summary>
    public static IReadOnlyList<FiscalIssue> Check(SaleReceipt receipt,bool phaseTwoData=false,bool checkPhaseOneQr=true) { var issues=new List<FiscalIssue>(); void Error(string rule,string qr,string to)=>issues.Add(new FiscalIssue(rule,"Error",$"{qr} / {to}"));
        if(string.IsNullOrWhiteSpace(receipt.InvoiceNumber)) Error("BR-02","رقم المستند مفقود","Document number missing");
        if(receipt.Lines.Count==0) Error("BR-16","المستند بلا أصناف","Document has no lines");
        var net=receipt.Lines.Sum(x=>x.Total-x.Tax); var tax=receipt.Lines.Sum(x=>x.Tax);
        // Decimal comparisons are exact, so a one-halala difference in any of the three header
        // totals raises the error.
        if(net!=receipt.Subtotal-receipt.DiscountTotal || tax!=receipt.TaxTotal || net+tax!=receipt.GrandTotal) Error("BR-CO-10/13/15","مجاميع السطور لا تطابق رأس المستند","Line and document totals do not reconcile");
        foreach(var l in receipt.Lines){ if(l.Quantity<=0||l.UnitPrice<0||l.Discount<0||l.Tax<0||l.Tax>l.Total) Error("LINE-AMOUNTS",$"{l.ProductName}: قيم السطر غير صحيحة","Invalid line amounts");
            var profile=TaxPolicy.Resolve(l.TaxCategory,l.TaxRate,l.TaxReasonCode,l.TaxReasonText);
            // Validation failures from TaxPolicy are reported against the product instead of
            // aborting the check. Expected VAT rounds half away from zero: net 10.05 at 15% gives
            // 1.5075, so 1.51. A standard-rated credit note that has an original invoice reference
            // may differ from this by up to 0.01.
            try{TaxPolicy.Validate(profile);}catch(ArgumentException e){issues.Add(new("BR-S/Z/E/O","Error",$"{l.ProductName}: {e.Message}"));} var expected=decimal.Round((l.Total-l.Tax)*l.TaxRate/100m,2,MidpointRounding.AwayFromZero); var adjustment=receipt.DocumentKind=="CreditNote" && !string.IsNullOrWhiteSpace(receipt.OriginalInvoiceNumber) && profile.Category=="S" && l.TaxRate>0 && Math.Abs(expected-l.Tax)<=.01m;
            // A line also passes if its tax is within 0.006 of the unrounded VAT. For example, net
            // 10.03 at 15% is 1.5045, which rounds to 1.50, but a tax of 1.51 is still accepted.
            var zeroRoundingAllowance=l.TaxRate>0 && Math.Abs(l.Tax-((l.Total-l.Tax)*l.TaxRate/100m))<=.006m; if(expected!=l.Tax && !adjustment && !zeroRoundingAllowance){Error("LINE-VAT",$"{l.ProductName}: ضريبة السطر لا تطابق النسبة","Line VAT does not match rate");}
            if(phaseTwoData && string.IsNullOrWhiteSpace(l.UnitCode))Error("BT-130",$"{l.ProductName}: رمز الوحدة الدولي مفقود","Unit code missing");
        }
        // The tolerance is 0.005 plus 0.006 for each line at this rate whose raw category matches,
        // with a null category counted as "S". For example, two 15% lines allow 0.017.
        // Standard-rated credit notes with a reference add 0.01 for every receipt line. Zero-rate
        // groups must match exactly, and a breach is only a Warning.
        foreach(var group in Breakdown(receipt)) { var groupDifference=Math.Abs(decimal.Round(group.Net*group.Rate/100m,2,MidpointRounding.AwayFromZero)-group.Tax); var allowedDifference=group.Rate>0 ? .005m+.006m*receipt.Lines.Count(x=>x.TaxRate==group.Rate && (x.TaxCategory??"S")==group.Category) + (receipt.DocumentKind=="CreditNote" && !string.IsNullOrWhiteSpace(receipt.OriginalInvoiceNumber) && group.Category=="S" ? .01m*receipt.Lines.Count : 0) : 0; if(groupDifference>allowedDifference)issues.Add(new("BR-S-09","Warning","فرق تقريب ضريبة المجموعة يحتاج معالجة قبل XML / VAT group rounding difference requires resolution before XML"));}
        if(receipt.DocumentKind is "CreditNote" or "DebitNote") { if(string.IsNullOrWhiteSpace(receipt.OriginalInvoiceNumber)) Error("BR-KSA-56","مرجع الفاتورة الأصلية مفقود","Original invoice reference missing"); if(string.IsNullOrWhiteSpace(receipt.Notes)) Error("NOTE-REASON","سبب الإشعار مفقود","Note reason missing"); }
        // Every check after this one needs the fiscal snapshot, so a missing snapshot returns
        // early with only the issues found so far.
        var fiscal=receipt.Fiscal; if(fiscal is null){Error("FISCAL-SNAPSHOT","لا يوجد أرشيف ضريبي للبائع والـQR","No archived fiscal seller and QR");return issues;}
        if(!TaxPolicy.ValidVat(fiscal.Seller.VatNumber) || string.IsNullOrWhiteSpace(fiscal.Seller.NameAr))Error("BR-KSA-39/40","اسم البائع أو رقمه الضريبي غير صحيح","Invalid seller legal name or VAT number");
        // SpecifyKind relabels the stored date as UTC without converting it. A malformed payload
        // throws ArgumentException, which is reported as a QR-TLV error.
        if(checkPhaseOneQr) try{if(!PhaseOneQr.Matches(fiscal.QrPayload,fiscal.Seller.NameAr,fiscal.Seller.VatNumber,DateTime.SpecifyKind(receipt.InvoiceDateUtc,DateTimeKind.Utc),receipt.GrandTotal,receipt.TaxTotal))Error("QR-TLV","قيم QR لا تطابق الفاتورة","QR values do not match receipt");}catch(ArgumentException e){issues.Add(new("QR-TLV","Error",e.Message));}
        if(fiscal.Type==TaxInvoiceType.Standard && (string.IsNullOrWhiteSpace(receipt.CustomerName)||string.IsNullOrWhiteSpace(fiscal.BuyerAddress))) Error("BR-KSA-42/10","اسم العميل وعنوانه مطلوبان للقياسية","Standard invoice requires buyer name and address");
        // A buyer VAT number is optional, but any non-export buyer number that is given must be
        // valid.
        if(!fiscal.IsExport && !string.IsNullOrWhiteSpace(fiscal.BuyerVatNumber) && !TaxPolicy.ValidVat(fiscal.BuyerVatNumber)) Error("BR-KSA-44","رقم المشتري الضريبي غير صحيح","Invalid buyer VAT number");
        if(fiscal.IsExport && fiscal.Type!=TaxInvoiceType.Standard)Error("BR-KSA-31","التصدير غير مدعوم في المبسطة","Export requires a standard invoice");
        if(phaseTwoData){ var s=fiscal.Seller; if(new[]{s.Street,s.Building,s.District,s.City,s.PostalCode,s.Country}.Any(string.IsNullOrWhiteSpace))Error("BR-KSA-09","العنوان المنظم للبائع غير مكتمل","Seller structured address incomplete");
            // A null building number is treated as empty, so it fails the four-digit pattern.
            if(!Regex.IsMatch(s.Building??"","^[0-9]{4}$"))Error("BR-KSA-37","رقم مبنى البائع أربع خانات","Seller building must have four digits");
            if(!Regex.IsMatch(s.PostalCode??"","^[0-9]{5}$"))Error("BR-KSA-66","الرمز البريدي للبائع خمس خانات","Seller postal code must have five digits");
            // CommercialRegistration is used only when Identifier is null, not when it is blank.
            if(string.IsNullOrWhiteSpace(s.Identifier??s.CommercialRegistration) || !new[]{"CRN","MOM","MLS","700","SAG","OTH"}.Contains(s.IdentifierScheme))Error("BR-KSA-08","معرف البائع الإضافي أو نوعه مفقود","Seller other identifier missing or invalid");
            // The Any check runs first and short-circuits, so a null or blank Saudi postal code or
            // building number is flagged before it reaches the regex.
            if(fiscal.Type==TaxInvoiceType.Standard){var b=fiscal.Buyer; if(b is null||string.IsNullOrWhiteSpace(b.Street)||string.IsNullOrWhiteSpace(b.City)||string.IsNullOrWhiteSpace(b.Country))Error("BR-KSA-10","عنوان العميل المنظم غير مكتمل","Buyer structured address incomplete"); if(b?.Country=="SA"&&(new[]{b.Building,b.District,b.PostalCode}.Any(string.IsNullOrWhiteSpace)||!Regex.IsMatch(b.PostalCode,"^[0-9]{5}$")||!Regex.IsMatch(b.Building,"^[0-9]{4}$")))Error("BR-KSA-63/67","العنوان الوطني للعميل غير مكتمل","Buyer Saudi national address incomplete"); if(string.IsNullOrWhiteSpace(fiscal.BuyerVatNumber)&&(string.IsNullOrWhiteSpace(b?.OtherId)||string.IsNullOrWhiteSpace(b?.OtherIdType)))Error("BR-KSA-81","العميل غير المسجل يتطلب معرفًا آخر","Non-VAT buyer requires another identifier");}
            if(receipt.Lines.Any(x=>x.TaxReasonCode is "VATEX-SA-EDU" or "VATEX-SA-HEA")&&(fiscal.Buyer?.OtherIdType!="NAT"||string.IsNullOrWhiteSpace(fiscal.Buyer?.OtherId)))Error("BR-KSA-49","رمز التعليم/الصحة يتطلب هوية وطنية للعميل","EDU/HEA requires buyer national ID");
            // Every phase-two check ends with this Pending entry, even when no other issue was
            // found.
            issues.Add(new("SECURITY/SDK","Pending","الملف يحتاج توقيعًا وPIH وتحقق SDK وتسجيل EGS قبل أي استخدام للربط / Signing, PIH, SDK validation and EGS onboarding are pending"));}
        return issues;} }
