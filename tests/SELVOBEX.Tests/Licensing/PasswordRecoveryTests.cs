/*
 * Tests offline password recovery with PasswordRecoveryCodec and PasswordRecoveryService over the
 * ShopFixture database, where the owner signs in with the fixture password. Replies are issued
 * with a key made per test, so a service built without a key refuses them, while one given the
 * matching public key accepts them.
 */
using System.Security.Cryptography;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Authentication;
using SELVOBEX.POS.Licensing.Security;
using SELVOBEX.POS.Persistence;
using SELVOBEX.POS.Persistence.Services;
using SELVOBEX.Tests.Jobs;
using static SELVOBEX.POS.Licensing.Security.PasswordRecoveryCodec;
using PublicKey = SELVOBEX.POS.Licensing.PublicKey;

namespace SELVOBEX.Tests.Licensing;

/// <summary>Offline password recovery: a request code from the device, a signed reply; replies are signed with a key the test makes.</summary>
public class PasswordRecoveryTests(ShopFixture shop) : IClassFixture<ShopFixture>, IDisposable
{
    private const string Device = "D2-TEST";
    private readonly RSA _rsa = RSA.Create(2048);
    /// <summary>
    /// Encodes the request and signs the reply with the test key as of the given time.
    /// </summary>
    private string Reply(PasswordRecoveryRequest request, DateTime now) => Issue(EncodeRequest(request), _rsa.ExportPkcs8PrivateKeyPem(), now);

    public void Dispose() => _rsa.Dispose();

    [Fact]
    public void A_request_code_round_trips_and_a_reply_holds_only_for_its_request_device_key_and_time()
    {
        var now = DateTime.UtcNow;
        var request = NewRequest(Guid.NewGuid(), " owner ", Device, now);
        var (reply, key) = (Reply(request, now), _rsa.ExportSubjectPublicKeyInfoPem());
        // The user name is stored trimmed, and a request code is refused two hours after it was
        // made.
        Assert.Equal((request, "owner"), (ReadRequest(EncodeRequest(request), now), request.UserName));
        Assert.Throws<ArgumentException>(() => ReadRequest(EncodeRequest(request), now.AddHours(2)));
        Assert.Throws<ArgumentException>(() => ReadRequest("SELVOBEX-RESET-REQUEST2.e30", now));
        // Text and spaces around the reply are ignored when it is read.
        Verify("scanned: " + reply + " ", request, Device, key, now);
        Assert.Throws<InvalidOperationException>(() => Verify(reply, request, Device, PublicKey.Trusted, now));
        Assert.Throws<InvalidOperationException>(() => Verify(reply, request, "D2-OTHER", key, now));
        // A new request for the same user, device and time is a different request, so the first
        // reply does not verify for it; the reply also fails 16 minutes later.
        Assert.Throws<InvalidOperationException>(() => Verify(reply, NewRequest(request.UserId, "owner", Device, now), Device, key, now));
        Assert.Throws<InvalidOperationException>(() => Verify(reply, request, Device, key, now.AddMinutes(16)));
    }

    [Fact]
    public async Task A_reply_not_signed_by_the_embedded_key_leaves_the_password_and_a_good_reply_is_used_once()
    {
        var now = DateTime.UtcNow;
        PasswordRecoveryService Service(string? key = null) =>
            key is null ? new(shop.Get<PosDbContext>(), shop.Get<IPasswordHasher>()) : new(shop.Get<PosDbContext>(), shop.Get<IPasswordHasher>(), key);
        await Assert.ThrowsAsync<InvalidOperationException>(() => Service().RequestAsync("nobody", Device, now));
        var request = await Service().RequestAsync(ShopFixture.User, Device, now);
        // Without a key the service checks against the embedded one, so this reply is refused and
        // the fixture password still works.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Service().ResetAsync(Reply(request, now), request.UserId, Device, "5678", now));
        Assert.True((await shop.Get<IAuthenticationService>().SignInAsync(ShopFixture.User, ShopFixture.Password)).Succeeded);
        var trusting = Service(_rsa.ExportSubjectPublicKeyInfoPem());
        await trusting.ResetAsync(Reply(request, now), request.UserId, Device, "5678", now);
        // A second reset with the same reply fails even from a new service object, so the reply's
        // use is remembered beyond the service that took it.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Service(_rsa.ExportSubjectPublicKeyInfoPem()).ResetAsync(Reply(request, now), request.UserId, Device, "9999", now));
        Assert.True((await shop.Get<IAuthenticationService>().SignInAsync(ShopFixture.User, "5678")).Succeeded);
    }
}
