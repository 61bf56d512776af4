/*
 * Ties use of the program to a license key bound to the host machine, and stores the custom login
 * background image. LicenseManager derives a machine code from the operating system's machine
 * identifier. It reads the key file on demand and verifies it through LicenseCodec, caching the
 * result under the file's text so that an edited file is verified again on the next call. Status,
 * Activate and EnsureCanAddUser each pass the claims and the current count of active users to
 * LicenseCodec.Restriction to decide whether use is blocked. LoginAppearanceFeatures keeps the
 * background as a JSON data URL in the settings table. Its version number serves as the
 * concurrency check on PUT and as the ETag and cache-busting query of the image GET.
 */
using System.Buffers.Binary;
using System.Text.Json;
using Microsoft.Win32;
using Microsoft.Data.Sqlite;
using BrideRio.Licensing;

/// <summary>
/// Configured only means verified claims exist, so a status can be configured yet not Valid when
/// Restriction returns a message.
/// </summary>
internal record LicenseStatus(
    bool Valid,
    string Message,
    string MachineCode,
    string? Company,
    string? LicenseId,
    DateTimeOffset? ExpiresAt,
    int MaxUsers,
    int ActiveUsers,
    bool Configured
);

internal sealed class LicenseManager
{
    private readonly Store db;
    /// <summary>
    /// Guards the three cache fields and the replacement of the key file in Activate.
    /// </summary>
    private readonly object sync = new();
    private readonly string path;
    /// <summary>
    /// Last trimmed file text seen; file text is never null, so setting this to null makes the next
    /// Claims call verify again.
    /// </summary>
    private string? cachedKey;
    private LicenseClaims? cachedClaims;
    private string? cachedError;
    public string MachineCode { get; }

    public LicenseManager(Store db, string dataDir)
    {
        this.db = db;
        path = Path.Combine(dataDir, "lisans.key");
        // Computed once; ReadMachine throws when no identifier is found, so construction fails
        // with it.
        MachineCode = ReadMachine();
    }

    private static string ReadMachine()
    {
        // Off Windows, Linux's own machine id in /etc/machine-id takes the place of MachineGuid.
        var guid = OperatingSystem.IsWindows()
            ? Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string
            : File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id") : null;
        if (string.IsNullOrWhiteSpace(guid)) throw new InvalidOperationException("Windows ana bilgisayar kimliği okunamadı.");
        // The identifier is trimmed and upper-cased first, so a trailing newline from
        // /etc/machine-id or a change of letter case yields the same code.
        var hash = System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes("BrideRio-v1:" + guid.Trim().ToUpperInvariant()));
        // Only the first 16 of the 32 hash bytes are kept, giving 32 uppercase hex characters.
        return Convert.ToHexString(hash.AsSpan(0, 16));
    }

    private LicenseClaims? Claims()
    {
        lock (sync)
        {
            try
            {
                // A missing file counts as empty text, which clears the claims without setting an
                // error.
                var text = File.Exists(path) ? File.ReadAllText(path).Trim() : "";
                // The file is read on every call, but Verify runs only when its text differs from
                // the cached text.
                if (text != cachedKey)
                {
                    cachedKey = text;
                    cachedClaims = null;
                    cachedError = null;
                    if (text.Length > 0)
                    {
                        // Only ArgumentException marks the key as invalid; any other exception
                        // from Verify propagates to the caller.
                        try { cachedClaims = LicenseCodec.Verify(text); }
                        catch (ArgumentException error) { cachedError = error.Message; }
                    }
                }
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                // Resetting the cached text forces re-verification once the file becomes readable
                // again.
                cachedKey = null;
                cachedClaims = null;
                cachedError = "Lisans dosyası okunamadı.";
            }
            return cachedClaims;
        }
    }

    public LicenseStatus Status()
    {
        var claims = Claims();
        var active = (int)db.ScalarLong("SELECT COUNT(*) FROM users WHERE active=1");
        // With no key file, claims and cachedError are both null, so the activation prompt is
        // returned with Valid and Configured false and MaxUsers 0.
        var blocked = claims is null
            ? cachedError ?? "Programı kullanmak için lisans anahtarını etkinleştirin."
            : LicenseCodec.Restriction(claims, MachineCode, DateTimeOffset.UtcNow, active);
        return new LicenseStatus(
            blocked is null,
            blocked ?? "Lisans etkin",
            LicenseCodec.DisplayMachine(MachineCode),
            claims?.Company,
            claims?.LicenseId,
            claims?.ExpiresAt,
            claims?.MaxUsers ?? 0,
            active,
            claims is not null);
    }

    public LicenseStatus Activate(string key)
    {
        LicenseClaims claims;
        // The key is verified before any database work; a malformed key becomes a DomainError with
        // its default status.
        try { claims = LicenseCodec.Verify(key); }
        catch (ArgumentException error) { throw new DomainError(error.Message); }
        db.Write((c, tx) =>
        {
            var active = (int)Store.Long(c, tx, "SELECT COUNT(*) FROM users WHERE active=1");
            var blocked = LicenseCodec.Restriction(claims, MachineCode, DateTimeOffset.UtcNow, active);
            // The key file is written only when the new claims pass Restriction against the
            // active-user count read inside the same Write call.
            if (blocked is not null) throw new DomainError(blocked, 409);
            lock (sync)
            {
                // The key is written to a side file and then moved over the key file, so the key
                // file is never rewritten in place; clearing cachedKey makes the Status call below
                // read and verify it from disk.
                var temp = path + ".tmp";
                File.WriteAllText(temp, key.Trim());
                File.Move(temp, path, true);
                cachedKey = null;
            }
        });
        db.Touch();
        return Status();
    }

    /// <summary>
    /// Uses the caller's connection and transaction so the count reflects the caller's pending
    /// changes.
    /// </summary>
    public void EnsureCanAddUser(SqliteConnection c, SqliteTransaction tx)
    {
        var claims = Claims() ?? throw new DomainError("Önce program lisansını etkinleştirin.", 402);
        var active = (int)Store.Long(c, tx, "SELECT COUNT(*) FROM users WHERE active=1");
        var blocked = LicenseCodec.Restriction(claims, MachineCode, DateTimeOffset.UtcNow, active);
        if (blocked is not null) throw new DomainError(blocked, 402);
        // MaxUsers 0 means no limit. With MaxUsers 5, an active count of 5 gives 409, while a
        // count of 4 passes.
        if (claims.MaxUsers > 0 && active >= claims.MaxUsers)
            throw new DomainError("Aktif kullanıcı lisans sınırına ulaşıldı. Kullanıcı pasifleştirin veya lisansı yükseltin.", 409);
    }

    /// <summary>
    /// Every GET and HEAD is exempt; &amp;&amp; binds tighter than ||, so a users path must both
    /// start with /api/users/ and end with /active. A null path matches only through the method
    /// test.
    /// </summary>
    public static bool LicenseExempt(string? path, string method)
        => method is "GET" or "HEAD"
           || path == "/api/setup" || path == "/api/auth/login" || path == "/api/auth/logout"
           || path == "/api/auth/password"
           || path == "/api/auth/recovery/key" || path == "/api/auth/recovery/challenge"
           || path == "/api/auth/recovery/reset"
           || path == "/api/license/activate"
           || path?.StartsWith("/api/backups", StringComparison.Ordinal) == true
           || path == "/api/updates" || path == "/api/updates/check"
           || path?.StartsWith("/api/users/", StringComparison.Ordinal) == true && path.EndsWith("/active", StringComparison.Ordinal);

    public static void Map(WebApplication app, LicenseManager manager)
    {
        app.MapGet("/api/license/status", () => Results.Ok(manager.Status()));
        app.MapPost("/api/license/activate", (ActivateLicense input, HttpContext ctx) =>
        {
            // Expects ctx.Items["user"] to hold a dictionary with a role entry; the null-forgiving
            // cast throws if it is absent.
            var user = (Dictionary<string, object?>)ctx.Items["user"]!;
            if (Convert.ToString(user["role"]) != "admin") throw new DomainError("Lisans etkinleştirme için yönetici yetkisi gerekir.", 403);
            return Results.Ok(manager.Activate(input.Key));
        });
    }
}

internal record ActivateLicense(string Key);

/// <summary>
/// An empty BackgroundDataUrl means the default image; Version is the token the client must send
/// back unchanged.
/// </summary>
internal record LoginAppearanceOptions
{
    public string BackgroundDataUrl { get; init; } = "";
    public int Version { get; init; }
}

internal static class LoginAppearanceFeatures
{
    const string DefaultBackground = "/service-workshop-bg.webp";
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// A missing row or a JSON null yields defaults: an empty URL and version 0.
    /// </summary>
    public static LoginAppearanceOptions Read(Store db)
    {
        var row = db.One("SELECT value FROM settings WHERE key='loginAppearance'");
        return row?["value"] is string value
            ? JsonSerializer.Deserialize<LoginAppearanceOptions>(value, Json) ?? new()
            : new();
    }

    /// <summary>
    /// With a custom image at version 3, backgroundUrl is /api/branding/background?v=3, so each
    /// save changes the URL that clients load.
    /// </summary>
    public static object Public(Store db)
    {
        var o = Read(db);
        return new { version = o.Version, custom = o.BackgroundDataUrl.Length > 0,
            backgroundUrl = o.BackgroundDataUrl.Length > 0 ? "/api/branding/background?v=" + o.Version : DefaultBackground };
    }

    public static void Map(WebApplication app, Store db)
    {
        app.MapPut("/api/login-appearance", (LoginAppearanceOptions input, HttpContext ctx) =>
        {
            var user = (Dictionary<string, object?>)ctx.Items["user"]!;
            if (Convert.ToString(user["role"]) != "admin") throw new DomainError("Bu işlem için yönetici yetkisi gerekir.", 403);
            ValidateImage(input.BackgroundDataUrl, "Arka plan");
            db.Write((c, tx) =>
            {
                var row = DocumentFeatures.One(c, tx, "SELECT value FROM settings WHERE key='loginAppearance'");
                var current = row?["value"] is string value
                    ? JsonSerializer.Deserialize<LoginAppearanceOptions>(value, Json) : new();
                // Two admins load version 2; the first save stores version 3, and the second,
                // still sending 2, gets 409.
                if (current!.Version != input.Version) throw new DomainError("Arka plan başka bir yönetici tarafından değiştirildi. Sayfayı yenileyin.", 409);
                // The stored copy is the input with its version raised by one; the activity row is
                // written in the same Write call.
                Store.Execute(c, tx, "INSERT INTO settings(key,value) VALUES('loginAppearance',$value) ON CONFLICT(key) DO UPDATE SET value=excluded.value",
                    ("$value", JsonSerializer.Serialize(input with { Version = current.Version + 1 }, Json)));
                Store.Execute(c, tx, "INSERT INTO activity(userId,title,detail,createdAt) VALUES($user,'Giriş arka planı güncellendi',$detail,$now)",
                    ("$user", user["id"]), ("$detail", input.BackgroundDataUrl.Length == 0 ? "Varsayılan görsele dönüldü" : "Özel görsel kaydedildi"), ("$now", DateTime.UtcNow.ToString("O")));
            });
            return Results.Ok(Public(db));
        });
        app.MapGet("/api/branding/background", (HttpContext ctx) =>
        {
            var o = Read(db);
            // A 404 here means the client should use the default image from Public.
            if (o.BackgroundDataUrl.Length == 0) return Results.NotFound();
            ctx.Response.Headers.CacheControl = "public, max-age=86400";
            ctx.Response.Headers.ETag = "\"login-background-" + o.Version + "\"";
            // The whole If-None-Match header is compared to the ETag, so only an exact single-tag
            // match yields 304.
            if (ctx.Request.Headers.IfNoneMatch == ctx.Response.Headers.ETag) return Results.StatusCode(304);
            // Everything after the first comma is decoded; any value without the PNG prefix is
            // served as JPEG.
            var bytes = Convert.FromBase64String(o.BackgroundDataUrl[(o.BackgroundDataUrl.IndexOf(',') + 1)..]);
            var contentType = o.BackgroundDataUrl.StartsWith("data:image/png;", StringComparison.Ordinal) ? "image/png" : "image/jpeg";
            return Results.File(bytes, contentType);
        });
    }

    internal static void ValidateImage(string? value, string label)
    {
        // Null is rejected, while an empty string is accepted and resets the background to the
        // default.
        if (value is null) throw new DomainError(label + " görselini kontrol edin.");
        if (value.Length == 0) return;
        // The string length is capped before decoding; the decoded byte count is checked again
        // after decoding.
        if (value.Length > 1_400_000) throw new DomainError(label + " en fazla 1 MB olabilir.");
        var png = value.StartsWith("data:image/png;base64,", StringComparison.Ordinal);
        var jpeg = value.StartsWith("data:image/jpeg;base64,", StringComparison.Ordinal);
        if (!png && !jpeg) throw new DomainError(label + " için PNG veya JPEG dosyası seçin.");
        byte[] bytes;
        // The prefix check above ensures the first comma ends the data URL header.
        try { bytes = Convert.FromBase64String(value[(value.IndexOf(',') + 1)..]); }
        catch (FormatException) { throw new DomainError(label + " dosyası okunamadı."); }
        if (bytes.Length > 1_048_576) throw new DomainError(label + " en fazla 1 MB olabilir.");
        var size = Dimensions(bytes, png);
        // A header that Dimensions cannot read yields (0, 0) and fails here too.
        if (size.Width is < 1 or > 2048 || size.Height is < 1 or > 2048)
            throw new DomainError("Geçerli, en fazla 2048 × 2048 boyutlarında bir görsel seçin.");
    }

    /// <summary>
    /// Reads the pixel size from the image header, or returns (0, 0) when the header is not
    /// recognised.
    /// </summary>
    static (int Width, int Height) Dimensions(byte[] bytes, bool png)
    {
        if (png)
        {
            // 33 bytes cover the 8-byte signature plus the whole IHDR chunk: the type at offset
            // 12, then width and height as big-endian ints at 16 and 20.
            if (bytes.Length < 33 || !bytes.AsSpan(0, 8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 })
                || !bytes.AsSpan(12, 4).SequenceEqual("IHDR"u8)) return (0, 0);
            return (BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(16, 4)),
                    BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(20, 4)));
        }
        // Walks the JPEG marker segments from the start-of-image marker until it finds a frame
        // header.
        if (bytes.Length < 4 || bytes[0] != 0xff || bytes[1] != 0xd8) return (0, 0);
        var index = 2;
        while (index + 3 < bytes.Length)
        {
            // Each segment must begin with 0xFF; the loop below skips any extra fill bytes.
            if (bytes[index++] != 0xff) return (0, 0);
            while (index < bytes.Length && bytes[index] == 0xff) index++;
            if (index >= bytes.Length) break;
            var marker = bytes[index++];
            // Reaching end-of-image or start-of-scan before a frame header yields (0, 0).
            if (marker is 0xd9 or 0xda) break;
            // Restart markers and 0x01 have no length field, so the walk moves straight to the
            // next marker.
            if (marker is >= 0xd0 and <= 0xd7 or 0x01) continue;
            if (index + 2 > bytes.Length) break;
            // The length counts its own two bytes, so index + length is the next marker.
            var length = (int)BinaryPrimitives.ReadUInt16BigEndian(bytes.AsSpan(index, 2));
            if (length < 2 || index + length > bytes.Length) break;
            // Start-of-frame markers, leaving out 0xC4, 0xC8 and 0xCC.
            if (marker is 0xc0 or 0xc1 or 0xc2 or 0xc3 or 0xc5 or 0xc6 or 0xc7 or 0xc9 or 0xca or 0xcb or 0xcd or 0xce or 0xcf)
            {
                // After the length come one precision byte, then height and width, so the height
                // is read at index + 3 and the width at index + 5; a length of at least 8 keeps
                // both inside the segment.
                if (length < 8) return (0, 0);
                return (BinaryPrimitives.ReadUInt16BigEndian(bytes.AsSpan(index + 5, 2)),
                        BinaryPrimitives.ReadUInt16BigEndian(bytes.AsSpan(index + 3, 2)));
            }
            index += length;
        }
        return (0, 0);
    }
}
