/*
 * Carries password-reset requests between a machine and the publisher. Create builds a request
 * with a random 32-byte nonce and a 15-minute lifetime. EncodeRequest turns it into an unsigned
 * "STSREQ1." code, which ReadRequest parses and time-checks. Issue signs the request with the same
 * publisher key used for licenses, returning "STSR1.<payload>.<signature>". Verify checks that
 * signature and the time window before returning the request.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BrideRio.Licensing;
public record PasswordResetRequest(int Version,string RequestId,string MachineCode,string Epoch,string Username,string Nonce,DateTimeOffset IssuedAt,DateTimeOffset ExpiresAt);
public static class RecoveryCodec{
 /// <summary>
 /// Web-style JSON limited to depth 4. It is shared by encoding, parsing, signing and Fingerprint,
 /// so all of them see the same bytes.
 /// </summary>
 readonly static JsonSerializerOptions Json=new(JsonSerializerDefaults.Web){MaxDepth=4};
 /// <summary>
 /// Prepended to the payload before signing and verifying. Because license signatures cover the
 /// bare payload, a license signature cannot pass as a reset signature, and a reset signature
 /// cannot pass as a license signature.
 /// </summary>
 static readonly byte[] Domain=Encoding.UTF8.GetBytes("STS-RESET-1\n");
 /// <summary>
 /// Epoch and username are not validated here. EncodeRequest's Check rejects bad values.
 /// ToHexString gives the 64 upper-case hex characters that Check requires.
 /// </summary>
 public static PasswordResetRequest Create(string machine,string epoch,string username,DateTimeOffset now)=>new(1,Guid.NewGuid().ToString("N"),LicenseCodec.NormalizeMachine(machine),epoch,username,Convert.ToHexString(RandomNumberGenerator.GetBytes(32)),now,now.AddMinutes(15));
 public static string EncodeRequest(PasswordResetRequest request){Check(request);return "STSREQ1."+Encode(JsonSerializer.SerializeToUtf8Bytes(request,Json));}
 /// <summary>
 /// Checks format and time only, with no signature. Check's ArgumentExceptions propagate as thrown.
 /// </summary>
 public static PasswordResetRequest ReadRequest(string value,DateTimeOffset now){try{var parts=Clean(value).Split('.');if(parts.Length!=2||parts[0]!="STSREQ1")throw new ArgumentException("Destek talep kodunu kontrol edin.");var request=Parse(Decode(parts[1]));CheckTime(request,now);return request;}catch(Exception e) when(e is FormatException or JsonException){throw new ArgumentException("Destek talep kodu okunamadı.");}}
 /// <summary>
 /// The time check uses the signer's clock, so an expired request is never signed.
 /// </summary>
 public static string Issue(PasswordResetRequest request,ECDsa privateKey,DateTimeOffset now){CheckTime(request,now);if(!CryptographicOperations.FixedTimeEquals(privateKey.ExportSubjectPublicKeyInfo(),LicenseCodec.EmbeddedPublicBytes()))throw new ArgumentException("Yayıncı anahtarı bu BrideRio sürümüyle eşleşmiyor.");var payload=JsonSerializer.SerializeToUtf8Bytes(request,Json);var signature=privateKey.SignData(Domain.Concat(payload).ToArray(),HashAlgorithmName.SHA256,DSASignatureFormat.IeeeP1363FixedFieldConcatenation);return "STSR1."+Encode(payload)+"."+Encode(signature);}
 public static PasswordResetRequest Verify(string value,DateTimeOffset now){try{var parts=Clean(value).Split('.');if(parts.Length!=3||parts[0]!="STSR1")throw new ArgumentException("Destek kodu tanınmadı.");var payload=Decode(parts[1]);var signature=Decode(parts[2]);using var ec=ECDsa.Create();ec.ImportFromPem(LicenseCodec.PublicKey.AsSpan());if(signature.Length!=64||!ec.VerifyData(Domain.Concat(payload).ToArray(),signature,HashAlgorithmName.SHA256,DSASignatureFormat.IeeeP1363FixedFieldConcatenation))throw new ArgumentException("Destek kodunun imzası geçersiz.");var request=Parse(payload);CheckTime(request,now);return request;}catch(Exception e) when(e is FormatException or JsonException or CryptographicException){throw new ArgumentException("Destek kodu okunamadı.");}}
 /// <summary>
 /// SHA-256 of the re-serialized request, as 64 hex characters. Equal field values give an equal
 /// digest.
 /// </summary>
 public static string Fingerprint(PasswordResetRequest request)=>Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(request,Json)));
 static PasswordResetRequest Parse(byte[] bytes){var r=JsonSerializer.Deserialize<PasswordResetRequest>(bytes,Json)??throw new ArgumentException("Talep bilgileri okunamadı.");Check(r);return r;}
 /// <summary>
 /// MachineCode must equal its own normalized form. Username must be 3 to 40 lower-case characters.
 /// The lifetime must be positive and at most 15 minutes.
 /// </summary>
 static void Check(PasswordResetRequest r){if(r.Version!=1||!Guid.TryParseExact(r.RequestId,"N",out _)||!Guid.TryParseExact(r.Epoch,"N",out _)||!Regex.IsMatch(r.Username??"","^[a-z0-9._-]{3,40}$")||!Regex.IsMatch(r.Nonce??"","^[A-F0-9]{64}$")||r.MachineCode!=LicenseCodec.NormalizeMachine(r.MachineCode)||r.ExpiresAt<=r.IssuedAt||r.ExpiresAt-r.IssuedAt>TimeSpan.FromMinutes(15))throw new ArgumentException("Destek talebinin bilgileri geçersiz.");}
 /// <summary>
 /// Issued 12:00 and expiring 12:15: now 11:58 passes, 11:57 fails (12:00 &gt; 11:59), and 12:15
 /// fails.
 /// </summary>
 static void CheckTime(PasswordResetRequest r,DateTimeOffset now){Check(r);if(now>=r.ExpiresAt||r.IssuedAt>now.AddMinutes(2))throw new ArgumentException("Destek talebinin süresi dolmuş veya bilgisayar tarihi hatalı. Yeni talep oluşturun.");}
 /// <summary>
 /// Rejects blank input or input over 8000 characters before any regex work. Whitespace is then
 /// removed so codes split across lines are accepted.
 /// </summary>
 static string Clean(string value){if(string.IsNullOrWhiteSpace(value)||value.Length>8000)throw new ArgumentException("Kodu kontrol edin.");return Regex.Replace(value,"\\s","");}
 static string Encode(byte[] value)=>Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');
 /// <summary>
 /// Same unpadded base64url decoding as LicenseCodec. A length of 1 mod 4 still fails in
 /// FromBase64String.
 /// </summary>
 static byte[] Decode(string value){if(!Regex.IsMatch(value,"^[A-Za-z0-9_-]+$"))throw new FormatException();var s=value.Replace('-', '+').Replace('_', '/');return Convert.FromBase64String(s+new string('=',(4-s.Length%4)%4));}
}
