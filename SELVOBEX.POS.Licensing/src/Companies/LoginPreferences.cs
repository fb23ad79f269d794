/*
 * Stores the default company for an installation and the last login name for a company as small
 * JSON strings under a "prefs" folder.
 */
using System.Text.Json;

namespace SELVOBEX.POS.Licensing.Companies;

public static class LoginPreferences
{
    public static Guid? DefaultCompany(string installationRoot)
    {
        var raw = Read(Path.Combine(installationRoot, "prefs", "default-company.json"));
        // The result is null when nothing is stored or the text is not an N-format GUID. Writing
        // null stores JSON null, which reads back as null.
        return Guid.TryParseExact(raw, "N", out Guid id) ? id : null;
    }

    public static void SetDefaultCompany(string installationRoot, Guid? companyId) =>
        Write(Path.Combine(installationRoot, "prefs", "default-company.json"), companyId?.ToString("N"));

    public static string? LastUser(string companyRoot) => Read(Path.Combine(companyRoot, "prefs", "last-user.json"));
    public static void RememberUser(string companyRoot, string name)
    {
        // Names must be non-blank, at most 64 characters and free of control characters.
        if (string.IsNullOrWhiteSpace(name) || name.Length > 64 || name.Any(char.IsControl)) throw new ArgumentException("Invalid login name");
        Write(Path.Combine(companyRoot, "prefs", "last-user.json"), name);
    }
    private static string? Read(string file)
    {
        // Missing files, files over 512 bytes, and unreadable or malformed JSON all give null
        // instead of an error.
        try { return File.Exists(file) && new FileInfo(file).Length <= 512 ? JsonSerializer.Deserialize<string>(File.ReadAllText(file)) : null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }
    private static void Write(string file, string? value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // Writes to a unique temporary file and moves it over the target, so a reader never sees a
        // half-written file. The finally step removes the temporary file if the move failed.
        string temp = file + ".new-" + Guid.NewGuid().ToString("N");
        try { File.WriteAllText(temp, JsonSerializer.Serialize(value)); File.Move(temp, file, true); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}
