using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BrideRio.Licensing;
public record UpdateRelease(string Version,string DownloadUrl,string Notes);
public static class UpdateCodec{
 static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web){MaxDepth=4};
 /// <summary>
 /// Prefixed to notice payloads before signing, as RecoveryCodec does for resets, so a licence or
 /// reset signature can never verify as an update notice.
 /// </summary>
 static readonly byte[] Domain=Encoding.UTF8.GetBytes("STS-UPDATE-1\n");
 /// <summary>
 /// The running version, the one /api/health and UpdateManager.Status report.
 /// </summary>
 static readonly Version Current=new(0,8,0);
 public static Uri HttpsUri(string url){if(!Uri.TryCreate(url,UriKind.Absolute,out var uri)||uri.Scheme!=Uri.UriSchemeHttps)throw new ArgumentException("Güncelleme adresi https:// ile başlayan tam bir adres olmalı.");return uri;}
 /// <summary>
 /// A notice is "STSU1.payload.signature". The signature is checked before the payload is parsed
 /// as JSON, and only 64-byte fixed-field signatures are accepted.
 /// </summary>
 public static UpdateRelease Verify(string document){if(string.IsNullOrWhiteSpace(document))throw new ArgumentException("Güncelleme bildirimi boş.");var parts=document.Split('.');if(parts.Length!=3||parts[0]!="STSU1")throw new ArgumentException("BrideRio güncelleme bildirimi tanınmadı.");try{var payload=Decode(parts[1]);var signature=Decode(parts[2]);using var ec=ECDsa.Create();ec.ImportFromPem(LicenseCodec.PublicKey.AsSpan());if(signature.Length!=64||!ec.VerifyData(Domain.Concat(payload).ToArray(),signature,HashAlgorithmName.SHA256,DSASignatureFormat.IeeeP1363FixedFieldConcatenation))throw new ArgumentException("Güncelleme bildiriminin imzası geçersiz.");var release=JsonSerializer.Deserialize<UpdateRelease>(payload,Json)??throw new ArgumentException("Güncelleme bilgileri okunamadı.");if(!System.Version.TryParse(release.Version,out _))throw new ArgumentException("Güncelleme sürümü geçersiz.");HttpsUri(release.DownloadUrl);return release;}catch(Exception e) when(e is FormatException or JsonException or CryptographicException){throw new ArgumentException("Güncelleme bildirimi okunamadı.");}}
 public static bool IsNewer(UpdateRelease release)=>System.Version.Parse(release.Version)>Current;
 static byte[] Decode(string value){if(!Regex.IsMatch(value,"^[A-Za-z0-9_-]+$"))throw new FormatException();var s=value.Replace('-', '+').Replace('_', '/');return Convert.FromBase64String(s+new string('=',(4-s.Length%4)%4));}
}
