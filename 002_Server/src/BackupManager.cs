/*
 * Provides an async reader/writer gate, plus a manager that takes periodic SQLite snapshot
 * backups, keeps its options in the settings table and restores an uploaded database. Create
 * copies the live store to a temp file with the SQLite backup API, checks it with quick_check,
 * renames it, records the outcome in a JSON status file and prunes older snapshots. Restore
 * streams an upload to disk, validates and upgrades it, takes a forced backup, then copies the
 * upload over the live database and rotates the epoch. Map exposes these operations as endpoints
 * that only admins can use.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;

/// <summary>
/// Allows many readers or one writer at a time. A writer holds turn while it waits, so new readers
/// queue behind it. The room semaphore is held either by a writer or by the whole group of readers,
/// and mutex guards the reader count.
/// </summary>
internal sealed class MaintenanceGate
{
    private readonly SemaphoreSlim turn = new(1), room = new(1), mutex = new(1);
    private int readers;
    /// <summary>
    /// Calls the release callback only on the first DisposeAsync; later disposals return an already
    /// completed task.
    /// </summary>
    private sealed class Lease(Func<ValueTask> release) : IAsyncDisposable
    {
        private bool done;
        public ValueTask DisposeAsync()
        {
            if (done) return ValueTask.CompletedTask;
            done = true;
            return release();
        }
    }
    public async ValueTask<IAsyncDisposable> Enter(bool writer, CancellationToken token = default)
    {
        if (writer)
        {
            await turn.WaitAsync(token);
            // If the wait for room is cancelled, turn is handed back so that other callers are not
            // blocked forever.
            try { await room.WaitAsync(token); }
            catch { turn.Release(); throw; }
            return new Lease(() => { room.Release(); turn.Release(); return ValueTask.CompletedTask; });
        }
        // Readers take turn and hand it straight back, so they stall while a writer holds it; this
        // gives waiting writers priority over new readers.
        await turn.WaitAsync(token); turn.Release();
        await mutex.WaitAsync(token);
        // Only the first reader acquires room and only the last one releases it, so readers share
        // it as long as any remain.
        try { if (readers == 0) await room.WaitAsync(token); readers++; }
        finally { mutex.Release(); }
        return new Lease(async () =>
        {
            // No token is passed here, so a release cannot be cancelled partway and leave the
            // count or room unbalanced.
            await mutex.WaitAsync();
            try { if (--readers == 0) room.Release(); }
            finally { mutex.Release(); }
        });
    }
}

/// <summary>
/// These defaults apply when no options row is stored. Version is an optimistic-concurrency counter
/// that Save compares and increments.
/// </summary>
internal record BackupOptions(bool Enabled = true, int IntervalHours = 24, int Keep = 14, string Folder = "", int Version = 0);
internal record BackupState(string? LastSuccess = null, string? LastFile = null, string? LastError = null, string? LastAttempt = null);

internal sealed class BackupManager
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly Store db;
    private readonly string dataDir;
    private readonly string statePath;
    private readonly string epochPath;
    private readonly ILogger<BackupManager> logger;
    /// <summary>
    /// Serialises Create calls; Status reports busy while its count is zero.
    /// </summary>
    private readonly SemaphoreSlim busy = new(1, 1);

    public BackupManager(Store db, string dataDir, ILogger<BackupManager> logger)
    {
        this.db = db;
        this.dataDir = dataDir;
        this.logger = logger;
        statePath = Path.Combine(dataDir, "backup-status.json");
        epochPath = Path.Combine(dataDir, "database-generation.txt");
        // Epoch stays empty when the file is missing until EnsureEpoch creates one; RotateEpoch
        // replaces it after each restore.
        Epoch = File.Exists(epochPath) ? File.ReadAllText(epochPath) : "";
    }

    public string Epoch { get; private set; }

    public void EnsureEpoch() { if (Epoch.Length == 0) RotateEpoch(); }

    private void RotateEpoch()
    {
        Epoch = Guid.NewGuid().ToString("N");
        File.WriteAllText(epochPath, Epoch);
    }

    public BackupOptions Options()
    {
        return db.One("SELECT value FROM settings WHERE key='backupOptions'")?.GetValueOrDefault("value") is string json
            ? JsonSerializer.Deserialize<BackupOptions>(json, Json) ?? new BackupOptions()
            : new BackupOptions();
    }

    public BackupState State()
    {
        try
        {
            // Any failure to read or parse the file yields a state that carries an error message
            // instead of throwing.
            return !File.Exists(statePath)
                ? new BackupState()
                : JsonSerializer.Deserialize<BackupState>(File.ReadAllText(statePath), Json) ?? new BackupState();
        }
        catch
        {
            return new BackupState(LastError: "Yedek durum dosyası okunamadı.");
        }
    }

    private void State(BackupState value)
    {
        // Writing to a temp file and then moving it over the target keeps readers from seeing a
        // half-written status file.
        var temp = statePath + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(value, Json));
        File.Move(temp, statePath, true);
    }

    public string Folder(BackupOptions options)
    {
        // With no folder set, the default sits beside the data directory; e.g. /srv/app/data gives
        // /srv/app/Yedekler/Otomatik. The comparison below trims trailing separators and ignores
        // case.
        var folder = Path.GetFullPath(string.IsNullOrWhiteSpace(options.Folder)
            ? Path.Combine(Path.GetDirectoryName(Path.GetFullPath(dataDir))!, "Yedekler", "Otomatik")
            : options.Folder);
        if (string.Equals(folder.TrimEnd(Path.DirectorySeparatorChar), Path.GetFullPath(dataDir).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
            throw new DomainError("Yedek klasörü Veri klasörüyle aynı olamaz.", 400);
        return folder;
    }

    public object Status() => new { options = Options(), state = State(), folder = Folder(Options()), busy = busy.CurrentCount == 0 };

    public async Task<string> Create(bool force = false, CancellationToken token = default)
    {
        await busy.WaitAsync(token);
        try
        {
            var options = Options();
            var state = State();
            // An unforced run on a database with no users returns an empty string and writes no
            // file.
            if (!force && db.ScalarLong("SELECT COUNT(*) FROM users") == 0) return "";
            // Example: IntervalHours 24 with a last success 10 hours ago returns the previous file
            // without copying. A missing or unparseable LastSuccess counts as due.
            if (!force && (!options.Enabled || (DateTimeOffset.TryParse(state.LastSuccess, out var last) && DateTimeOffset.UtcNow - last < TimeSpan.FromHours(options.IntervalHours)))) return state.LastFile ?? "";
            var folder = Folder(options);
            Directory.CreateDirectory(folder);
            // The UTC timestamp plus 8 hex characters from a GUID keep names unique even within
            // one millisecond.
            var name = "STS-Otomatik-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmssfff") + "-" + Guid.NewGuid().ToString("N")[..8] + ".db";
            var final = Path.Combine(folder, name);
            var temp = final + ".tmp";
            try
            {
                using (var source = db.Open())
                using (var target = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = temp, Pooling = false }.ToString()))
                {
                    target.Open();
                    source.BackupDatabase(target);
                    using var check = target.CreateCommand(); check.CommandText = "PRAGMA quick_check";
                    // The check runs inside the using blocks, so both connections are closed
                    // before the file is renamed.
                    if (Convert.ToString(check.ExecuteScalar()) != "ok") throw new IOException("Yedek bütünlük kontrolü başarısız.");
                }
                File.Move(temp, final);
                State(new BackupState(DateTimeOffset.UtcNow.ToString("O"), final, null, DateTimeOffset.UtcNow.ToString("O")));
                // Pruning leaves out the new file, orders the rest newest first and keeps Keep-1
                // of them, so Keep counts the new one. Example: Keep 14 with 20 older files keeps
                // 13 and deletes 7. A failed delete is only logged.
                foreach (var old in new DirectoryInfo(folder).GetFiles("STS-Otomatik-*.db").Where(f => !string.Equals(f.FullName, final, StringComparison.OrdinalIgnoreCase)).OrderByDescending(f => f.LastWriteTimeUtc).ThenByDescending(f => f.Name, StringComparer.Ordinal).Skip(options.Keep - 1))
                    try { old.Delete(); } catch (Exception ex) { logger.LogWarning(ex, "Eski yedek silinemedi"); }
                return final;
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        catch (Exception ex)
        {
            // Only LastError and LastAttempt are updated, so LastSuccess and LastFile still point
            // to the last good backup.
            var old = State();
            State(old with { LastError = ex.Message, LastAttempt = DateTimeOffset.UtcNow.ToString("O") });
            logger.LogError(ex, "Otomatik yedek oluşturulamadı");
            throw;
        }
        finally { busy.Release(); }
    }

    public void Save(BackupOptions options)
    {
        // Validates the ranges; a null Folder passes the length test.
        if (options.IntervalHours is < 1 or > 168 || options.Keep is < 2 or > 90 || options.Folder?.Length > 1000) throw new DomainError("Yedek aralığı 1–168 saat, saklama sayısı 2–90 olmalı.", 400);
        // Called only for its exception when the folder equals the data directory.
        Folder(options);
        db.Write((c, tx) =>
        {
            var current = DocumentFeatures.One(c, tx, "SELECT value FROM settings WHERE key='backupOptions'")?.GetValueOrDefault("value") is string json
                ? JsonSerializer.Deserialize<BackupOptions>(json, Json) ?? new BackupOptions()
                : new BackupOptions();
            // The client must send back the version it read; e.g. reading 3 stores 4, and a second
            // client still sending 3 then gets a 409.
            if (current.Version != options.Version) throw new DomainError("Yedek ayarları değişti. Ekranı yenileyin.", 409);
            Store.Execute(c, tx, "INSERT INTO settings(key,value) VALUES('backupOptions',$json) ON CONFLICT(key) DO UPDATE SET value=excluded.value", ("$json", JsonSerializer.Serialize(options with { Version = current.Version + 1 }, Json)));
        });
    }

    public async Task Restore(HttpContext ctx)
    {
        // Requires an explicit confirmation header before any data is touched.
        if (ctx.Request.Headers["X-STS-Restore"] != "ONAY") throw new DomainError("Geri yükleme onayı gerekir.", 400);
        // Content-Length must be present and between 1 byte and 128 MiB, so uploads without a
        // declared length are rejected.
        if (ctx.Request.ContentLength is not > 0 or > 128L * 1024 * 1024) throw new DomainError("Geçerli, en fazla 128 MB SQLite yedeği seçin.", 400);
        var temp = Path.Combine(dataDir, "restore-" + Guid.NewGuid().ToString("N") + ".db");
        try
        {
            // The size is counted again while streaming because the body can be longer than the
            // declared length.
            using (var output = File.Create(temp)) { var buffer = new byte[81920]; long total = 0; int n; while ((n = await ctx.Request.Body.ReadAsync(buffer, ctx.RequestAborted)) > 0) { total += n; if (total > 128L * 1024 * 1024) throw new DomainError("Yedek en fazla 128 MB olabilir.", 400); await output.WriteAsync(buffer.AsMemory(0, n), ctx.RequestAborted); } }
            using (var source = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = temp, Pooling = false }.ToString()))
            {
                source.Open();
                using var check = source.CreateCommand(); check.CommandText = "PRAGMA quick_check";
                if (Convert.ToString(check.ExecuteScalar()) != "ok") throw new DomainError("Yedek veritabanı bozuk.", 400);
                // Each of the six core tables must exist exactly once, otherwise the file is
                // rejected.
                foreach (var table in new[] { "users", "settings", "customers", "tickets", "payments", "stock" }) { check.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name=$name"; check.Parameters.Clear(); check.Parameters.AddWithValue("$name", table); if (Convert.ToInt64(check.ExecuteScalar()) != 1) throw new DomainError("Bu dosya BrideRio yedeği değil.", 400); }
                // Requires at least one active admin so that someone can still sign in after the
                // restore.
                check.Parameters.Clear(); check.CommandText = "SELECT COUNT(*) FROM users WHERE active=1 AND role='admin'"; if (Convert.ToInt64(check.ExecuteScalar()) == 0) throw new DomainError("Yedekte aktif yönetici bulunamadı.", 400);
            }
            // Runs every initializer on the candidate so its schema is brought up to date before
            // it replaces the live data.
            var candidate = new Store(temp); candidate.Initialize(); ReliabilityFeatures.Initialize(candidate); CategoryFeatures.Initialize(candidate); DocumentFeatures.Initialize(candidate); SecondHandFeatures.Initialize(candidate); NetgsmFeatures.Initialize(candidate); AccountFeatures.Initialize(candidate); ReliabilityFeatures.InitializeAccounts(candidate); DataSyncFeatures.Initialize(candidate); PasswordRecoveryManager.Initialize(candidate);
            // Any row returned by foreign_key_check stops the restore.
            using (var check = candidate.Open()) { using var fk = check.CreateCommand(); fk.CommandText = "PRAGMA foreign_key_check"; using var reader = fk.ExecuteReader(); if (reader.Read()) throw new DomainError("Yedekte ilişkili kayıt hatası var; geri yükleme durduruldu.", 400); }
            // Takes a forced backup of the current live database before overwriting it, bypassing
            // the user-count and interval checks.
            await Create(true, ctx.RequestAborted);
            SqliteConnection.ClearAllPools();
            using (var source = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = temp, Pooling = false }.ToString()))
            using (var target = db.Open()) { source.Open(); source.BackupDatabase(target); }
            // A new epoch marks that the database generation has changed.
            RotateEpoch(); db.Touch();
        }
        catch (SqliteException) { throw new DomainError("Yedek okunamadı veya geri yüklenemedi. Mevcut yedeğinizi ve dosyayı kontrol edin.", 400); }
        finally
        {
            // Pools are cleared again so the temp database and its WAL and SHM side files can be
            // deleted.
            SqliteConnection.ClearAllPools();
            foreach (var suffix in new[] { "", "-wal", "-shm" })
                if (File.Exists(temp + suffix)) File.Delete(temp + suffix);
        }
    }

    private static void Admin(HttpContext ctx)
    {
        // Reads the user dictionary placed in ctx.Items and rejects non-admins with 403.
        if (Convert.ToString(((Dictionary<string, object?>)ctx.Items["user"]!)["role"]) != "admin") throw new DomainError("Yedekleme / geri yükleme için yönetici yetkisi gerekir.", 403);
    }

    public static void Map(WebApplication app, BackupManager manager, Action resetSessions)
    {
        app.MapGet("/api/backups", (HttpContext ctx) => {
            Admin(ctx);
            return Results.Ok(manager.Status());
        });
        app.MapPut("/api/backups", (BackupOptions input, HttpContext ctx) => {
            Admin(ctx);
            manager.Save(input);
            return Results.Ok(manager.Status());
        });
        app.MapPost("/api/backups/run", async (HttpContext ctx) => {
            Admin(ctx);
            await manager.Create(true, ctx.RequestAborted);
            return Results.Ok(manager.Status());
        });
        app.MapPost("/api/backups/restore", async (HttpContext ctx) => {
            Admin(ctx);
            await manager.Restore(ctx);
            // Existing sessions may belong to the replaced database, so they are reset and the
            // client is told to sign in again.
            resetSessions();
            return Results.Ok(new { ok = true, reauthenticate = true });
        });
    }
}
