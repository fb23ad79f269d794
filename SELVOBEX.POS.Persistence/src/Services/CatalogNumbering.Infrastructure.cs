/*
 * Keeps an in-memory snapshot of taken item numbers, barcodes and numbering settings, then hands
 * out and reserves new ones against it. LoadAsync must run first: it fills the lookup sets from
 * products, unit options and extra barcodes, and adds the scale profile's prefix to the reserved
 * barcode prefixes. The Peek, Next and Reserve methods check and update those sets and stage
 * raised sequence cursors in _changed. PersistAsync copies the staged cursors onto AppSettings
 * rows through the context, and saving them is left to the caller.
 */
namespace SELVOBEX.POS.Persistence.Services;

using System.Globalization;
using System.Numerics;
using System.Text.Json;
using Domain.Catalog;
using Domain.Settings;
using Microsoft.EntityFrameworkCore;

internal sealed class CatalogNumbering
{
    private readonly PosDbContext _db;
    private List<Existing> _products = [];
    /// <summary>
    /// _numericNumbers holds numeric item numbers after a BigInteger round trip, so leading zeros
    /// are dropped and "007" and "7" collide.
    /// </summary>
    private readonly HashSet<string> _numbers = new(StringComparer.Ordinal), _barcodes = new(StringComparer.Ordinal), _numericNumbers = new(StringComparer.Ordinal);
    /// <summary>
    /// _state is the settings as loaded; _changed holds staged writes, which Get reads before
    /// _state.
    /// </summary>
    private Dictionary<string, string> _state = new(), _changed = new();
    /// <summary>
    /// "2" is always reserved, and LoadAsync appends the scale profile's prefix with its leading
    /// zeros trimmed.
    /// </summary>
    private readonly List<string> _reservedPrefixes = ["2"];
    private readonly HashSet<string> _scaleCodes = new(StringComparer.Ordinal), _unitBarcodes = new(StringComparer.OrdinalIgnoreCase);
    private ScaleBarcodeProfile? _scaleProfile;

    public CatalogNumbering(PosDbContext db) => _db = db;

    internal static async Task<CatalogNumbering> LoadAsync(PosDbContext db, CancellationToken ct = default)
    {
        var n = new CatalogNumbering(db);
        // IgnoreQueryFilters also loads rows that global query filters would hide, so their
        // numbers and barcodes still count as taken.
        n._products = await db.Products.IgnoreQueryFilters().AsNoTracking().Select(x => new Existing(x.Id, x.CategoryId, x.ProductNumber, x.Barcode, x.IsScaleProduct)).ToListAsync(ct);
        n._unitBarcodes.UnionWith(await db.ProductUnitOptions.AsNoTracking().Where(x => x.Barcode != null).Select(x => x.Barcode!).ToListAsync(ct));
        n._unitBarcodes.UnionWith(await db.ProductBarcodes.AsNoTracking().Select(x => x.Barcode).ToListAsync(ct));
        n._barcodes.UnionWith(n._unitBarcodes);
        n._numbers.UnionWith(n._products.Select(x => x.Number));
        n._barcodes.UnionWith(n._products.Where(x => !string.IsNullOrWhiteSpace(x.Barcode)).Select(x => x.Barcode!));
        n._numericNumbers.UnionWith(n._products.Where(x => Numeric(x.Number)).Select(x => N(x.Number).ToString(CultureInfo.InvariantCulture)));
        n._state = await db.AppSettings.AsNoTracking().Where(x => x.Key.StartsWith("Numbering.")).ToDictionaryAsync(x => x.Key, x => x.Value, ct);
        var profile = await db.AppSettings.AsNoTracking().Where(x => x.Key == "Scale.BarcodeProfile").Select(x => x.Value).SingleOrDefaultAsync(ct);
        if (!string.IsNullOrWhiteSpace(profile))
        {
            var parsed = JsonSerializer.Deserialize<ScaleBarcodeProfile>(profile) ?? throw new ArgumentException("تعذر تحديد نطاق الميزان / Scale configuration invalid");
            // An all-zero prefix trims to an empty string, and SafeBarcode treats an empty prefix
            // as matching every code.
            parsed.Validate(); n._reservedPrefixes.Add(parsed.Prefix.TrimStart('0')); n._scaleProfile = parsed;
        }
        // Scale codes are stored without leading zeros because SafeBarcode and RequireScaleCode
        // compare these trimmed forms.
        foreach (var p in n._products.Where(x => x.Scale)) { n._scaleCodes.Add(p.Number.TrimStart('0')); if (p.Barcode is not null) n._scaleCodes.Add(p.Barcode.TrimStart('0')); }
        return n;
    }

    /// <summary>
    /// Runs only when an enabled profile exists. Each numeric value among the number and barcode is
    /// stripped of leading zeros and kept if it has 1 to CodeDigits digits. With CodeDigits 5,
    /// number "00123" gives "123", and barcode "1234567" is dropped. Passing productId skips the
    /// product itself, so editing a scale item does not clash with its own code.
    /// </summary>
    internal void RequireScaleCode(Guid productId, string number, string? barcode)
    {
        if (_scaleProfile is not { Enabled: true }) return;
        var codes = new[] { number, barcode }.Where(x => !string.IsNullOrWhiteSpace(x) && Numeric(x!)).Select(x => x!.TrimStart('0')).Where(x => x.Length > 0 && x.Length <= _scaleProfile.CodeDigits).Distinct().ToList();
        if (codes.Count == 0) throw new ArgumentException($"الصنف الميزاني يحتاج رقم صنف أو باركود رقمي من {_scaleProfile.CodeDigits} خانات كحد أقصى ليطابق كود الملصق. / A scale item needs a numeric item number or barcode of at most {_scaleProfile.CodeDigits} digits to match the label code.");
        var conflict = _products.FirstOrDefault(x => x.Scale && x.Id != productId && (codes.Contains(x.Number.TrimStart('0')) || x.Barcode is not null && codes.Contains(x.Barcode.TrimStart('0'))));
        if (conflict is not null) throw new ArgumentException($"كود الميزان مستخدم لصنف ميزاني آخر ({conflict.Number}). / The scale code is already used by another scale item ({conflict.Number}).");
    }

    internal static bool Numeric(string? value) => !string.IsNullOrEmpty(value) && value.All(c => c is >= '0' and <= '9');
    private static BigInteger N(string value) => BigInteger.Parse(value, CultureInfo.InvariantCulture);
    private string? Get(string key) => _changed.GetValueOrDefault(key) ?? _state.GetValueOrDefault(key);
    private void Set(string key, string value) => _changed[key] = value;
    private string CategoryKey(Guid id) => "Numbering.Category." + id.ToString("N");

    /// <summary>
    /// The candidate is one above the highest numeric number in the category or its stored cursor.
    /// With numbers "12" and "15" and a cursor of "20", the candidate is 21. With no history it is
    /// `first` as given, and without a valid `first` it stays zero and null is returned. The
    /// candidate is then raised past numbers taken in any category, and nothing is reserved.
    /// </summary>
    internal string? PeekProduct(Guid category, string? first = null)
    {
        var values = _products.Where(x => x.Category == category && Numeric(x.Number)).Select(x => N(x.Number)).ToList();
        var stored = Get(CategoryKey(category)); if (Numeric(stored)) values.Add(N(stored!));
        var candidate = values.Count > 0 ? values.Max() + 1 : Numeric(first) ? N(first!) : BigInteger.Zero;
        if (candidate <= 0) return null;
        while (_numbers.Contains(candidate.ToString(CultureInfo.InvariantCulture)) || _numericNumbers.Contains(candidate.ToString(CultureInfo.InvariantCulture))) candidate++;
        var value = candidate.ToString(CultureInfo.InvariantCulture);
        return value.Length <= 20 ? value : throw new InvalidOperationException("انتهى نطاق أرقام الأصناف / Item number exceeds 20 digits");
    }

    internal string NextProduct(Guid category, string? first = null)
    {
        // A null result means the category has no sequence yet and no positive first number was
        // supplied.
        var n = PeekProduct(category, first) ?? throw new ArgumentException("أدخل رقم أول صنف بالقسم لبدء التسلسل / Enter the first item number for this category");
        ReserveProduct(category, n);
        return n;
    }

    internal void ReserveProduct(Guid category, string number, Guid? editing = null)
    {
        if (number.Length is < 1 or > 20) throw new ArgumentException("رقم الصنف مطلوب وبحد أقصى20حرفًا / Item number required, maximum 20 characters");
        // When editing, only other products' numbers are checked and the sets are left as they
        // are. A new number joins _numbers, so reserving it a second time in the same session
        // fails.
        if (_products.Any(x => x.Id != editing && x.Number == number) || (editing is null && !_numbers.Add(number))) throw new ArgumentException("رقم الصنف مستخدم أو محجوز / Item number already reserved");
        if (Numeric(number) && editing is null && !_numericNumbers.Add(N(number).ToString(CultureInfo.InvariantCulture))) throw new ArgumentException("الرقم مستخدم بصيغة رقمية أخرى / Numeric item number already reserved");
        // The category cursor only moves upward: with a cursor of "20", reserving "18" leaves it
        // at 20.
        if (Numeric(number)) { var key = CategoryKey(category); var c = Get(key); if (!Numeric(c) || N(number) > N(c!)) Set(key, N(number).ToString(CultureInfo.InvariantCulture)); }
    }

    /// <summary>
    /// A barcode is safe when it is all digits, at most 64 characters and not all zeros. Its
    /// zero-stripped form must also be unlike any scale item code and must not start with a
    /// reserved prefix. For example, "0021" strips to "21", starts with "2", and is unsafe.
    /// </summary>
    internal bool SafeBarcode(string code)
    {
        var plain = code.TrimStart('0');
        return Numeric(code) && code.Length <= 64 && plain.Length > 0 && !_scaleCodes.Contains(plain) && !_reservedPrefixes.Any(p => p.Length == 0 || plain.StartsWith(p, StringComparison.Ordinal));
    }

    internal void ReserveBarcode(string barcode, Guid? editing = null, bool generated = false)
    {
        // Unit and extra barcodes are compared ignoring case, while product barcodes are compared
        // exactly.
        if (barcode.Length is < 1 or > 64 || _unitBarcodes.Contains(barcode) || _products.Any(x => x.Id != editing && x.Barcode == barcode) || (editing is null && !_barcodes.Add(barcode))) throw new ArgumentException("الباركود مستخدم أو محجوز / Barcode already reserved");
        if (generated && !SafeBarcode(barcode)) throw new ArgumentException("الباركود يتعارض مع نطاق الميزان / Barcode conflicts with scale range");
        // Manually entered unsafe barcodes are accepted but never move the cursor, so generation
        // continues from safe values only.
        if (SafeBarcode(barcode)) { var c = Get("Numbering.Barcode.Cursor"); if (!Numeric(c) || N(barcode) > N(c!)) Set("Numbering.Barcode.Cursor", barcode); }
    }

    internal string NextBarcode()
    {
        var cursor = Get("Numbering.Barcode.Cursor");
        // With no stored cursor, generation falls back to the highest safe product barcode, or
        // else "9999", so the first generated barcode is "10000".
        if (!Numeric(cursor)) cursor = _products.Select(x => x.Barcode).Where(x => x is not null && SafeBarcode(x)).OrderByDescending(x => N(x!)).FirstOrDefault() ?? "9999";
        // The cursor's width keeps its zero padding: a cursor of "000123" yields "000124".
        var width = cursor!.Length;
        var candidate = N(cursor) + 1;
        for (var attempts = 0; attempts < 100_000; attempts++)
        {
            var plain = candidate.ToString(CultureInfo.InvariantCulture);
            if (plain.Length > 64) throw new InvalidOperationException("انتهى نطاق الباركود / Barcode range exhausted");
            var reserved = _reservedPrefixes.FirstOrDefault(p => p.Length > 0 && plain.StartsWith(p, StringComparison.Ordinal));
            // This jumps past the whole reserved block: "2000" with prefix "2" becomes (2+1)·10³ =
            // 3000.
            if (reserved is not null) { candidate = (N(reserved) + 1) * BigInteger.Pow(10, plain.Length - reserved.Length); continue; }
            var value = plain.PadLeft(width, '0');
            // ReserveBarcode also adds the value to _barcodes and raises the cursor, so
            // consecutive calls give increasing values.
            if (SafeBarcode(value) && !_barcodes.Contains(value)) { ReserveBarcode(value, generated: true); return value; }
            candidate++;
        }
        throw new InvalidOperationException("تعذر تخصيص باركود آمن؛ راجع بداية التسلسل ونطاق الميزان / Cannot allocate a safe barcode");
    }

    /// <summary>
    /// Rows already tracked in the context are checked first, so a key added earlier in the same
    /// unit of work is not inserted twice. CreatedById is set only on new rows. _changed is not
    /// cleared, so a second call writes the same values again.
    /// </summary>
    internal async Task PersistAsync(Guid actor, CancellationToken ct)
    {
        foreach (var (key, value) in _changed)
        {
            var row = _db.AppSettings.Local.FirstOrDefault(x => x.Key == key) ?? await _db.AppSettings.SingleOrDefaultAsync(x => x.Key == key, ct);
            if (row is null) { row = new AppSetting { Key = key, CreatedById = actor }; _db.Add(row); }
            row.Value = value; row.UpdatedById = actor;
        }
    }

    private sealed record Existing(Guid Id, Guid Category, string Number, string? Barcode, bool Scale);
}
