/*
 * Finds the installation and slot that a company folder belongs to, and checks that the folder
 * agrees with the catalog.
 */
namespace SELVOBEX.POS.Licensing.Companies;

public static class CompanyLocation
{
    public static Guid Identity(string companyRoot)
    {
        (string installation, int slot) = Resolve(companyRoot);
        return new CompanyCatalog(installation).Read().Single(x => x.Slot == slot).Id;
    }

    public static CompanyPlace Resolve(string companyRoot)
    {
        var path = Path.GetFullPath(companyRoot);
        var info = new DirectoryInfo(path);
        // A folder not directly under "companies", or not named as a 32-digit GUID, is treated as
        // the installation root, with slot 1.
        if (info.Parent?.Name.Equals("companies", StringComparison.OrdinalIgnoreCase) != true ||
            !Guid.TryParseExact(info.Name, "N", out Guid id)) return new(path, 1, 1);
        var installation = info.Parent.Parent?.FullName ?? throw new InvalidDataException("Missing installation root");
        var catalog = new CompanyCatalog(installation);
        var active = catalog.Get(id);
        // The catalog's recorded root must equal the given path, ignoring case, or the folder is
        // rejected.
        if (!catalog.Root(active).Equals(path, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Company root mismatch");
        return new(catalog.InstallationRoot, active.Slot, 2);
    }
}

/// <summary>
/// Where a company folder sits: its installation root, the company's slot, and the layout
/// generation (1: the primary company in the installation root itself; 2: a company folder under
/// companies/). Root and Selected both name the installation root, and the place deconstructs, or
/// reads as Item1/Item2, like the (installation, slot) pair it once was.
/// </summary>
public readonly record struct CompanyPlace(string Installation, int Slot, int Generation)
{
    public string Root => Installation;
    public string Selected => Installation;
    public string Item1 => Installation;
    public int Item2 => Slot;

    public void Deconstruct(out string installation, out int slot)
    {
        installation = Installation;
        slot = Slot;
    }
}
