/*
 * Pairs a sequence name with its current counter value, with no id or audit fields.
 */
namespace SELVOBEX.POS.Domain.Common;

public sealed class DocumentSequence
{
    public string Name { get; set; } = string.Empty;
    public long CurrentValue { get; set; }
}
