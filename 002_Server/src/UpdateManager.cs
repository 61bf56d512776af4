/*
 * Stores an admin-set manifest URL in the settings table, fetches that manifest over HTTPS,
 * verifies it through UpdateCodec, and keeps the verified text and release in memory. Save writes
 * the options with an increasing version number and clears any cached result. Check lets one fetch
 * run at a time and caps the body size. It commits its result under sync only if the options did
 * not change during the fetch. Map registers admin-only routes that report status or hand out the
 * cached verified envelope.
 */
using System.Text;
using System.Text.Json;
using BrideRio.Licensing;

internal sealed class UpdateManager(Store db, HttpClient? client = null)
{
    /// <summary>
    /// Applied both to the declared Content-Length and to the bytes actually read.
    /// </summary>
    private const long MaxManifestBytes = 20000;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Used when no client is injected; it does not follow redirects and gives up after 20 seconds.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(20) };
    /// <summary>
    /// A single slot. Check waits zero time for it, so a second concurrent check fails at once with
    /// 409 rather than queuing. Status reports a check as running while the count is 0.
    /// </summary>
    private readonly SemaphoreSlim checking = new(1);
    private readonly object sync = new();
    /// <summary>
    /// Result of the last check, read and written only under sync.
    /// </summary>
    private string? envelope, error, checkedAt;
    private UpdateRelease? release;
    private Store store = db;
    private HttpClient? injectedClient = client;
    private UpdateOptions Options()
    {
        var value = store.One("SELECT value FROM settings WHERE key='updateOptions'")?.GetValueOrDefault("value") as string;
        // A missing row gives an empty URL and version 0.
        return value is null ? new("", 0) : JsonSerializer.Deserialize<UpdateOptions>(value, Json) ?? new("", 0);
    }
    private static void Admin(HttpContext ctx) { if (Convert.ToString(((Dictionary<string,object?>)ctx.Items["user"]!)["role"]) != "admin") throw new DomainError("Güncelleme için yönetici yetkisi gerekir.", 403); }
    public object Status()
    {
        // A release counts as available only when one has been verified and UpdateCodec judges it
        // newer.
        lock (sync) return new { currentVersion = "0.8.0", options = Options(), release, available = release is not null && UpdateCodec.IsNewer(release), checkedAt, error, checking = checking.CurrentCount == 0 };
    }
    public void Save(UpdateOptions input)
    {
        // Null becomes empty, and an empty URL is accepted without the HTTPS check.
        var url = (input.ManifestUrl ?? "").Trim();
        if (url.Length > 2000) throw new DomainError("Güncelleme adresi çok uzun.", 400);
        if (url.Length > 0) try { UpdateCodec.HttpsUri(url); } catch (ArgumentException ex) { throw new DomainError(ex.Message, 400); }
        lock (sync)
        {
            store.Write((c, tx) => {
                var current = DocumentFeatures.One(c, tx, "SELECT value FROM settings WHERE key='updateOptions'")?.GetValueOrDefault("value") as string;
                var value = current is null ? new UpdateOptions("", 0) : JsonSerializer.Deserialize<UpdateOptions>(current, Json)!;
                // The client must send back the version it last read. If the stored version is 3,
                // input 3 writes version 4, while a stale input 2 gets 409.
                if (input.Version != value.Version) throw new DomainError("Güncelleme ayarları değişti. Sayfayı yenileyin.", 409);
                Store.Execute(c, tx,
                    "INSERT INTO settings(key,value) VALUES('updateOptions',$value) ON CONFLICT(key) DO UPDATE SET value=excluded.value",
                    ("$value", JsonSerializer.Serialize(new UpdateOptions(url, value.Version + 1), Json)));
            });
            // The cached result belongs to the previous URL.
            envelope = null; release = null; checkedAt = error = null;
        }
    }
    public async Task Check(CancellationToken token)
    {
        if (!await checking.WaitAsync(0, token)) throw new DomainError("Güncelleme kontrolü zaten sürüyor.", 409);
        try
        {
            var options = Options();
            if (string.IsNullOrWhiteSpace(options.ManifestUrl)) throw new ArgumentException("Önce yayıncı HTTPS güncelleme adresini kaydedin.");
            // Reading headers first lets the size check run before the body is downloaded.
            using var response = await (injectedClient ?? Http).GetAsync(UpdateCodec.HttpsUri(options.ManifestUrl), HttpCompletionOption.ResponseHeadersRead, token);
            response.EnsureSuccessStatusCode();
            // Content-Length may be absent, so the read loop enforces the cap as well.
            if (response.Content.Headers.ContentLength is > MaxManifestBytes) throw new ArgumentException("Güncelleme bildirimi çok büyük.");
            await using var stream = await response.Content.ReadAsStreamAsync(token);
            using var buffer = new MemoryStream();
            var bytes = new byte[4096];
            for (int read; (read = await stream.ReadAsync(bytes, token)) > 0;)
            {
                // With 19,000 bytes buffered, a 4,096-byte read would make 23,096, which exceeds
                // 20,000 and aborts.
                if (buffer.Length + read > MaxManifestBytes) throw new ArgumentException("Güncelleme bildirimi çok büyük.");
                buffer.Write(bytes, 0, read);
            }
            // The BOM-stripped, trimmed text is both what gets verified and what /ready later
            // returns.
            var document = Encoding.UTF8.GetString(buffer.ToArray()).TrimStart('\uFEFF').Trim();
            var latest = UpdateCodec.Verify(document);
            lock (sync)
            {
                // Records compare by value, so a Save during the fetch bumps Version and the
                // fetched result is rejected.
                if (Options() != options) throw new DomainError("Adres kontrol sırasında değişti. Yeniden kontrol edin.", 409);
                envelope = document; release = latest; error = null; checkedAt = DateTimeOffset.UtcNow.ToString("O");
            }
        }
        catch (Exception ex) when (ex is ArgumentException or HttpRequestException or TaskCanceledException)
        {
            // ArgumentException messages are shown as they are, while network failures and
            // timeouts get a generic message. The DomainError thrown above propagates to the
            // caller.
            lock (sync) { envelope = null; release = null; error = ex is ArgumentException ? ex.Message : "Güncelleme sunucusuna güvenli bağlantı kurulamadı. HTTPS adresini ve interneti kontrol edin."; checkedAt = DateTimeOffset.UtcNow.ToString("O"); }
        }
        finally { checking.Release(); }
    }
    public static void Map(WebApplication app, UpdateManager updates)
    {
        app.MapGet("/api/updates", (HttpContext ctx) => { Admin(ctx); return Results.Ok(updates.Status()); });
        app.MapPut("/api/updates", (UpdateOptions input, HttpContext ctx) => { Admin(ctx); updates.Save(input); return Results.Ok(updates.Status()); });
        // The request-aborted token cancels the fetch if the client disconnects.
        app.MapPost("/api/updates/check", async (HttpContext ctx) => { Admin(ctx); await updates.Check(ctx.RequestAborted); return Results.Ok(updates.Status()); });
        app.MapGet("/api/updates/ready", (HttpContext ctx) =>
        {
            Admin(ctx);
            lock (updates.sync)
            {
                // Envelope and release are set and cleared together, so this requires a successful
                // check since the last Save.
                if (updates.envelope is null || updates.release is null) throw new DomainError("Önce yeni ve imzası doğrulanmış bir sürüm kontrol edin.", 409);
                return Results.Ok(new { envelope = updates.envelope });
            }
        });
    }
}
