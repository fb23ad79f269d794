/*
 * Reads and writes application settings stored as key/value rows in the AppSettings table. Writes
 * are the guarded path: SetAsync runs the key through a long chain of per-key branches that refuse
 * protected keys, require permissions, and validate or normalize the value. It then upserts one
 * trimmed row and saves everything in a single SaveChangesAsync call. Side records join that same
 * save: a permanent activation mark, a default serial-tracking switch, and an audit log entry. A
 * "Fiscal.Mode" write is the only one that runs inside an atomic lease, which is opened before the
 * transition check and committed after the save.
 */
using Microsoft.EntityFrameworkCore;
using System.Text.Json;
using SELVOBEX.POS.Application.Settings;
using SELVOBEX.POS.Domain.Settings;
using System.Globalization;

namespace SELVOBEX.POS.Persistence.Services;

/// <summary>
/// Uses the injected context for both permission lookups and setting rows, so every check and the
/// final write see the same tracked state. Entities added by earlier branches are saved together
/// with the setting itself.
/// </summary>
public sealed class ApplicationSettingsService(PosDbContext db) : IApplicationSettingsService
{
    // The seller identity as an atomic unit (audit of invoice honesty,
    // 2026‑10): key‑by‑key saves between a VAT and a CR change could
    // snapshot a never‑coexisting identity onto an invoice / ZATCA
    // document. Saving any one of these keys after activation is blocked.
    internal static readonly HashSet<string> SellerKeys = new(StringComparer.Ordinal)
    {
        "Company.Name","Company.NameEn","Company.TaxNumber","Company.CommercialRegistration",
        "Company.Address","Company.Street","Company.Building","Company.District",
        "Company.City","Company.PostalCode","Company.Identifier","Company.IdentifierScheme"
    };

    /// <summary>
    /// Not async: the refusals are thrown directly to the caller rather than inside a returned
    /// Task. Missing keys yield null. SingleOrDefaultAsync faults if two rows share a key. The read
    /// uses no tracking, so it never attaches a row that SetAsync later loads.
    /// </summary>
    public Task<string?> GetAsync(string key, CancellationToken cancellationToken = default)
        => key.StartsWith("Runtime.EmployeeSellingSession.", StringComparison.Ordinal)
            ? throw new UnauthorizedAccessException("جلسات البيع داخلية / Selling sessions are internal")
            : IsClosingKey(key)
                ? throw new UnauthorizedAccessException("استخدم شاشة المطابقة / Use closing reconciliation")
            : db.AppSettings.AsNoTracking().Where(x => x.Key == key).Select(x => x.Value)
            .SingleOrDefaultAsync(cancellationToken);

    /// <summary>
    /// Unlike most prefixes here, these match case-insensitively, so "closingvisibility/x" is
    /// refused by both GetAsync and SetAsync just like "ClosingVisibility/x".
    /// </summary>
    private static bool IsClosingKey(string key) =>
        key.StartsWith("ClosingProviderCounts/", StringComparison.OrdinalIgnoreCase)
        || key.StartsWith("ClosingVisibility/", StringComparison.OrdinalIgnoreCase);

    public async Task SetAsync(
        string key,
        string value,
        Guid userId,
        CancellationToken cancellationToken = default)
    {
        // The closing-key refusal is the first step, so these keys fail before any permission
        // query runs.
        if (IsClosingKey(key))
        {
            throw new UnauthorizedAccessException("استخدم شاشة المطابقة / Use closing reconciliation");
        }

        if (key.StartsWith("Purchases.SupplierLeadDays.", StringComparison.Ordinal))
        {
            // The permission is checked before the key suffix or the supplier is examined, so a
            // caller without rights never learns whether the supplier exists.
            await PermissionQueries.RequirePermissionAsync(db, userId, "purchases.manage", cancellationToken);
            // The suffix must be a 32-digit hex Guid with no hyphens ("N" format). The supplier
            // must exist, and the value must parse as a whole number from 1 to 365; 0 or 366 is
            // refused.
            if (!Guid.TryParseExact(key["Purchases.SupplierLeadDays.".Length..], "N", out var supplier) ||
                !await db.Suppliers.AnyAsync(s => s.Id == supplier, cancellationToken) ||
                !int.TryParse(value, out var days) || days is < 1 or > 365)
            {
                throw new ArgumentException("تحقق من المورد والمدة (1–365 يومًا) / Check supplier and lead days (1–365)");
            }
            // Re-formats the parsed number, so "014" is stored as "14".
            value = days.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        if (key.StartsWith("Runtime.EmployeeSellingSession.", StringComparison.Ordinal) ||
            key.StartsWith("Finance.EmployeeDevices.", StringComparison.Ordinal))
        {
            // Both prefixes are refused outright. GetAsync also refuses reads of the
            // selling-session prefix, but not of the device prefix.
            throw new UnauthorizedAccessException("استخدم إدارة أجهزة الموظف / Use employee device administration");
        }

        // The idle timeout is a security
        // setting. It used to save under the settings.manage umbrella, so
        // any settings manager could silently disable another user's lock.
        // It now needs the specific users.manage permission, and the value
        // is a validated bounded minutes count (0 disables).
        if (key.StartsWith("Security.IdleMinutes.User.",
            StringComparison.Ordinal))
        {
            // The idle-timeout branch needs "users.manage", not the general settings right.
            await PermissionQueries.RequirePermissionAsync(db, userId, "users.manage",
                cancellationToken);
            // Unlike the supplier key, this suffix must be the hyphenated "D" Guid format.
            // NumberStyles.None allows digits only, so "+5", " 5" and "5.0" are rejected, while
            // "0" passes and disables the timeout.
            if (!Guid.TryParseExact(key["Security.IdleMinutes.User.".Length..],
                "D", out var target) ||
                !await db.Users.AnyAsync(u => u.Id == target, cancellationToken) ||
                !int.TryParse(value, System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out var minutes) ||
                minutes is < 0 or > 1440)
            {
                throw new ArgumentException("مدة السكون من صفر إلى1440دقيقة؛ صفر لتعطيلها / Idle minutes must be 0–1440; zero disables it");
            }
            // The key itself is replaced by IdleSessionPolicy.Key for the parsed user. The audit
            // step near the end matches on the same "Security.IdleMinutes.User." prefix and takes
            // the user id from the rewritten key.
            value = minutes.ToString(System.Globalization.CultureInfo.InvariantCulture);
            key = SELVOBEX.POS.Application.Identity.IdleSessionPolicy.Key(target);
        }

        if (key.StartsWith("Sales.PaymentAccess.", StringComparison.Ordinal))
        {
            throw new UnauthorizedAccessException("تُدار طرق الدفع من حسابات الموظفين / Manage payment access in employee accounts");
        }

        if (key == "Company.ProfileId")
        {
            // The profile id is refused regardless of the caller's permissions or the value sent.
            throw new InvalidOperationException("هوية المنشأة لا تعدل من الإعدادات / Company identity is immutable");
        }

        // Card fees have their own setup with
        // its own permissions. The generic path used to save them for any
        // settings manager and skip the independent setup rights.
        if (key is "Finance.CardFees.Enabled" or "Finance.CardFees.Rate")
        {
            // Both card-fee keys are refused here, so they can only change through their own setup
            // path.
            throw new InvalidOperationException("استخدم تهيئة رسوم الشبكة بصلاحياتها المستقلة / Use the card fee setup with its independent permissions");
        }
        if (key == "Finance.EmployeeAccounts.Enabled")
        {
            // This key is refused outright, like the card-fee keys above.
            throw new InvalidOperationException("نمط حسابات الموظفين يدار من تهيئة الحسابات فقط / Manage employee account mode through its verified setup");
        }

        // Invoice-amount warning is a settings-manager control whose value is the
        // shared invoice threshold; malformed or negative amounts never save.
        if (key is "POS.InvoiceAmountWarning.Enabled" or "POS.InvoiceAmountWarning.Threshold")
        {
            // Both warning keys share the "settings.manage" requirement. Only the parsing differs.
            await PermissionQueries.RequirePermissionAsync(db, userId, "settings.manage", cancellationToken);
            if (key == "POS.InvoiceAmountWarning.Enabled")
            {
                // bool.TryParse ignores case and surrounding spaces, so "True" or " false " are
                // accepted. The value is then rewritten to lowercase at the end of this branch.
                if (!bool.TryParse(value, out var enabled))
                {
                    throw new ArgumentException("خيار تنبيه الفاتورة غير صحيح / Invalid invoice warning option");
                }
                // Enabling reads the already stored threshold through GetAsync. A valid threshold
                // must therefore be saved before the switch is turned on; disabling never checks
                // it.
                if (enabled && !SELVOBEX.POS.Domain.Sales.InvoiceAmountWarning.TryThreshold(
                    await GetAsync("POS.InvoiceAmountWarning.Threshold", cancellationToken), out _))
                {
                    throw new ArgumentException("حدد مبلغ التنبيه الصحيح أولًا / Set a valid warning amount first");
                }
                value = enabled ? "true" : "false";
            }
            else if (!SELVOBEX.POS.Domain.Sales.InvoiceAmountWarning.TryThreshold(value, out var threshold))
            {
                throw new ArgumentException("حد التنبيه يكون مبلغًا موجبًا وبمنزلتين عشريتين كحد أقصى / A positive warning amount with at most two decimals is required");
            }
            else
            {
                // The parsed threshold is stored with exactly two decimals, so "12.5" becomes
                // "12.50".
                value = threshold.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        // The block applies only when a "Fiscal.Mode" row holds exactly "Phase2" and the new value
        // differs from the stored one, with a missing row counting as "". Resubmitting an
        // unchanged seller field still passes, so a full settings form can be saved after
        // activation.
        if (SellerKeys.Contains(key)
            && await db.AppSettings.AnyAsync(x => x.Key == "Fiscal.Mode" && x.Value == "Phase2", cancellationToken)
            && (await db.AppSettings.AsNoTracking().Where(x => x.Key == key).Select(x => x.Value)
                .SingleOrDefaultAsync(cancellationToken) ?? "") != value)
        {
            throw new InvalidOperationException("بيانات البائع ثابتة بعد تفعيل المرحلة الثانية لتطابق شهادة الوحدة؛ للتعديل تواصل مع الدعم / Seller data is fixed after Phase 2 activation to match the unit certificate; contact support");
        }

        if (key == "Finance.ControlsEnabled")
        {
            // Unlike the boolean keys further down, this one is normalized, so "TRUE" is stored as
            // "true".
            await PermissionQueries.RequirePermissionAsync(db, userId, "settings.manage", cancellationToken);
            if (!bool.TryParse(value, out _))
            {
                throw new ArgumentException("Invalid financial controls option");
            }
            var normalized = bool.Parse(value)
                ? "true"
                : "false";
            value = normalized;
        }
        if (key is "Partners.CashCustomerId" or "Partners.CashSupplierId")
        {
            // Both cash-party keys are refused outright.
            throw new InvalidOperationException("هوية الطرف النقدي النظامي لا تعدل من الإعدادات العامة / System cash party identity is protected");
        }
        if (key is "Finance.AdditionalCashAccountId" or "Finance.AdditionalCashAccountName")
        {
            // The additional cash account id and name are refused here and can only change through
            // their own configuration action.
            throw new InvalidOperationException("استخدم إعداد الحساب الإضافي المخصص / Use the additional account configuration action");
        }
        if (key is "Products.PurchasePriceIncludesTax" or "Purchases.PricesIncludeTax" or "Purchases.InputVatRecoveryPercent")
        {
            // The recovery percent accepts invariant-culture numbers from 0 to 100 inclusive, e.g.
            // "37.5". The two price-basis keys only need to parse as booleans; their text is kept
            // as sent, apart from the final trim.
            await PermissionQueries.RequirePermissionAsync(db, userId, "settings.manage", cancellationToken);
            if (key == "Purchases.InputVatRecoveryPercent")
            {
                if (!decimal.TryParse(value, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var recovery) ||
                    recovery < 0m || recovery > 100m)
                {
                    throw new ArgumentException("نسبة خصم ضريبة الشراء من0إلى100 / VAT recovery must be 0–100");
                }
            }
            else if (!bool.TryParse(value, out _))
            {
                throw new ArgumentException("خيار شمول الشراء غير صحيح / Invalid purchase price basis");
            }
        }
        if (key is "Serial.Enabled" or "Serial.AllowUnassignedSales" or "Print.ShowSerialNumbers")
        {
            await PermissionQueries.RequirePermissionAsync(db, userId, "settings.manage", cancellationToken);
            // serialValue is kept because switching tracking off needs a stock check.
            if (!bool.TryParse(value, out var serialValue))
            {
                throw new ArgumentException("خيار التسلسلي غير صحيح / Invalid serial setting");
            }
            // Turning tracking off is refused while any serial is in the InStock state. Turning it
            // on, and the other two keys, only need a valid boolean.
            if (key == "Serial.Enabled" && !serialValue &&
                await db.ProductSerials.AnyAsync(x => x.State == SELVOBEX.POS.Domain.Catalog.ProductSerialState.Available, cancellationToken))
            {
                throw new InvalidOperationException("توجد أجهزة متاحة مسجلة؛ يبقى التتبع فعالًا لحماية تطابقها / Registered devices still require tracking");
            }
        }
        if (key == "Print.ReturnPolicy")
        {
            await PermissionQueries.RequirePermissionAsync(db, userId, "settings.manage", cancellationToken);
            // The limit counts UTF-16 chars of the untrimmed value, so surrounding spaces count
            // toward the 4000.
            if (value.Length > 4000)
            {
                throw new ArgumentException("نص السياسة أطول من المسموح / Policy text is too long");
            }
        }
        if (key is "Company.FooterLogoPath" or "Print.FooterLogoWhenNoQr")
        {
            await PermissionQueries.RequirePermissionAsync(db, userId, "settings.manage", cancellationToken);
            // The logo-on-no-QR switch only needs to parse as a boolean; its text is kept as sent.
            if (key == "Print.FooterLogoWhenNoQr" && !bool.TryParse(value, out _))
            {
                throw new ArgumentException("خيار الشعار غير صحيح / Invalid footer logo option");
            }
            // An empty or blank path skips the checks and is saved as "", which clears the footer
            // logo.
            if (key == "Company.FooterLogoPath" && !string.IsNullOrWhiteSpace(value))
            {
                // Backslashes are unified first, so "media\logo.png" passes as "media/logo.png".
                // "media/../x.png", "C:/x.png" and "media/a:b" are refused. IsPathRooted is
                // applied to the original text.
                var path = value.Replace('\\', '/');
                if (!path.StartsWith("media/", StringComparison.OrdinalIgnoreCase) ||
                    path.Split('/').Any(x => x == "..") ||
                    Path.IsPathRooted(value) ||
                    path.Contains(':'))
                {
                    throw new ArgumentException("الشعار يجب أن يكون ضمن صور البرنامج / Footer logo must be in application media");
                }
            }
        }
        if (key is "Print.ShowProductCode" or "Print.ShowUnit" or "Print.ShowItemDiscount" or "Products.AutoBarcode")
        {
            await PermissionQueries.RequirePermissionAsync(db, userId, "settings.manage", cancellationToken);
            // All four switches only need to parse as booleans and are stored as sent, apart from
            // the trim.
            if (!bool.TryParse(value, out _))
            {
                throw new ArgumentException("خيار عرض بيانات الصنف غير صحيح / Invalid invoice item visibility option");
            }
        }
        if (key == "Company.ActivityType")
        {
            await PermissionQueries.RequirePermissionAsync(db, userId, "settings.manage", cancellationToken);
            // The activity value must pass BusinessActivity.IsValid before anything else in this
            // branch.
            if (!BusinessActivity.IsValid(value))
            {
                throw new ArgumentException("نوع النشاط غير صحيح / Invalid business activity");
            }
            // The default is added only when no "Serial.Enabled" row exists yet, so an explicit
            // earlier choice is never overwritten. The added row is saved by the same
            // SaveChangesAsync call as the activity.
            if (BusinessActivity.TracksDevicesByDefault(value) &&
                !await db.AppSettings.AnyAsync(x => x.Key == "Serial.Enabled", cancellationToken))
            {
                // Freshly activated businesses track devices by default.
                db.AppSettings.Add(new AppSetting
                {
                    Key = "Serial.Enabled",
                    Value = "true",
                    CreatedById = userId
                });
            }
        }

        if (key.StartsWith("Web.", StringComparison.Ordinal))
        {
            // Both "settings.manage" and "web.manage" are required, and both are checked before
            // the key name, so unknown "Web." keys still need both rights.
            await PermissionQueries.RequirePermissionAsync(db, userId, "settings.manage", cancellationToken);
            await PermissionQueries.RequirePermissionAsync(db, userId, "web.manage", cancellationToken);
            if (key != "Web.Configuration")
            {
                throw new ArgumentException("إعداد ويب غير معروف / Unknown web setting");
            }

            // Malformed JSON throws from the deserializer. The JSON literal "null" yields null,
            // which the next check refuses.
            var options = JsonSerializer.Deserialize<SELVOBEX.POS.Application.Settings.WebManagerOptions>(value);
            if (options is null)
            {
                throw new ArgumentException("إعداد ويب غير صالح / Invalid web configuration");
            }
            // Validation runs before the entitlement check, so an invalid configuration is refused
            // even on a licensed device.
            options.Validate();
            // Review correction (2026-11): web access is an entitlement too.
            if (options.Enabled && !db.HasWebEntitlement)
            {
                throw new System.UnauthorizedAccessException(
                    "ميزة تقارير وجرد الويب غير مضافة في ترخيص الجهاز؛ اطلب تفعيلها من المالك. / The device license does not include web access.");
            }
        }

        if (key is "Inventory.Perpetual" or "Inventory.PerpetualSinceUtc")
        {
            // Both perpetual-inventory keys are refused here, because they are switched from the
            // inventory settings together with the opening entry.
            throw new InvalidOperationException("المخزون المستمر يُفعَّل ويُوقف من إعدادات المخزون مع قيده الافتتاحي / Perpetual inventory is switched from the inventory settings with its opening entry");
        }

        if (key.StartsWith("Repairs.", StringComparison.Ordinal))
        {
            // These switches need the dedicated repair-policy permission;
            // product managers may also set the parts categories.
            if (key is not "Repairs.ShowPartCost" and not "Repairs.PartsCategoryId")
            {
                // Every "Repairs." key other than these two is refused before any permission is
                // checked.
                throw new System.UnauthorizedAccessException("إعدادات الصيانة تُدار من شاشة الصيانة / Repair settings are managed from the repairs screen");
            }
            if (key == "Repairs.ShowPartCost")
            {
                await PermissionQueries.RequirePermissionAsync(db, userId, "repairs.policy.manage", cancellationToken);
                // Only the exact lowercase strings are accepted here, so "True" is refused, unlike
                // the bool.TryParse branches above.
                if (value is not ("true" or "false"))
                {
                    throw new System.ArgumentException("خيار إظهار التكلفة غير صحيح / Invalid cost display option");
                }
            }
            else
            {
                // "products.manage" alone is enough; without it, "repairs.policy.manage" is
                // required.
                if (!await PermissionQueries.HasPermissionAsync(db, userId, "products.manage", cancellationToken))
                {
                    await PermissionQueries.RequirePermissionAsync(db, userId, "repairs.policy.manage", cancellationToken);
                }
                var categories = new List<Guid>();
                // The value is a comma list, and blank entries are dropped. Each Guid must name an
                // existing category, with one query per entry. Duplicates keep their first
                // position.
                foreach (var raw in value.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
                {
                    if (!Guid.TryParse(raw, out var categoryId) || !await db.Categories.AnyAsync(c => c.Id == categoryId, cancellationToken))
                    {
                        throw new System.ArgumentException("قسم قطع الصيانة غير موجود / Repair-parts category not found");
                    }
                    if (!categories.Contains(categoryId))
                    {
                        categories.Add(categoryId);
                    }
                }
                // The list is rebuilt with Guid's default text, so " a ,A, b" with both ids
                // existing becomes "a,b" in lowercase hyphenated form. An all-blank value becomes
                // "".
                value = string.Join(',', categories);
            }
        }

        // Tamper protection (audit): the number cursor and fiscal history must
        // not be rewritten through the generic settings endpoint (that would
        // roll back the chain head or the activation mark).
        if (key.StartsWith("Numbering.", StringComparison.Ordinal))
        {
            // Every "Numbering." key is refused regardless of permission.
            throw new UnauthorizedAccessException("تسلسلات الأصناف لا تعدل من الإعدادات العامة / Numbering cursors are managed internally");
        }
        if (key == "Fiscal.EverActivated")
        {
            // Because this key is refused here, the only way it is written through this method is
            // the automatic add further down.
            throw new UnauthorizedAccessException("علامة التفعيل الضريبي دائمة / Fiscal activation history is permanent");
        }

        // (comprehensive settings audit 2026-11) Fiscal settings steer
        // legally-regulated documents and the ZATCA certificate state:
        // changing them is an exceptional, specially permissioned act (the
        // previous validation only checked merely being logged in).
        if (key.StartsWith("Fiscal.", StringComparison.Ordinal))
        {
            // Any remaining "Fiscal." key, including the mode, needs "settings.manage" before it
            // reaches the lease.
            await PermissionQueries.RequirePermissionAsync(db, userId, "settings.manage", cancellationToken);
        }
        if (key == "Fiscal.Mode")
        {
            // The mode is trimmed before the transition check, so " Phase2 " is validated and
            // stored as "Phase2", the exact text the seller lock compares against.
            value = value.Trim();
        }

        // (review 2026-11) Fiscal-mode changes are made atomic at SQL
        // level: reading the mode concurrently could miss an invoice
        // that landed between the read and the write (torn phase record).
        await using var lease = key == "Fiscal.Mode"
            ? await SELVOBEX.POS.Persistence.AtomicWrite.BeginAtomicAsync(db, cancellationToken)
            : null;

        // One transaction, every boundary.
        if (key == "Fiscal.Mode")
        {
            // The transition is checked after the lease is taken, so the current state it reads
            // cannot change before the save below.
            await FiscalModePolicy.RequireTransitionAsync(db, value, cancellationToken);
        }
        // The mark is added on the first move into "Phase1" or "Phase2" and only if no mark row
        // exists. It is saved together with the mode, so a failed save leaves neither.
        if (key == "Fiscal.Mode" && value is "Phase1" or "Phase2"
            && !await db.AppSettings.AnyAsync(x => x.Key == "Fiscal.EverActivated", cancellationToken))
        {
            // The mark is permanent (Fiscal.EverActivated cannot be changed
            // by this endpoint).
            db.AppSettings.Add(new AppSetting
            {
                Key = "Fiscal.EverActivated",
                Value = "true",
                CreatedById = userId
            });
        }

        if (key == "Print.Routes")
        {
            // Routes only need "settings.manage"; their value is not parsed here.
            await PermissionQueries.RequirePermissionAsync(db, userId, "settings.manage", cancellationToken);
        }

        if (key.StartsWith("Print.TerminalDesign.", StringComparison.Ordinal))
        {
            await PermissionQueries.RequirePermissionAsync(db, userId, "settings.manage", cancellationToken);
            // The suffix must be an "N"-format Guid, and the value is capped at 1000 chars before
            // trimming.
            if (!Guid.TryParseExact(key["Print.TerminalDesign.".Length..], "N", out var target) ||
                value.Length > 1000)
            {
                throw new ArgumentException("اقتراح نموذج الكاشير غير صحيح / Invalid cashier design suggestion");
            }
        }

        if (key == "Print.BarcodeProfile")
        {
            // The profile is head-global: any device printing stickers reads the
            // same printer and label size. Requires App-settings control.
            if (!await PermissionQueries.HasPermissionAsync(db, userId, "settings.manage", cancellationToken))
            {
                // This branch checks the permission with HasPermissionAsync and throws its own
                // message, instead of calling RequirePermissionAsync.
                throw new UnauthorizedAccessException("حفظ إعدادات طابعة الباركود يتطلب صلاحية الإعدادات. / Settings permission required.");
            }
            (JsonSerializer.Deserialize<SELVOBEX.POS.Domain.Catalog.BarcodePrinterProfile>(value)
                ?? throw new ArgumentException("إعداد طابعة غير صالح.")).Validate();
        }

        // The product-search visibility is validated at
        // the write point — boolean string and a dedicated permission.
        if (key == "POS.ShowProductSearch")
        {
            // The value is checked before the permission, so a bad value is reported even to users
            // who lack the right. Only exact lowercase "true" or "false" is accepted.
            if (value is not ("true" or "false"))
            {
                throw new ArgumentException("خيار إظهار البحث غير صحيح. / Invalid search visibility value.");
            }
            if (!await PermissionQueries.HasPermissionAsync(db, userId, "pos.searchVisibility", cancellationToken))
            {
                throw new UnauthorizedAccessException("ليست لديك صلاحية إظهار أو إخفاء البحث. / Search visibility permission required.");
            }
        }

        // The cashier screen layout ("Touch"/"Barcode")
        // needs the dedicated screen-layout permission or the settings-manage
        // right.
        if (key == "POS.ScreenLayout")
        {
            // The layout must be exactly "Touch" or "Barcode", case-sensitive. Either the
            // dedicated layout right or "settings.manage" is enough.
            if (value is not ("Touch" or "Barcode"))
            {
                throw new ArgumentException("شكل شاشة البيع غير صحيح. / Invalid sales screen layout.");
            }
            if (!await PermissionQueries.HasPermissionAsync(db, userId, "sales.screenLayout", cancellationToken)
                && !await PermissionQueries.HasPermissionAsync(db, userId, "settings.manage", cancellationToken))
            {
                throw new UnauthorizedAccessException("ليست لديك صلاحية تغيير شكل شاشة البيع. / Changing the sales screen layout requires permission.");
            }
        }

        // Purchase screen layout is a purchase-UI setting: changing it from the
        // shared setting screen requires the settings-manage right.
        if (key == "Purchases.ScreenLayout")
        {
            // Here the value is validated before the permission, and only "settings.manage" is
            // accepted.
            if (value is not ("Touch" or "Barcode"))
            {
                throw new ArgumentException("شكل شاشة المشتريات غير صحيح. / Invalid purchase screen layout.");
            }
            await PermissionQueries.RequirePermissionAsync(db, userId, "settings.manage", cancellationToken);
        }

        // The row is loaded tracked, so the assignments below update it in place without another
        // lookup.
        var setting = await db.AppSettings.SingleOrDefaultAsync(x => x.Key == key, cancellationToken);
        // An audit entry is written only when the trimmed new minutes differ from the stored text.
        // For a first-time setting, OldValuesJson records null minutes.
        if (key.StartsWith("Security.IdleMinutes.User.", StringComparison.Ordinal)
            && setting?.Value != value.Trim())
        {
            db.AuditLogs.Add(new SELVOBEX.POS.Domain.Auditing.AuditLog
            {
                UserId = userId,
                CreatedById = userId,
                Action = "ConfigureIdleTimeout",
                EntityName = "User",
                EntityId = key["Security.IdleMinutes.User.".Length..],
                OldValuesJson = JsonSerializer.Serialize(new { Minutes = setting?.Value }),
                NewValuesJson = JsonSerializer.Serialize(new { Minutes = value.Trim() })
            });
        }

        // A missing key is inserted, recording the creator. An existing row keeps its original
        // creator.
        if (setting is null)
        {
            setting = new AppSetting
            {
                Key = key,
                CreatedById = userId
            };

            db.AppSettings.Add(setting);
        }

        // Every stored value is trimmed here, even the ones a branch above already normalized.
        setting.Value = value.Trim();
        setting.UpdatedById = userId;

        // This one save persists the setting together with any audit entry, activation mark or
        // default serial row added above.
        await db.SaveChangesAsync(cancellationToken);

        // The atomic lock ends as soon as the change is durable, not when
        // the caller disposes: the endpoint may finish bookkeeping (logging,
        // response) after the write, and holding the lock over that would
        // needlessly block a new purchase confirmation (review 2026-06).
        if (lease is not null)
        {
            // Only a "Fiscal.Mode" write holds a lease. If any step throws before this line, the
            // lease is only disposed by the await using, never committed.
            await lease.CommitAsync(cancellationToken);
        }
    }
}
