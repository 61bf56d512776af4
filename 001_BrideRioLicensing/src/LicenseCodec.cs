/*
 * Issues and checks signed license keys bound to one 32-hex-digit machine code. Issue trims and
 * normalizes the claims, validates them, makes sure the private key matches the public key
 * embedded in the assembly, then signs the web-style JSON with ECDSA/SHA-256 and returns
 * "STS1.<payload>.<signature>" in unpadded base64url. Verify reverses these steps and validates
 * the claims again. Restriction then tests the verified claims against the current machine, clock
 * and user count.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BrideRio.Licensing;
public record LicenseClaims(int Version,string LicenseId,string Company,string MachineCode,DateTimeOffset IssuedAt,DateTimeOffset? ExpiresAt,int MaxUsers);
public static class LicenseCodec{
 /// <summary>
 /// Web defaults write camelCase names and read them case-insensitively. MaxDepth 8 limits how deep
 /// the JSON can nest.
 /// </summary>
 static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web){MaxDepth=8};
 static string ReadPublicKey(){using var s=typeof(LicenseCodec).Assembly.GetManifestResourceStream("BrideRio.Licensing.PublicKey.pem")!;using var r=new StreamReader(s);return r.ReadToEnd();}
 /// <summary>
 /// Read once, on first use of the class. If the resource is missing, the null stream makes type
 /// initialization throw.
 /// </summary>
 public static string PublicKey{get;}=ReadPublicKey();
 /// <summary>
 /// Null is treated as empty and so throws. Spaces and hyphens are removed and letters upper-cased
 /// first, so "ab12-…" in any case or grouping is accepted if exactly 32 hex digits remain.
 /// </summary>
 public static string NormalizeMachine(string? value){var s=Regex.Replace(value??"","[\\s-]","").ToUpperInvariant();if(!Regex.IsMatch(s,"^[A-F0-9]{32}$"))throw new ArgumentException("Ana bilgisayar kodu 32 haneli olmalı. Programın lisans ekranından kopyalayın.");return s;}
 /// <summary>
 /// Splits the normalized code into eight groups of four joined by hyphens, e.g. "0123-4567-…".
 /// Each group normalizes the input again, so invalid input throws.
 /// </summary>
 public static string DisplayMachine(string value)=>string.Join('-',Enumerable.Range(0,8).Select(i=>NormalizeMachine(value).Substring(i*4,4)));
 /// <summary>
 /// The machine code only has to be normalizable here, not already normalized. Its check comes last
 /// and throws its own message.
 /// </summary>
 public static void CheckClaims(LicenseClaims c){if(c.Version!=1||!Guid.TryParse(c.LicenseId,out _)||string.IsNullOrWhiteSpace(c.Company)||c.Company.Length>160||c.Company.Any(char.IsControl)||c.MaxUsers<0||c.MaxUsers>10000||c.IssuedAt.Year<2020||(c.ExpiresAt is {} expiry&&expiry<=c.IssuedAt))throw new ArgumentException("Lisans bilgileri geçerli değil.");NormalizeMachine(c.MachineCode);}
 /// <summary>
 /// Canonicalizing before signing stores the normalized machine code in the signed payload. The key
 /// comparison refuses any key whose signature Verify would reject.
 /// </summary>
 public static string Issue(LicenseClaims claims,ECDsa privateKey){claims=claims with{Company=claims.Company.Trim(),MachineCode=NormalizeMachine(claims.MachineCode)};CheckClaims(claims);if(!CryptographicOperations.FixedTimeEquals(privateKey.ExportSubjectPublicKeyInfo(),EmbeddedPublicBytes()))throw new ArgumentException("Yayıncı anahtarı bu BrideRio sürümüyle eşleşmiyor.");var payload=JsonSerializer.SerializeToUtf8Bytes(claims,Json);var signature=privateKey.SignData(payload,HashAlgorithmName.SHA256,DSASignatureFormat.IeeeP1363FixedFieldConcatenation);return "STS1."+Encode(payload)+"."+Encode(signature);}
 /// <summary>
 /// Whitespace is stripped so keys wrapped across lines still parse. A 64-byte fixed-field
 /// signature is required. The catch turns decoding, JSON and crypto failures into
 /// ArgumentException, while ArgumentExceptions thrown inside pass through unchanged.
 /// </summary>
 public static LicenseClaims Verify(string key){if(string.IsNullOrWhiteSpace(key)||key.Length>12000)throw new ArgumentException("Lisans anahtarını kontrol edin.");var parts=Regex.Replace(key,"\\s","").Split('.');if(parts.Length!=3||parts[0]!="STS1")throw new ArgumentException("BrideRio lisans anahtarı tanınmadı.");try{var payload=Decode(parts[1]);var signature=Decode(parts[2]);using var ec=ECDsa.Create();ec.ImportFromPem(PublicKey.AsSpan());if(signature.Length!=64||!ec.VerifyData(payload,signature,HashAlgorithmName.SHA256,DSASignatureFormat.IeeeP1363FixedFieldConcatenation))throw new ArgumentException("Lisans imzası geçersiz. Anahtar değiştirilmiş veya başka yayıncıya ait.");var claims=JsonSerializer.Deserialize<LicenseClaims>(payload,Json)??throw new ArgumentException("Lisans bilgileri okunamadı.");CheckClaims(claims);return claims;}catch(Exception e) when(e is FormatException or JsonException or CryptographicException){throw new ArgumentException("Lisans anahtarı okunamadı.");}}
 /// <summary>
 /// Returns null when usable, otherwise a message. Issue times up to 10 minutes ahead of now are
 /// tolerated. now equal to expiry counts as expired. MaxUsers 0 means no limit; with MaxUsers 5,
 /// five users pass and six fail.
 /// </summary>
 public static string? Restriction(LicenseClaims c,string machine,DateTimeOffset now,int activeUsers){if(NormalizeMachine(c.MachineCode)!=NormalizeMachine(machine))return"Bu lisans başka bir ana bilgisayara ait.";if(c.IssuedAt>now.AddMinutes(10))return"Bilgisayar tarihi lisansın düzenlenme tarihinden önce. Tarihi kontrol edin.";if(c.ExpiresAt is {} expiry&&now>=expiry)return"Lisansın kullanım süresi dolmuş.";if(c.MaxUsers>0&&activeUsers>c.MaxUsers)return"Aktif kullanıcı sayısı lisans sınırını aşıyor. Kullanıcıları azaltın veya lisansı yenileyin.";return null;}
 /// <summary>
 /// Round-trips the PEM into SubjectPublicKeyInfo DER so it can be compared byte-for-byte with a
 /// private key's exported public part.
 /// </summary>
 public static byte[] EmbeddedPublicBytes(){using var ec=ECDsa.Create();ec.ImportFromPem(PublicKey.AsSpan());return ec.ExportSubjectPublicKeyInfo();}
 static string Encode(byte[] bytes)=>Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
 /// <summary>
 /// Restores padding, e.g. a 6-character value gets (4-2)%4 = 2 "=", and an 8-character value gets
 /// none.
 /// </summary>
 static byte[] Decode(string value){if(!Regex.IsMatch(value,"^[A-Za-z0-9_-]+$"))throw new FormatException();var s=value.Replace('-', '+').Replace('_', '/');return Convert.FromBase64String(s+new string('=',(4-s.Length%4)%4));}
}
