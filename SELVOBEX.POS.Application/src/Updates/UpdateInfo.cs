/*
 * One update-check result, whose channel defaults to stable when omitted.
 */
namespace SELVOBEX.POS.Application.Updates;

public sealed record UpdateInfo(bool IsAvailable, string CurrentVersion, string LatestVersion, string ReleaseNotes, string InstallerUrl, string Sha256, string Channel = "stable");
