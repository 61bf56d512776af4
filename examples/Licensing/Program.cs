// The licensing library's vendor side, on a support request code from the server's
// POST /api/auth/recovery/challenge:
//   dotnet run --project examples/Licensing -- <request code> [<private key PEM file>]
using System.Security.Cryptography;
using BrideRio.Licensing;

if (args.Length is < 1 or > 2)
{
    Console.Error.WriteLine("Kullanım: <destek talep kodu> [<yayıncı özel anahtarı PEM dosyası>]");
    return 1;
}
try
{
    var now = DateTimeOffset.UtcNow;
    var request = RecoveryCodec.ReadRequest(args[0], now);
    Console.WriteLine("Kullanıcı: " + request.Username);
    Console.WriteLine("Ana bilgisayar kodu: " + LicenseCodec.DisplayMachine(request.MachineCode));
    Console.WriteLine("Geçerlilik sonu: " + request.ExpiresAt.ToString("O"));
    Console.WriteLine("Parmak izi: " + RecoveryCodec.Fingerprint(request));
    if (args.Length == 2)
    {
        using var key = ECDsa.Create();
        key.ImportFromPem(File.ReadAllText(args[1]));
        Console.WriteLine("Destek kodu: " + RecoveryCodec.Issue(request, key, now));
    }
    return 0;
}
catch (Exception e) when (e is ArgumentException or IOException or CryptographicException)
{
    Console.Error.WriteLine(e.Message);
    return 1;
}
