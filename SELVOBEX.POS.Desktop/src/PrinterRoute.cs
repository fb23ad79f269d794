/*
 * Declares one printer routing record; the eight leading fields must always be supplied, while the
 * rest carry defaults, so shorter constructor calls still yield a complete route.
 */
using System.Text.Json;
using System.Text.Encodings;
using Microsoft.Extensions.DependencyInjection;
using SELVOBEX.POS.Persistence;

namespace SELVOBEX.POS.Desktop;

/// <summary>
/// Layout defaults to the text of an empty JSON object, and Port becomes 9100 whenever a caller
/// omits it, even under the windows connection.
/// </summary>
internal sealed record PrinterRoute(
    string Role,
    string Printer,
    string Language,
    string Paper,
    string Template,
    bool Enabled,
    int Copies,
    List<Guid> Categories,
    string Connection = "windows",
    string Address = "",
    int Port = 9100,
    string Profile = "GENERIC",
    string CutMode = "DEFAULT",
    bool OpenDrawer = false,
    int DrawerPin = 0,
    string Layout = "{}",
    string Id = "",
    string Name = "");
