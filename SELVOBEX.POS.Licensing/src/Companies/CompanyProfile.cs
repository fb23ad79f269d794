/*
 * Company profile whose seat and display name are computed from its flags and left out of JSON
 * output.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SELVOBEX.POS.Licensing.Companies;

public sealed record CompanyProfile(
    Guid Id,
    int Slot,
    string Name,
    string Activity,
    bool Initialized,
    bool Recovered = false,
    bool Archived = false,
    int? OperatingSeat = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    int? ReservedSeat = null)
{
    /// <summary>
    /// Archived companies hold no seat; otherwise OperatingSeat wins, falling back to Slot, so Slot
    /// 3 with no OperatingSeat gives 3.
    /// </summary>
    [JsonIgnore]
    public int? LicensedSeat => Archived ? null : OperatingSeat ?? Slot;

    /// <summary>
    /// Archive is checked first, so an archived unfinished company shows only the archive suffix.
    /// </summary>
    [JsonIgnore]
    public string DisplayName => Name +
        (Archived ? " (أرشيف / Archive)" :
         !Initialized ? " (تجهيز / Setup)" : "");
}
