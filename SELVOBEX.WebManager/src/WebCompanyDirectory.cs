/*
 * Stores per-company web registrations as JSON beside the company metadata and turns them into
 * switch choices. Read returns nothing without a web-enabled device licence, keeps initialized
 * companies whose own licence is valid, matches each registration by Id and Slot, and validates
 * the local or remote URL; unmatched or rejected entries keep a null link.
 */
using SELVOBEX.POS.Licensing.Models;
using System.Text.Json;

namespace SELVOBEX.WebManager;

public static class WebCompanyDirectory
{
    private static string FilePath(string installationRoot) => Path.Combine(new POS.Licensing.Companies.CompanyCatalog(installationRoot).MetadataRoot, "web-directory.json");
    /// <summary>
    /// Writing ".new" and then moving it over the target keeps partial writes off the real path.
    /// </summary>
    public static void Save(string installationRoot, IReadOnlyList<WebCompanyRegistration> rows) { string file = FilePath(installationRoot); Directory.CreateDirectory(Path.GetDirectoryName(file)!); File.WriteAllText(file + ".new", JsonSerializer.Serialize(rows)); File.Move(file + ".new", file, true); }
    public static IReadOnlyList<WebCompanyChoice> Read(string installationRoot, LicenseValidationResult deviceStatus, Guid current, bool remote) {
        if (deviceStatus.Status is not(LicenseStatus.Valid or LicenseStatus.GracePeriod) || !deviceStatus.Has("web")) return [];
        var companies=new POS.Licensing.Companies.CompanyCatalog(installationRoot).Read(); string file=FilePath(installationRoot);
        if (!File.Exists(file)) return [];
        if (new FileInfo(file).Length>128*1024) throw new InvalidDataException("Invalid web company directory");
        // JSON null becomes an empty list; over 50 rows or a repeated Id throws, so each Id
        // matches at most one row.
        var configured=JsonSerializer.Deserialize<List<WebCompanyRegistration>>(File.ReadAllText(file))??[]; if (configured.Count>50||configured.Select(x=>x.Id).Distinct().Count()!=configured.Count) throw new InvalidDataException("Invalid web company directory");
        // Only a bare origin passes (path "/", no user info, query or fragment; remote needs
        // https), then gains "/switch?company=" and the 32-hex-digit Id.
        return companies.Where(x=>x.Initialized && POS.Licensing.Companies.CompanyLicenseService.ForProfile(deviceStatus,x).IsValid).Select(profile=>{var registration=configured.SingleOrDefault(x=>x.Id==profile.Id&&x.Slot==profile.Slot); string? url=remote ? registration?.RemoteUrl : registration?.LocalUrl; if (url is not null && (!Uri.TryCreate(url,UriKind.Absolute,out var u)||u.Scheme is not("http"or"https")||u.UserInfo.Length>0||u.AbsolutePath!="/"||u.Query.Length>0||u.Fragment.Length>0||remote&&u.Scheme!="https")) url=null; return new WebCompanyChoice(profile.Id,registration?.Name??profile.Name,url is null ? null : url.TrimEnd('/')+"/switch?company="+profile.Id.ToString("N"),profile.Id==current);}).ToArray();
    }
}
