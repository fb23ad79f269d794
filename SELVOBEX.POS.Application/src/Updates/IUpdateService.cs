/*
 * Checks for updates either from a manifest URI or by channel with an optional device id. It then
 * downloads one update into a directory, reporting progress and returning a string.
 */
namespace SELVOBEX.POS.Application.Updates;

public interface IUpdateService
{
    Task<UpdateInfo> CheckAsync(Uri manifestUri, CancellationToken cancellationToken = default);
    Task<UpdateInfo> CheckSiteAsync(string channel,
        string? deviceId,
        CancellationToken cancellationToken = default);
    Task<string> DownloadAsync(UpdateInfo update, string destinationDirectory,
        IProgress<double>? progress = null, CancellationToken cancellationToken = default);
}
