/*
 * Builds a local certificate authority, signs web server certificates with it, checks a server
 * certificate against that authority and the saved host names, and gives SHA-256 fingerprints. The
 * LAN server certificate needs an authority that still holds its private key, and its validity
 * ends no later than the authority's. The central certificate creates its own short-lived
 * authority and uses it to sign just that one certificate.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using SELVOBEX.POS.Application.Settings;

namespace SELVOBEX.WebManager;

public static class WebCertificateFactory
{
    /// <summary>
    /// Makes a self-signed 3072-bit RSA root valid for five years. A path length of 0 limits it to
    /// signing end-entity certificates, not further authorities.
    /// </summary>
    public static X509Certificate2 CreateAuthority(DateTimeOffset now)
    {
        using var key = RSA.Create(3072);
        var request = new CertificateRequest(
            "CN=SELVOBEX POS Root CA, O=SELVOBEX POS, OU=Local Trust",
            key,
            HashAlgorithmName.SHA256,
            RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(
            certificateAuthority: true,
            hasPathLengthConstraint: true,
            pathLengthConstraint: 0,
            critical: true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign,
            critical: true));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        // Starting validity five minutes early lets a client whose clock runs slightly behind
        // still accept it.
        return request.CreateSelfSigned(now.AddMinutes(-5), now.AddYears(5));
    }

    public static X509Certificate2 IssueServer(
        X509Certificate2 authority,
        WebManagerOptions options,
        DateTimeOffset now)
    {
        options.Validate();
        // Refuses when LAN mode is off, when the authority cannot sign because it has no private
        // key, or when the authority expires within a day.
        if (!options.Lan || !authority.HasPrivateKey || authority.NotAfter.ToUniversalTime() <= now.UtcDateTime.AddDays(1))
            throw new InvalidOperationException("شهادة الثقة غير صالحة للإصدار / Invalid local authority");
        using var key = RSA.Create(2048);
        var request = new CertificateRequest(
            "CN=SELVOBEX Web Manager",
            key,
            HashAlgorithmName.SHA256,
            RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
        // This is the TLS server authentication purpose, which ValidateServer also demands of the
        // chain.
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            [new Oid("1.3.6.1.5.5.7.3.1")],
            critical: true));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        // Links this certificate to the authority's key identifier so chain building can find its
        // issuer.
        request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension
            .CreateFromCertificate(authority, true, false));

        var sans = new SubjectAlternativeNameBuilder();
        sans.AddDnsName("localhost");
        sans.AddIpAddress(IPAddress.Loopback);
        if (!string.IsNullOrWhiteSpace(Environment.MachineName))
            sans.AddDnsName(Environment.MachineName);
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up) continue;
                foreach (var address in nic.GetIPProperties().UnicastAddresses)
                    if (address.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork &&
                        !IPAddress.IsLoopback(address.Address))
                        sans.AddIpAddress(address.Address);
            }
        }
        catch
        {
            // Static operator choices below still produce a valid certificate.
        }

        // Host name and remote host are compared without regard to case, so a repeated entry is
        // added once; IP literals go in as address entries, everything else as DNS names.
        foreach (var choice in new[] { options.HostName, options.RemoteHost }
            .Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (IPAddress.TryParse(choice, out var address)) sans.AddIpAddress(address);
            else sans.AddDnsName(choice!);
        }
        request.CertificateExtensions.Add(sans.Build());

        // 16 random bytes form the serial. Clearing the top bit keeps it positive as a DER
        // integer, and setting the low bit makes sure it is never zero.
        var serial = RandomNumberGenerator.GetBytes(16);
        serial[0] &= 0x7F;
        serial[^1] |= 0x01;
        // The validity is capped at the authority's expiry; for example, an authority with 100
        // days left gives a server certificate valid for 100 days, not 365.
        var notAfter = now.AddDays(365);
        if (notAfter.UtcDateTime > authority.NotAfter.ToUniversalTime())
            notAfter = new DateTimeOffset(authority.NotAfter.ToUniversalTime());
        using var certificate = request.Create(
            authority, now.AddMinutes(-2), notAfter, serial);
        // The certificate from Create carries no private key, so the key is attached here before
        // it is returned.
        return certificate.CopyWithPrivateKey(key);
    }

    /// <summary>
    /// Signs a certificate for a key the caller supplies, using a new authority that is disposed on
    /// return, so nothing else is issued under that authority. The certificate is valid until that
    /// authority's five-year expiry. Blank names are dropped, names are deduplicated without regard
    /// to case, and addresses by equality.
    /// </summary>
    public static X509Certificate2 IssueCentral(
        RSA key,
        IEnumerable<string> dnsNames,
        IEnumerable<IPAddress> addresses,
        DateTimeOffset now)
    {
        using var authority = CreateAuthority(now);
        var request = new CertificateRequest(
            "CN=SELVOBEX Web Manager",
            key,
            HashAlgorithmName.SHA256,
            RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            [new Oid("1.3.6.1.5.5.7.3.1")], critical: true));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension
            .CreateFromCertificate(authority, true, false));
        var sans = new SubjectAlternativeNameBuilder();
        foreach (var name in dnsNames.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase))
            sans.AddDnsName(name);
        foreach (var address in addresses.Distinct()) sans.AddIpAddress(address);
        request.CertificateExtensions.Add(sans.Build());
        var serial = RandomNumberGenerator.GetBytes(16);
        serial[0] &= 0x7F;
        serial[^1] |= 0x01;
        using var issued = request.Create(
            authority, now.AddMinutes(-2),
            new DateTimeOffset(authority.NotAfter.ToUniversalTime()), serial);
        return issued.CopyWithPrivateKey(key);
    }

    /// <summary>
    /// Throws unless the certificate has its private key and matches the saved host name, and the
    /// remote host when one is set. Wildcard names are not accepted, while a match on the common
    /// name is. The chain must then build to this authority alone, without revocation checks, and
    /// must allow server authentication.
    /// </summary>
    public static void ValidateServer(
        X509Certificate2 server,
        X509Certificate2 authority,
        WebManagerOptions options)
    {
        options.Validate();
        if (!server.HasPrivateKey ||
            !server.MatchesHostname(options.HostName, false, true) ||
            (options.RemoteHost is not null && !server.MatchesHostname(options.RemoteHost, false, true)))
        {
            throw new InvalidOperationException("أعد إصدار شهادة الاتصال لتشمل العناوين المحفوظة / Certificate host mismatch");
        }
        using var chain = new X509Chain { ChainPolicy =
        {
            TrustMode = X509ChainTrustMode.CustomRootTrust,
            RevocationMode = X509RevocationMode.NoCheck,
        }};
        chain.ChainPolicy.CustomTrustStore.Add(authority);
        chain.ChainPolicy.ApplicationPolicy.Add(new Oid("1.3.6.1.5.5.7.3.1"));
        // Build fails on an expired certificate, a different issuer or a missing
        // server-authentication purpose.
        if (!chain.Build(server))
            throw new InvalidOperationException("شهادة الاتصال منتهية أو سلسلة الثقة غير صالحة / Invalid certificate chain");
    }

    /// <summary>
    /// Uppercase hex of the SHA-256 hash of the certificate's encoded form.
    /// </summary>
    public static string Fingerprint(X509Certificate2 certificate) =>
        certificate.GetCertHashString(HashAlgorithmName.SHA256);
}
