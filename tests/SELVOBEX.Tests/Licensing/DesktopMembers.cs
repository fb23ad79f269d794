/*
 * The desktop's OnlineActivation, ActivationReceiptQueue and AppPaths are compiled into the tests
 * from their own files (SELVOBEX.Tests.csproj); these stand for the WPF members they name: texts in
 * English, the program and Windows versions, and the crash log.
 */
namespace SELVOBEX.POS.Desktop;

static class UiLanguage { internal static string T(string ar, string en) => en; }

static class SupportWindow
{
    internal static string Version => "1.0.0";
    internal static string WindowsVersion => Environment.OSVersion.Version.ToString();
}

static class App { internal static void Log(Exception exception) { } }
