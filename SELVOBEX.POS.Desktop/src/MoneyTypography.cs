/*
 * Keeps the chosen typeface for money amounts as a short code mapped to fonts packed in the app.
 * Apply publishes that font as the "Money.Font" application resource and can store the code in
 * ui-font.json. Load reads the stored code at startup without writing it back.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using SELVOBEX.POS.Infrastructure.Delivery;

namespace SELVOBEX.POS.Desktop;

internal static class MoneyTypography
{
    internal static readonly Choice[] Choices =
    [
        new("Tajawal","تجوال","Tajawal"),
        new("Cairo","القاهرة","Cairo"),
        new("Noto","نوتو عربي","Noto Arabic")
    ];
    private static readonly Dictionary<string,FontFamily> Families = new()
    {
        ["Tajawal"] = new FontFamily(new Uri("pack://application:,,,/SELVOBEX;component/"),"./Assets/#SELVOBEX Tajawal UI"),
        ["Cairo"] = new FontFamily(new Uri("pack://application:,,,/SELVOBEX;component/"),"./Assets/#SELVOBEX Cairo UI"),
        ["Noto"] = new FontFamily(new Uri("pack://application:,,,/SELVOBEX;component/"),"./Assets/#SELVOBEX Noto Arabic UI")
    };
    internal static string Selection { get; private set; } = "Tajawal";
    internal static FontFamily Font => Families[Selection];
    /// <summary>
    /// An unknown code gives the current selection's font.
    /// </summary>
    internal static FontFamily For(string? code) => Families.TryGetValue(code!,out var font) ? font : Font;
    internal static void Load()
    {
        // A missing or unreadable file, bad JSON or a JSON null all fall back to Tajawal.
        try { Apply(JsonSerializer.Deserialize<string>(File.ReadAllText(PresentationProfile.AppearanceFile("ui-font.json")))??"Tajawal",false); }
        catch { Apply("Tajawal",false); }
    }
    internal static void Apply(string code,bool save=true)
    {
        // Unknown codes become Tajawal, so Font's dictionary lookup always finds a key.
        Selection=Families.ContainsKey(code)?code:"Tajawal";
        System.Windows.Application.Current.Resources["Money.Font"]=Font;
        if(save) ServiceBackgroundFiles.Atomic(PresentationProfile.AppearanceFile("ui-font.json"),JsonSerializer.SerializeToUtf8Bytes(Selection));
    }
    /// <summary>
    /// Name shows the Arabic or English label through UiLanguage.T.
    /// </summary>
    internal sealed record Choice(string Code,string Arabic,string English){public string Name=>UiLanguage.T(Arabic,English);}
}
