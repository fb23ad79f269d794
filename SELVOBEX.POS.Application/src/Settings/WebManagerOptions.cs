using System.Text.RegularExpressions;

namespace SELVOBEX.POS.Application.Settings;

/// <summary>General→Web server settings. Every option defaults to off.</summary>
public sealed record WebManagerOptions(bool Enabled = false, int Port = 5784, bool Lan = false, string? HostName = null, string? CertificateThumbprint = null, bool StartWithWindows = false, bool ManagedCertificate = false, bool RemoteEnabled = false, string? RemoteAddress = null, bool IndependentHost = false)
{
    /// <summary>The setting table key.</summary>
    public const string SettingKey = "Web.Configuration";

    /// <summary>Throws an <see cref="ArgumentException"/> when the options are inconsistent.</summary>
    public void Validate()
    {
        // The port must be from 1024 to 65535. For example, 80 fails here, and 65535 passes this
        // check.
        if (Port < 1024 || Port > ushort.MaxValue)
        {
            throw new ArgumentException("منفذ الويب يجب أن يكون بين1024و65535. / Web port must be between1024and65535.");
        }
        // With LAN on, the next port up must also exist, so the highest LAN port is 65534.
        if (Lan && Port == ushort.MaxValue)
        {
            throw new ArgumentException("الوصول الشبكي يحتاج منفذًا لا يتجاوز65534 لحجز منفذ المساعدة التالي. / LAN port must not exceed65534 to reserve the next helper port.");
        }
        // HostName becomes the host in LocalUrl when LAN is on. A null name, a wildcard, a
        // trailing dot, or text with a port or path fails here.
        if (Lan && !ValidHost(HostName))
        {
            throw new ArgumentException("اكتب اسم الجهاز أوIPv4 الموافق للشهادة دون مسار أو منفذ. / Enter the certificate host name or IPv4 address only.");
        }
        // A null thumbprint is checked as empty, so it fails. Only exactly 40 or 64 hex characters
        // pass. The check is skipped when ManagedCertificate is set.
        if (Lan && !ManagedCertificate && !Regex.IsMatch(CertificateThumbprint ?? string.Empty, "\\A(?:[a-fA-F0-9]{40}|[a-fA-F0-9]{64})\\z"))
        {
            throw new ArgumentException("الوصول الشبكي يحتاج شهادةHTTPS موثوقة ببصمة صالحة. / LAN requires a trusted HTTPS certificate thumbprint.");
        }
        if (RemoteEnabled && (!Lan || !TryRemote(RemoteAddress, out _)))
        {
            throw new ArgumentException("الوصول البعيد يحتاجHTTPS شبكيًا وعنوانDDNS بصيغة https://name.example:port دون مسار أو بيانات دخول. / Remote access requires HTTPS LAN and a DDNS HTTPS origin.");
        }
        // This needs a managed certificate only when LAN is on. Without LAN, IndependentHost has
        // no requirement.
        if (IndependentHost && Lan && !ManagedCertificate)
        {
            throw new ArgumentException("الهوست المستقل يحتاج شهادةSMCO المُدارة؛ أنشئها أولًا. / Independent HTTPS requires an SELVOBEX-managed certificate.");
        }
    }
    /// <summary>Absolute local server origin.</summary>
    public string LocalUrl => $"{(Lan ? "https" : "http")}://{(Lan ? HostName : "localhost")}:{Port}";
    /// <summary>Origin shown only when remote access works; path-bearing text is not treated as a working address.</summary>
    public string? RemoteUrl { get { return RemoteEnabled && TryRemote(RemoteAddress, out var u) ? u!.GetLeftPart(UriPartial.Authority) : null; } }

    /// <summary>Remote DDNS host name, when remote access works.</summary>
    public string? RemoteHost { get { return RemoteEnabled && TryRemote(RemoteAddress, out var u) ? u!.DnsSafeHost : null; } }

    /// <summary>No wildcard names, userinfo, port, or path: a DNS name or IPv4 address only.</summary>
    public static bool ValidHost(string? host) => host is not null && host.Length <= 253 && Uri.CheckHostName(host) is UriHostNameType.Dns or UriHostNameType.IPv4 && !host.Contains('*') && !host.EndsWith('.') && Regex.IsMatch(host, "\\A[a-zA-Z0-9](?:[a-zA-Z0-9.-]*[a-zA-Z0-9])?\\z");

    /// <summary>Remote origins are HTTPS DNS endpoints only. They cannot carry paths, credentials, queries, fragments, or point at loopback.</summary>
    public static bool TryRemote(string? address, out Uri? url) => Uri.TryCreate(address, UriKind.Absolute, out url) && url.Scheme == Uri.UriSchemeHttps && url.UserInfo.Length == 0 && url.AbsolutePath == "/" && url.Query.Length == 0 && url.Fragment.Length == 0 && url.Port is >= 1 and <= ushort.MaxValue && Uri.CheckHostName(url.DnsSafeHost) == UriHostNameType.Dns && url.DnsSafeHost.Contains('.') && ValidHost(url.DnsSafeHost) && !url.IsLoopback;
}
