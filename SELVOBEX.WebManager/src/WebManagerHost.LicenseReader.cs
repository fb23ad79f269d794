/*
 * Wraps a delegate returning the current licence validation result as a read-only ILicenseService
 * that reports status and device identifier but always throws on activation.
 */
using SELVOBEX.POS.Licensing.Services;
using SELVOBEX.POS.Licensing.Models;


namespace SELVOBEX.WebManager
{
    public sealed partial class WebManagerHost : IAsyncDisposable
    {
        private sealed class WebLicenseReader(Func<LicenseValidationResult> status) : ILicenseService
        {
            /// <summary>
            /// Re-invokes the delegate on every read, so the value follows the latest status; no
            /// licence gives an empty string.
            /// </summary>
            public string DeviceId => status().License?.DeviceId ?? "";

            public LicenseValidationResult GetStatus() => status();

            public LicenseValidationResult Activate(string code)
                => throw new NotSupportedException("Activation is managed on the cashier device");
        }
    }
}
