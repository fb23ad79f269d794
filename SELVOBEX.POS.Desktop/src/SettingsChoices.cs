/*
 * Entries of the settings window's choice lists. Each shows its Name and carries the value the
 * list's SelectedValue returns, so the stored setting never depends on the display language.
 */
namespace SELVOBEX.POS.Desktop;

/// <summary>A numeric choice such as a backup interval in hours or a copy count.</summary>
internal sealed record NumberChoice(int Value, string Name)
{
    public override string ToString() => Name;
}

/// <summary>A screen size mode of this device, such as "Auto" or "1366x768".</summary>
internal sealed record ScreenLayoutChoice(string Value, string Name)
{
    public override string ToString() => Name;
}

/// <summary>A touch keyboard mode of this device.</summary>
internal sealed record KeyboardChoice(string Value, string Name)
{
    public override string ToString() => Name;
}

/// <summary>A business activity code with its localized caption.</summary>
internal sealed record ActivityChoice(string Value, string Name)
{
    public override string ToString() => Name;
}

/// <summary>An active warehouse offered as the default sales warehouse.</summary>
internal sealed record WarehouseOption(Guid Id, string Name)
{
    public override string ToString() => Name;
}
