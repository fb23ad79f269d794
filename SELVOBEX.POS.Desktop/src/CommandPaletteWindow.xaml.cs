using System.Windows;

namespace SELVOBEX.POS.Desktop;

/// <summary>One command in the command palette search.</summary>
internal sealed record PaletteItem(string Group, string Icon, string Title, string Detail, Action Run, string Keywords = "");
