/*
 * Exercises the licensing codecs directly, with no server: licence key parsing and restriction
 * checks, reset request encoding and expiry, and update notice parsing. Every refusal is an
 * ArgumentException whose message is asserted. Signatures made with the publisher key are not
 * available, so signed paths are checked only by their refusals: all-zero signatures and a foreign
 * key.
 */
using System.Security.Cryptography;
using System.Text.Json;
using BrideRio.Licensing;

/// <summary>
/// The licensing library: licence keys, password-reset requests and update notices.
/// </summary>
public class LicensingTests
{
    /// <summary>
    /// Thirty-two upper-case hex digits, the machine code format NormalizeMachine accepts.
    /// </summary>
    const string Machine = "0123456789ABCDEF0123456789ABCDEF";
    /// <summary>
    /// A fixed clock, so the expiry and clock-tolerance edges below fall on exact ticks.
    /// </summary>
    static readonly DateTimeOffset Now = new(2026, 12, 14, 12, 0, 0, TimeSpan.Zero);
    static LicenseClaims Claims(int maxUsers = 5, DateTimeOffset? expires = null) => new(1, Guid.NewGuid().ToString(), "Test Servis", Machine, Now, expires, maxUsers);
    /// <summary>
    /// Web defaults give camelCase names, then base64url with no padding, the payload form the
    /// codecs decode.
    /// </summary>
    static string Encode(object value) => ServerTests.Base64Url(JsonSerializer.SerializeToUtf8Bytes(value, JsonSerializerOptions.Web));
    static string Refusal(Action call) => Assert.Throws<ArgumentException>(call).Message;

    [Fact]
    public void Licence_keys_machine_codes_claims_verify_restriction_and_issue()
    {
        Assert.Equal("0123-4567-89AB-CDEF-0123-4567-89AB-CDEF", LicenseCodec.DisplayMachine(Machine.ToLowerInvariant()));
        // Dashes and spaces are dropped and letters upper-cased before the 32-digit check.
        Assert.Equal(Machine, LicenseCodec.NormalizeMachine("0123-4567 89ab-CDEF-0123-4567-89AB-CDEF"));
        LicenseCodec.CheckClaims(Claims());
        // Null means the licence may be used; otherwise the refusal text is returned, not thrown.
        Assert.Null(LicenseCodec.Restriction(Claims(), Machine, Now, 5));
        Assert.StartsWith("Lisans imzası geçersiz.", Refusal(() => LicenseCodec.Verify("STS1." + Encode(Claims()) + "." + ServerTests.Base64Url(new byte[64]))));
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // Issuing with a key that does not match the embedded public key is refused before
        // anything is signed.
        Assert.Equal("Yayıncı anahtarı bu BrideRio sürümüyle eşleşmiyor.", Refusal(() => LicenseCodec.Issue(Claims(), other)));
    }

    [Fact]
    public void Licence_refusals_of_machine_claims_and_key_shape()
    {
        // The code is 32 long but 'G' is not hex.
        Assert.StartsWith("Ana bilgisayar kodu 32 haneli olmalı.", Refusal(() => LicenseCodec.NormalizeMachine(Machine[..31] + "G")));
        Assert.Equal("Lisans bilgileri geçerli değil.", Refusal(() => LicenseCodec.CheckClaims(Claims(maxUsers: -1))));
        // An expiry equal to the issue time is refused as an empty validity period.
        Assert.Equal("Lisans bilgileri geçerli değil.", Refusal(() => LicenseCodec.CheckClaims(Claims(expires: Now))));
        Assert.Equal("Lisans anahtarını kontrol edin.", Refusal(() => LicenseCodec.Verify(" ")));
        Assert.Equal("BrideRio lisans anahtarı tanınmadı.", Refusal(() => LicenseCodec.Verify("STS2.abc.def")));
        // '+' is outside the base64url alphabet, so decoding fails and the reading message is
        // used.
        Assert.Equal("Lisans anahtarı okunamadı.", Refusal(() => LicenseCodec.Verify("STS1.a+b.cd")));
        // A 63-byte signature gets the same answer as a wrong one.
        Assert.StartsWith("Lisans imzası geçersiz.", Refusal(() => LicenseCodec.Verify("STS1." + Encode(Claims()) + "." + ServerTests.Base64Url(new byte[63]))));
    }

    [Fact]
    public void Licence_restriction_branches()
    {
        Assert.Equal("Bu lisans başka bir ana bilgisayara ait.", LicenseCodec.Restriction(Claims(), new string('F', 32), Now, 1));
        Assert.Null(LicenseCodec.Restriction(Claims(), Machine, Now.AddMinutes(-10), 1));
        // A clock up to ten minutes behind the issue time is tolerated; one tick more is refused.
        Assert.StartsWith("Bilgisayar tarihi", LicenseCodec.Restriction(Claims(), Machine, Now.AddMinutes(-10).AddTicks(-1), 1));
        Assert.Null(LicenseCodec.Restriction(Claims(expires: Now.AddDays(1)), Machine, Now.AddDays(1).AddTicks(-1), 1));
        // Expiry is exclusive: one tick before it is valid, the expiry instant itself is not.
        Assert.Equal("Lisansın kullanım süresi dolmuş.", LicenseCodec.Restriction(Claims(expires: Now.AddDays(1)), Machine, Now.AddDays(1), 1));
        Assert.StartsWith("Aktif kullanıcı sayısı", LicenseCodec.Restriction(Claims(maxUsers: 5), Machine, Now, 6));
        // A maximum of 0 puts no limit on active users.
        Assert.Null(LicenseCodec.Restriction(Claims(maxUsers: 0), Machine, Now, 10000));
    }

    [Fact]
    public void Reset_requests_round_trip_fingerprint_verify_and_issue()
    {
        var request = RecoveryCodec.Create(Machine, Guid.NewGuid().ToString("N"), "admin", Now);
        // Reading one minute later still yields an equal record, and below, the same fingerprint.
        var read = RecoveryCodec.ReadRequest(RecoveryCodec.EncodeRequest(request), Now.AddMinutes(1));
        Assert.Equal(request, read);
        Assert.Equal(RecoveryCodec.Fingerprint(request), RecoveryCodec.Fingerprint(read));
        Assert.Equal("Destek kodunun imzası geçersiz.", Refusal(() => RecoveryCodec.Verify("STSR1." + Encode(request) + "." + ServerTests.Base64Url(new byte[64]), Now)));
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        Assert.Equal("Yayıncı anahtarı bu BrideRio sürümüyle eşleşmiyor.", Refusal(() => RecoveryCodec.Issue(request, other, Now)));
    }

    [Fact]
    public void Reset_request_refusals_of_time_shape_and_fields()
    {
        var request = RecoveryCodec.Create(Machine, Guid.NewGuid().ToString("N"), "admin", Now);
        var code = RecoveryCodec.EncodeRequest(request);
        Assert.StartsWith("Destek talebinin süresi dolmuş", Refusal(() => RecoveryCodec.ReadRequest(code, request.ExpiresAt)));
        // Requests are accepted from two minutes before their creation; one tick earlier counts as
        // expired.
        Assert.StartsWith("Destek talebinin süresi dolmuş", Refusal(() => RecoveryCodec.ReadRequest(code, Now.AddMinutes(-2).AddTicks(-1))));
        // The encoded request starts with the 8-character "STSREQ1.", so this swaps in another
        // prefix.
        Assert.Equal("Destek talep kodunu kontrol edin.", Refusal(() => RecoveryCodec.ReadRequest("STSR1." + code[8..], Now)));
        Assert.Equal("Destek talep kodu okunamadı.", Refusal(() => RecoveryCodec.ReadRequest(code + "!", Now)));
        // An upper-case username is refused, so stored usernames must already be lower case.
        Assert.Equal("Destek talebinin bilgileri geçersiz.", Refusal(() => RecoveryCodec.ReadRequest("STSREQ1." + Encode(request with { Username = "Admin" }), Now)));
        // A 16-minute lifetime is longer than the codec allows.
        Assert.Equal("Destek talebinin bilgileri geçersiz.", Refusal(() => RecoveryCodec.ReadRequest("STSREQ1." + Encode(request with { ExpiresAt = Now.AddMinutes(16) }), Now)));
    }

    [Fact]
    public void Update_notices_https_address_verify_and_version()
    {
        Assert.Equal("guncelleme.example", UpdateCodec.HttpsUri("https://guncelleme.example/surum").Host);
        var message = Refusal(() => UpdateCodec.HttpsUri("http://guncelleme.example/surum"));
        // Plain http and a relative address get the same refusal.
        Assert.Equal(message, Refusal(() => UpdateCodec.HttpsUri("guncelleme.example/surum")));
        var release = Encode(new UpdateRelease("0.9.0", "https://guncelleme.example/a.zip", ""));
        // A well-formed payload with a zero signature fails at the signature check, before any
        // JSON is read.
        Assert.Equal("Güncelleme bildiriminin imzası geçersiz.", Refusal(() => UpdateCodec.Verify("STSU1." + release + "." + ServerTests.Base64Url(new byte[64]))));
        // The licence prefix is not accepted for update notices.
        Assert.Equal("BrideRio güncelleme bildirimi tanınmadı.", Refusal(() => UpdateCodec.Verify("STS1." + release + ".abc")));
        // '=' fails Decode's alphabet check, and the FormatException becomes the generic reading
        // message.
        Assert.Equal("Güncelleme bildirimi okunamadı.", Refusal(() => UpdateCodec.Verify("STSU1." + release + ".a=b")));
        Assert.True(UpdateCodec.IsNewer(new UpdateRelease("0.8.1", "", "")));
        // The running version is 0.8.0, so only a strictly higher version counts as newer. The
        // empty addresses are never checked by IsNewer.
        Assert.False(UpdateCodec.IsNewer(new UpdateRelease("0.8.0", "", "")));
    }
}
