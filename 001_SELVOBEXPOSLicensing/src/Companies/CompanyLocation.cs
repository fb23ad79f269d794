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

    public static (string Installation, int Slot) Resolve(string companyRoot)
    {
        var path = Path.GetFullPath(companyRoot);
        var info = new DirectoryInfo(path);
        // A folder not directly under "companies", or not named as a 32-digit GUID, is treated as
        // the installation root, with slot 1.
        if (info.Parent?.Name.Equals("companies", StringComparison.OrdinalIgnoreCase) != true ||
            !Guid.TryParseExact(info.Name, "N", out Guid id)) return (path, 1);
        var installation = info.Parent.Parent?.FullName ?? throw new InvalidDataException("Missing installation root");
        var catalog = new CompanyCatalog(installation);
        var active = catalog.Get(id);
        // The catalog's recorded root must equal the given path, ignoring case, or the folder is
        // rejected.
        if (!catalog.Root(active).Equals(path, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Company root mismatch");
        return (catalog.InstallationRoot, active.Slot);
    }
}
