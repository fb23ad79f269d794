/*
 * Keeps the shop's edited print designs in a static cache that RefreshAsync loads from one JSON
 * setting and SaveAsync replaces after writing it back. Normalize forces every field into its
 * allowed set or range, and parse, save, creation, migration and import all pass through it, so
 * callers only ever see normalized designs. Routes refer to a design by a template code made of
 * Prefix plus its Id, and Find resolves that code against the cache. Until RefreshAsync or
 * SaveAsync has run, IsA4, Find and TemplateChoices see no designs. MigratePrinters turns old
 * printer routes into designs, and Export/Import move designs between machines with their images
 * embedded as Base64.
 */
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using SELVOBEX.POS.Application.Settings;
using WpfMedia = System.Windows.Media;
using WpfShapes = System.Windows.Shapes;
using System.Windows.Media.Imaging;

namespace SELVOBEX.POS.Desktop;

/// <summary>
/// نماذج الطباعة المحررة: تُحفظ JSON في الإعدادات (SettingKey) وتُطبّع قبل الاستخدام والحفظ.
/// </summary>
internal static class ReceiptDesigns
{
    internal const string SettingKey = "Print.Designs";
    internal const string MigratedSetting = "Print.PrinterDesignsMigrated";
    internal const string Prefix = "DESIGN:";

    /// <summary>
    /// Replaced as a whole list and never changed in place. It starts empty, so lookups return
    /// nothing before the first load.
    /// </summary>
    private static IReadOnlyList<ReceiptDesign> _current = Array.Empty<ReceiptDesign>();

    internal static bool IsZone(string anchor) => anchor is "HEADER_ZONE" or "FOOTER_ZONE";

    /// <summary>لغة الطباعة الفعلية: الفاتورة الضريبية بالإنجليزية تُطبع باللغتين.</summary>
    internal static string LanguageFor(ReceiptDesign design, bool fiscal)
        => fiscal && design.Language == "en" ? "both" : design.Language;

    /// <summary>
    /// Normalize keeps a block's X within 0..701, so a block always starts at least 20 units before
    /// this width.
    /// </summary>
    internal const double ZoneWidth = 721d;
    internal const double ZoneMaxHeight = 400d;

    /// <summary>
    /// Normalize drops section keys outside this list and appends any missing ones in this order.
    /// </summary>
    internal static readonly string[] A4Sections =
        { "HEADER", "CUSTOMER", "ITEMS", "TOTALS", "PAYMENTS", "NOTES", "FOOTER" };
    /// <summary>
    /// After Normalize these sections are always visible, whatever the stored flag says.
    /// </summary>
    internal static readonly string[] Mandatory = { "HEADER", "ITEMS", "TOTALS" };
    /// <summary>
    /// The first entry is the fallback when an A4 design names an unknown base.
    /// </summary>
    internal static readonly string[] A4Bases = { "A4Tax", "A4TaxBlue", "A4TaxMono", "A4TaxCompact" };
    /// <summary>
    /// The first entry, CLASSIC, is the fallback for unknown thermal bases. MigratePrinters
    /// converts only routes whose normalized template is in this list.
    /// </summary>
    internal static readonly string[] ThermalBases =
    {
        "CLASSIC", "TABLE", "LARGE", "MARKET", "COMPACT", "SIGNATURE", "TELECOM_CLASSIC",
        "TELECOM_SECTIONS", "COMPUTER", "ROASTERY", "AUTO_PARTS", "SUPERMARKET"
    };
    /// <summary>
    /// A block whose anchor is not in the list for its paper is moved to AFTER_TOTALS on A4 or
    /// BEFORE_QR on thermal.
    /// </summary>
    internal static readonly string[] A4Anchors =
        { "HEADER_ZONE", "TOP", "AFTER_HEADER", "AFTER_CUSTOMER", "AFTER_ITEMS", "AFTER_TOTALS", "BOTTOM", "FOOTER_ZONE" };
    internal static readonly string[] ThermalAnchors = { "TOP", "AFTER_HEADER", "BEFORE_QR", "BOTTOM" };

    /// <summary>
    /// Normalize turns unknown kinds into SALE. Only SALE designs are offered by TemplateChoices.
    /// </summary>
    internal static readonly string[] DocumentKinds =
        { "SALE", "SALE_RETURN", "PURCHASE", "PURCHASE_RETURN" };

    internal static IReadOnlyList<ReceiptDesign> Current => _current;
    /// <summary>
    /// Example: Id "abc" gives "DESIGN:abc", which IsDesign and Find turn back into the Id.
    /// </summary>
    internal static string Code(ReceiptDesign design) => Prefix + design.Id;

    /// <summary>
    /// The design's hide flags can only switch options off. A null ShowItemDiscount leaves the
    /// option's own value, and a null design returns the options unchanged.
    /// </summary>
    internal static ReceiptPrintOptions Apply(ReceiptPrintOptions options, ReceiptDesign design)
        => design == null ? options : options with
        {
            ShowUnit = options.ShowUnit && !design.HideUnit,
            ShowCurrency = options.ShowCurrency && !design.HideCurrency,
            ShowItemDiscount = design.ShowItemDiscount ?? options.ShowItemDiscount
        };

    /// <summary>
    /// Ordinal, so the prefix must match case exactly. A null template gives false.
    /// </summary>
    internal static bool IsDesign(string? template) => template?.StartsWith(Prefix, StringComparison.Ordinal) ?? false;

    /// <summary>
    /// Strips the prefix and matches the rest against cached Ids. It returns null for non-design
    /// codes and for Ids not in the cache.
    /// </summary>
    internal static ReceiptDesign? Find(string? template)
        => IsDesign(template) ? _current.FirstOrDefault(x => x.Id == template![Prefix.Length..]) : null;

    /// <summary>هل هذا إظهار A4 ضريبي: الجاهز أو نموذج محرّر أصلُه A4.</summary>
    internal static bool IsA4(string? template)
        => template?.StartsWith("A4", StringComparison.Ordinal) == true || (Find(template)?.A4 ?? false);

    /// <summary>
    /// An empty or null code is never a ready template.
    /// </summary>
    internal static bool IsReadyTemplate(string code)
        => !string.IsNullOrEmpty(code) && ReceiptTemplates.All.Any(x => x.Code == code);

    /// <summary>
    /// Example: "A4Tax" on an "80mm" route gives "A4". A thermal code on an "A4" route gives
    /// "80mm". Otherwise the route's paper, such as "58mm", is kept.
    /// </summary>
    internal static string ReadyTemplatePaper(string code, string routePaper)
        => IsA4(code) ? "A4" : routePaper == "A4" ? "80mm" : routePaper;

    /// <summary>الإظهارات: الجاهزة أولًا ثم النماذج المحررة (مفاتيح تطبيق IsA4/IsDesign كما هي).</summary>
    internal static IEnumerable<(string Code, string Label)> TemplateChoices()
        => ReceiptTemplates.All.Select(x => (x.Code, x.Label)).Concat(
            _current.Where(x => x.DocumentKind == "SALE")
                .Select(x => (Code(x), UiLanguage.T("نموذجي: ", "My design: ") + x.Name + (x.A4 ? " (A4)" : UiLanguage.T(" (حراري)", " (thermal)")))));

    /// <summary>
    /// Malformed JSON leaves an empty cache rather than throwing, because Parse catches
    /// JsonException.
    /// </summary>
    internal static async Task<IReadOnlyList<ReceiptDesign>> RefreshAsync(IApplicationSettingsService settings)
    {
        _current = Parse(await settings.GetAsync(SettingKey));
        return _current;
    }

    /// <summary>
    /// Blank input, a JSON null or malformed JSON all yield an empty list. Each parsed design is
    /// normalized, so out-of-range stored values are corrected at load.
    /// </summary>
    internal static IReadOnlyList<ReceiptDesign> Parse(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return Array.Empty<ReceiptDesign>();
        try { return (JsonSerializer.Deserialize<List<ReceiptDesign>>(raw) ?? new List<ReceiptDesign>()).Select(Normalize).ToList(); }
        catch (JsonException) { return Array.Empty<ReceiptDesign>(); }
    }

    /// <summary>
    /// The checks run in order: count, duplicate name, then serialized size. The cache is replaced
    /// only after the settings write returns, so a thrown exception leaves the old list in place.
    /// </summary>
    internal static async Task SaveAsync(IApplicationSettingsService settings, IEnumerable<ReceiptDesign> designs, Guid userId)
    {
        var normalized = designs.Select(Normalize).ToList();
        // The count is checked after normalization, against MaxDesigns (40).
        if (normalized.Count > MaxDesigns) throw new ArgumentException(UiLanguage.T($"الحد {MaxDesigns} نموذجًا", $"Maximum {MaxDesigns} designs"));
        // Names are compared trimmed and case-insensitively, so "Shop" and " shop " collide. Blank
        // names all become the same default name in Normalize and also collide.
        if (normalized.GroupBy(x => x.Name.Trim(), StringComparer.OrdinalIgnoreCase).Any(x => x.Count() > 1))
            throw new ArgumentException(UiLanguage.T("اسم النموذج مكرر", "Design name is duplicated"));
        var raw = JsonSerializer.Serialize(normalized);
        // Measured in characters of the serialized JSON, not bytes.
        if (raw.Length > 200_000) throw new ArgumentException(UiLanguage.T("النماذج كبيرة جدًا؛ قلّل النصوص", "Designs are too large; shorten the texts"));
        await settings.SetAsync(SettingKey, raw, userId);
        _current = normalized;
    }

    internal static ReceiptDesign NewA4(string name) => Normalize(new() { Name = name, A4 = true, BaseTemplate = "A4Tax" });
    internal static ReceiptDesign NewThermal(string name) => Normalize(new() { Name = name, A4 = false, BaseTemplate = "CLASSIC", Blocks = new() });

    /// <summary>
    /// Normalized twice. The first pass gives Starter a complete design with Id, sections and base.
    /// The second pass normalizes the starter free layout it returns.
    /// </summary>
    internal static ReceiptDesign NewFree(string name, bool a4, string kind = "SALE")
    {
        var design = Normalize(new ReceiptDesign
        {
            Name = name,
            A4 = a4,
            BaseTemplate = a4 ? "A4Tax" : "TABLE",
            Mode = "FREE",
            DocumentKind = kind,
            Blocks = new()
        });
        return Normalize(design with { Free = ReceiptFreeDesign.Starter(design) });
    }

    /// <summary>وصف النموذج في الواجهة: الاسم والمقاس ونوع المحرر والمستند.</summary>
    internal static string Caption(ReceiptDesign design)
    {
        var kind = design.A4 ? "A4" : UiLanguage.T("حراري", "thermal");
        var editor = design.Mode == "FREE" ? UiLanguage.T(" حر", " free") : "";
        // SALE and unknown kinds add no document suffix.
        var document = design.DocumentKind switch
        {
            "SALE_RETURN" => UiLanguage.T(" · مرتجع مبيعات", " · sales return"),
            "PURCHASE" => UiLanguage.T(" · مشتريات", " · purchases"),
            "PURCHASE_RETURN" => UiLanguage.T(" · مرتجع مشتريات", " · purchase return"),
            _ => ""
        };
        // Example: "Shop" as a free A4 purchase design gives "Shop  · A4 free · purchases", with
        // two spaces after the name.
        return $"{design.Name}  · {kind}{editor}{document}";
    }


    internal static ReceiptDesign Normalize(ReceiptDesign design)
    {
        // The paper decides both the base fallback and, on thermal, the base used to decode the
        // layout.
        var bases = design.A4 ? A4Bases : ThermalBases;
        var sections = new List<ReceiptDesignSection>();
        // A null section list counts as empty. Unknown keys are skipped, and for a duplicate key
        // only the first occurrence is kept.
        foreach (var section in design.Sections ?? new())
        {
            if (!A4Sections.Contains(section.Key) || sections.Any(x => x.Key == section.Key)) continue;
            // Alignment outside START/CENTER/END becomes "", and font percent is clamped, e.g. 200
            // becomes 160.
            sections.Add(section with
            {
                Visible = section.Visible || Mandatory.Contains(section.Key),
                Align = section.Align is "START" or "CENTER" or "END" ? section.Align : "",
                FontPercent = Math.Clamp(section.FontPercent, 70, 160)
            });
        }
        // Kept sections stay in input order and missing ones are appended visible with default
        // alignment at 100%, so the result always holds all seven keys.
        foreach (var key in A4Sections)
            if (sections.All(x => x.Key != key)) sections.Add(new(key, true, "", 100));
        var anchors = design.A4 ? A4Anchors : ThermalAnchors;
        // Only the first MaxBlocks (30) blocks survive, and extras are dropped rather than
        // rejected. Text is cut to 2000 characters, and NaN or infinite X/Y become 0 before
        // clamping. Y is capped at 390, and image width is capped at 720 on A4 or 256 on thermal.
        var blocks = (design.Blocks ?? new()).Take(MaxBlocks).Select(block => block with
        {
            Id = string.IsNullOrWhiteSpace(block.Id) ? Guid.NewGuid().ToString("N") : block.Id,
            Kind = block.Kind is "TEXT" or "IMAGE" or "SIGNATURES" ? block.Kind : "TEXT",
            Text = (block.Text ?? "").Length <= 2000 ? block.Text ?? "" : block.Text![..2000],
            ImagePath = block.ImagePath ?? "",
            Anchor = anchors.Contains(block.Anchor) ? block.Anchor : design.A4 ? "AFTER_TOTALS" : "BEFORE_QR",
            Align = block.Align is "START" or "CENTER" or "END" ? block.Align : "START",
            FontSize = Math.Clamp(block.FontSize, 7, 40),
            ImageWidth = Math.Clamp(block.ImageWidth, 30, design.A4 ? 720 : 256),
            X = Math.Clamp(double.IsFinite(block.X) ? block.X : 0, 0, ZoneWidth - 20),
            Y = Math.Clamp(double.IsFinite(block.Y) ? block.Y : 0, 0, 390),
        }).ToList();
        // A4 designs always end with an empty ThermalLayout. A thermal design with no stored
        // layout is seeded from its base's defaults, then decoded and re-serialized so the stored
        // string comes from the decoded settings.
        var thermalLayout = "";
        if (!design.A4)
        {
            var thermalBase = bases.Contains(design.BaseTemplate) ? design.BaseTemplate : bases[0];
            var layout = ReceiptLayoutSettings.Decode(string.IsNullOrWhiteSpace(design.ThermalLayout)
                ? (JsonSerializer.Serialize(ReceiptLayoutSettings.Defaults(thermalBase)))
                : design.ThermalLayout, thermalBase);
            thermalLayout = JsonSerializer.Serialize(layout);
        }
        // Blank names get a localized default, and names over 60 characters are cut to 60.
        var name = (design.Name ?? "").Trim();
        // Accent must be exactly #RRGGBB or it becomes "". Default language is "both" for A4 and
        // "ar" for thermal. LANDSCAPE is kept only on A4, any roll other than 58mm becomes 80mm,
        // and Free is kept only in FREE mode, otherwise null.
        return design with
        {
            Id = string.IsNullOrWhiteSpace(design.Id) ? Guid.NewGuid().ToString("N") : design.Id,
            Name = name.Length == 0 ? UiLanguage.T("نموذج", "Design") : name.Length > 60 ? name[..60] : name,
            BaseTemplate = bases.Contains(design.BaseTemplate) ? design.BaseTemplate : bases[0],
            Accent = Regex.IsMatch(design.Accent ?? "", "^#[0-9A-Fa-f]{6}$") ? design.Accent : "",
            LogoPlacement = design.LogoPlacement is "INFO" or "START" or "CENTER" ? design.LogoPlacement : "INFO",
            Sections = sections,
            Blocks = blocks,
            LetterheadTop = design.LetterheadTop ?? "",
            LetterheadBottom = design.LetterheadBottom ?? "",
            TopSpaceMm = Math.Clamp(design.TopSpaceMm, 0, 80),
            BottomSpaceMm = Math.Clamp(design.BottomSpaceMm, 0, 80),
            Language = design.Language is "ar" or "en" or "both" ? design.Language : design.A4 ? "both" : "ar",
            ThermalLayout = thermalLayout,
            MigratedFrom = design.MigratedFrom ?? "",
            LogoScalePercent = Math.Clamp(design.LogoScalePercent, 25, 200),
            FooterLogoScalePercent = Math.Clamp(design.FooterLogoScalePercent, 25, 200),
            Mode = design.Mode == "FREE" ? "FREE" : "FLOW",
            DocumentKind = DocumentKinds.Contains(design.DocumentKind) ? design.DocumentKind! : "SALE",
            Orientation = design.A4 && design.Orientation == "LANDSCAPE" ? "LANDSCAPE" : "PORTRAIT",
            Roll = design.Roll == "58mm" ? "58mm" : "80mm",
            Free = design.Mode == "FREE" ? ReceiptFreeDesign.Normalize(design, design.Free ?? new ReceiptFreeLayout()) : null
        };
    }

    /// <summary>يحوّل إعدادات الطابعات القديمة إلى نماذج محررة؛ null إن لم يتغير شيء.</summary>
    internal static (List<PrinterRoute> Routes, List<ReceiptDesign> Designs)? MigratePrinters(
        IReadOnlyList<PrinterRoute> routes, IReadOnlyList<ReceiptDesign> designs)
    {
        // Works on a copy, and each migrated design is added to it so later routes see earlier
        // ones in the Id, name and count checks.
        var allDesigns = designs.ToList();
        var newRoutes = new List<PrinterRoute>();
        var changed = false;
        foreach (var route in routes)
        {
            // Kitchen routes and routes that already point at a design pass through unchanged.
            if (route.Role == "kitchen" || IsDesign(route.Template))
            {
                newRoutes.Add(route);
                continue;
            }
            // Falls back to Role when Id is empty, e.g. "printer-cashier". On a clash a
            // six-character random hex suffix is added.
            var id = "printer-" + (string.IsNullOrEmpty(route.Id) ? route.Role : route.Id);
            if (allDesigns.Any(x => x.Id == id))
                id = id + "-" + Guid.NewGuid().ToString("N")[..6];
            ReceiptDesign? migrated = null;
            // A4 conversion needs both an A4 base template and A4 paper. HideLogo becomes true
            // when the decoded layout's effective items lack LOGO.
            if (A4Bases.Contains(route.Template) && route.Paper == "A4")
            {
                var layout = ReceiptLayoutSettings.Decode(route.Layout, AndroidReceipt.Normalize(route.Template));
                migrated = new ReceiptDesign
                {
                    Id = id,
                    A4 = true,
                    BaseTemplate = route.Template,
                    Language = route.Language is "ar" or "en" or "both" ? route.Language : "both",
                    HideLogo = !layout.Effective().Contains("LOGO"),
                    LogoScalePercent = layout.LogoScalePercent,
                    FooterLogoScalePercent = layout.FooterLogoScalePercent
                };
            }
            else if (route.Paper != "A4" && !route.Template.StartsWith("A4", StringComparison.Ordinal)
                && !route.Template.StartsWith("Kitchen", StringComparison.Ordinal))
            {
                // A4 paper with a non-A4 template, or an A4 template on other paper, matches
                // neither branch and is not migrated.
                var thermalBase = AndroidReceipt.Normalize(route.Template);
                if (ThermalBases.Contains(thermalBase))
                    migrated = new ReceiptDesign
                    {
                        Id = id,
                        A4 = false,
                        BaseTemplate = thermalBase,
                        Language = route.Language == "en" ? "en" : "ar",
                        ThermalLayout = JsonSerializer.Serialize(ReceiptLayoutSettings.Decode(route.Layout, thermalBase))
                    };
            }
            // The 40-design cap counts existing designs plus those already migrated in this loop.
            // Routes past the cap keep their old template.
            if (migrated == null || allDesigns.Count >= MaxDesigns)
            {
                newRoutes.Add(route);
                continue;
            }
            // A blank route name falls back to a localized label chosen by whether the role is
            // "cashier".
            var printerName = string.IsNullOrWhiteSpace(route.Name)
                ? route.Role == "cashier" ? UiLanguage.T("طابعة الفواتير", "Invoice printer") : UiLanguage.T("طابعة إضافية", "Extra printer")
                : route.Name.Trim();
            var baseName = UiLanguage.T("نموذج ", "Design — ") + printerName;
            var candidate = baseName;
            var suffix = 2;
            // Case-insensitive. If "Design — Front" is taken this tries "Design — Front 2", then
            // 3, and so on.
            while (allDesigns.Any(x => string.Equals(x.Name, candidate, StringComparison.OrdinalIgnoreCase)))
            {
                candidate = baseName + " " + suffix;
                suffix++;
            }
            // Normalize fills in the remaining fields. MigratedFrom records the route Id that the
            // design came from.
            allDesigns.Add(Normalize(migrated with { Name = candidate, MigratedFrom = route.Id }));
            // The route now points at the new design through its template code.
            newRoutes.Add(route with { Template = Prefix + id });
            changed = true;
        }
        // Null means nothing was converted, so the caller has nothing to save.
        return changed ? (newRoutes, allDesigns) : null;
    }

    /// <summary>ملف تصدير للنموذج مع صوره (حتى 8MB للصورة) بصيغة Base64.</summary>
    internal static string Export(ReceiptDesign design)
    {
        // Keyed by the path exactly as written in the design, so Import can map each stored path
        // back to its new file.
        var images = new Dictionary<string, string>();
        foreach (var path in ImagePaths(design).Distinct())
        {
            // Relative paths are resolved under BackupManager.Root.
            var fullPath = Path.IsPathRooted(path) ? path : Path.Combine(BackupManager.Root, path);
            // Missing files and files over 8 MiB (8,388,608 bytes) are left out without error.
            // Their paths stay in the design, and on import they go through ImportedPath.
            if (File.Exists(fullPath) && new FileInfo(fullPath).Length <= 8 * 1024 * 1024)
                images[path] = Convert.ToBase64String(File.ReadAllBytes(fullPath));
        }
        // Import checks this format tag. The version number is written but not checked here.
        return JsonSerializer.Serialize(new ExportFile("SELVOBEX.ReceiptDesign", 1, design, images),
            new JsonSerializerOptions { WriteIndented = true });
    }

    internal static ReceiptDesign Import(string json)
    {
        var file = JsonSerializer.Deserialize<ExportFile>(json);
        // Anything without the expected format tag or without a design is rejected with a
        // localized message.
        if (file?.Format != "SELVOBEX.ReceiptDesign" || file.Design == null)
            throw new InvalidDataException(UiLanguage.T("الملف ليس نموذج طباعة من SELVOBEX", "The file is not an SELVOBEX print design"));
        var moved = new Dictionary<string, string>();
        foreach (var (oldPath, data) in file.Images ?? new Dictionary<string, string>())
        {
            var bytes = Convert.FromBase64String(data);
            // Decoding the bytes as an image throws before anything is written, so data that is
            // not a decodable image never reaches the media folder.
            using (var stream = new MemoryStream(bytes))
                BitmapDecoder.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            // Each image gets a new random name, so repeated imports never overwrite earlier media
            // files.
            var relative = Path.Combine("media", Guid.NewGuid().ToString("N") + ".png");
            Directory.CreateDirectory(Path.Combine(BackupManager.Root, "media"));
            File.WriteAllBytes(Path.Combine(BackupManager.Root, relative), bytes);
            moved[oldPath] = relative;
        }

        // Paths whose images were embedded map to their new media files. All others must pass
        // ImportedPath or become "".
        string Move(string path) => moved.TryGetValue(path, out var target) ? target : ImportedPath(path);

        // The design and its blocks get fresh Ids so an import never clashes with existing
        // designs. Image paths in the free layout and its source design are rewritten too, and the
        // source design is forced to FLOW with no free layout.
        var source = file.Design;
        var free = source.Free;
        var sourceDesign = free?.SourceDesign;
        var imported = source with
        {
            Id = Guid.NewGuid().ToString("N"),
            LetterheadTop = Move(source.LetterheadTop),
            LetterheadBottom = Move(source.LetterheadBottom),
            Blocks = (source.Blocks ?? new()).Select(x => x with { Id = Guid.NewGuid().ToString("N"), ImagePath = Move(x.ImagePath) }).ToList(),
            Free = free == null ? null : free with
            {
                Elements = (free.Elements ?? new()).Select(x => x with { ImagePath = Move(x.ImagePath) }).ToList(),
                SourceDesign = sourceDesign == null ? null : sourceDesign with
                {
                    Mode = "FLOW",
                    Free = null,
                    LetterheadTop = Move(sourceDesign.LetterheadTop),
                    LetterheadBottom = Move(sourceDesign.LetterheadBottom),
                    Blocks = sourceDesign.Blocks.Select(x => x with { ImagePath = Move(x.ImagePath) }).ToList()
                }
            }
        };
        // Normalize then enforces all ranges on the imported data.
        return Normalize(imported);
    }

    /// <summary>مسار صورة غير مضمّنة في الملف المستورد: يُقبل فقط إن كان نسبيًا داخل مجلد البرنامج.</summary>
    private static string ImportedPath(string path)
    {
        // Blank or rooted paths give "", so an imported design cannot point at an absolute
        // location.
        if (string.IsNullOrWhiteSpace(path) || Path.IsPathRooted(path)) return "";
        try
        {
            // The trailing separator stops a sibling folder whose name merely starts with the root
            // name from passing the prefix check.
            var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(BackupManager.Root)) + Path.DirectorySeparatorChar;
            // GetFullPath resolves ".." segments, so "../x.png" lands outside the root and yields
            // "".
            var full = Path.GetFullPath(Path.Combine(root, path));
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? path : "";
        }
        catch (ArgumentException) { return ""; }
    }

    /// <summary>
    /// Collects letterhead, block and free-element image paths and drops blank ones.
    /// </summary>
    private static IEnumerable<string> ImagePaths(ReceiptDesign design)
        => new[] { design.LetterheadTop, design.LetterheadBottom }
            .Concat(design.Blocks.Select(x => x.ImagePath))
            .Concat(design.Free?.Elements.Select(x => x.ImagePath) ?? Array.Empty<string>())
            .Where(x => !string.IsNullOrWhiteSpace(x));

    /// <summary>
    /// Each non-empty trimmed line is one label, up to four. Example: "Cashier\n\nManager" gives
    /// two labels, and empty text gives one localized default.
    /// </summary>
    internal static string[] SignatureLabels(ReceiptDesignBlock block)
        => block.Text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Take(4)
            .DefaultIfEmpty(UiLanguage.T("التوقيع", "Signature"))
            .ToArray();

    private sealed record ExportFile(string Format, int Version, ReceiptDesign Design, Dictionary<string, string> Images);

    internal const string SalesReturnSetting = "Print.SalesReturnDesign";
    internal const string PurchaseReturnSetting = "Print.PurchaseReturnDesign";
    internal const string PurchaseSetting = "Print.PurchaseDesign";
    /// <summary>
    /// Enforced by SaveAsync, which throws, and by MigratePrinters, which stops converting routes.
    /// </summary>
    internal const int MaxDesigns = 40;
    /// <summary>
    /// Normalize silently keeps only this many blocks.
    /// </summary>
    internal const int MaxBlocks = 30;
}
