/*
 * Handles admin password recovery on the host machine through two kinds of proof: a one-time
 * recovery code issued to a signed-in admin, or a signed reset request obtained from the challenge
 * endpoint. Each proof is tied to the license machine code, the backup epoch and the user's
 * authVersion, so changing any of these makes older proofs fail. A successful reset stores the new
 * password hash, increments authVersion, marks the user's pending requests consumed and drops that
 * user's in-memory sessions. Attempts are throttled per action and client IP in an in-memory
 * table.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using BrideRio.Licensing;

internal sealed class PasswordRecoveryManager
{
    /// <summary>
    /// Every failed proof check throws this same message, so the response does not reveal which
    /// check failed.
    /// </summary>
    Store db; LicenseManager licenses; BackupManager backups; const string Failure = "Bilgiler doğrulanamadı. Kullanıcı adını ve kurtarma kodunu kontrol edin; gerekirse yeni destek talebi oluşturun.";
    /// <summary>
    /// Maps "action:ip" to an attempt count and the end of its window; every access happens under
    /// limitLock.
    /// </summary>
    readonly object limitLock = new(); readonly Dictionary<string, (int count, DateTime reset)> limits = new();
    public PasswordRecoveryManager(Store db, LicenseManager licenses, BackupManager backups) { this.db=db; this.licenses=licenses; this.backups=backups; }
    /// <summary>
    /// Callers pass the normalized code, so spacing, hyphens and case in what the user typed don't
    /// change the hash.
    /// </summary>
    string KeyHash(long userId, string code) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"STS-RECOVERY-1\n{licenses.MachineCode}\n{backups.Epoch}\n{userId}\n{code}")));
    /// <summary>
    /// For example, "sts-krt-ab12 cd34" becomes "STSKRTAB12CD34"; a null input becomes an empty
    /// string.
    /// </summary>
    static string NormalCode(string code) => Regex.Replace(code??"", "[\\s-]", "").ToUpperInvariant();
    /// <summary>
    /// FixedTimeEquals returns false when the two byte arrays differ in length.
    /// </summary>
    static bool Equal(string a,string b)=>CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(a),Encoding.UTF8.GetBytes(b));
    public static void Initialize(Store db)
    {
        if(!db.Query("PRAGMA table_info(users)").Any(r=>Convert.ToString(r["name"])=="authVersion")) db.Execute("ALTER TABLE users ADD COLUMN authVersion INTEGER NOT NULL DEFAULT 1");
        db.Execute("""
CREATE TABLE IF NOT EXISTS passwordRecoveryKeys(userId INTEGER PRIMARY KEY REFERENCES users(id),keyHash TEXT NOT NULL,authVersion INTEGER NOT NULL,epoch TEXT NOT NULL,createdAt TEXT NOT NULL,usedAt TEXT);
CREATE TABLE IF NOT EXISTS passwordRecoveryRequests(id TEXT PRIMARY KEY,userId INTEGER REFERENCES users(id),authVersion INTEGER,requestHash TEXT NOT NULL,epoch TEXT NOT NULL,expiresAt TEXT NOT NULL,consumedAt TEXT);
CREATE INDEX IF NOT EXISTS ix_recovery_expiry ON passwordRecoveryRequests(expiresAt);
""");
    }
    /// <summary>
    /// A connection with no remote address counts as not local.
    /// </summary>
    public static bool IsLocal(HttpContext ctx)=>ctx.Connection.RemoteIpAddress is {} ip&&IPAddress.IsLoopback(ip);
    static void Local(HttpContext ctx){ if(!IsLocal(ctx)) throw new DomainError("Şifre kurtarma işlemini ana bilgisayarda açılan BrideRio üzerinden yapın.",403); }
    /// <summary>
    /// Throws 403 when ctx.Items holds no user dictionary or its role isn't "admin"; otherwise
    /// returns that user's id.
    /// </summary>
    static long Admin(HttpContext ctx){ if(ctx.Items["user"] is not Dictionary<string,object?> user || Convert.ToString(user["role"])!="admin") throw new DomainError("Bu işlem için yönetici yetkisi gerekir.",403); return Convert.ToInt64(user["id"]); }
    static string Username(string? value)
    {
        var normalized=(value??"").Trim().ToLowerInvariant();
        // After trimming and lowercasing, the name must be 3 to 40 characters of a-z, 0-9, dot,
        // underscore or hyphen.
        if(!Regex.IsMatch(normalized,"^[a-z0-9._-]{3,40}$")) throw new DomainError("Geçerli kullanıcı adınızı yazın.",400);
        return normalized;
    }
    /// <summary>
    /// Checks the bucket first and counts only when increment is true. With a limit of 6, the 7th
    /// call inside the window gets a 429 until the window ends. Expired entries are purged on each
    /// call.
    /// </summary>
    void Limit(HttpContext ctx,string action,int maximum,TimeSpan duration,bool increment=true)
    {
        // Requests with no remote address share the single "local" bucket.
        var key=action+":"+(ctx.Connection.RemoteIpAddress?.ToString()??"local");
        var now=DateTime.UtcNow;
        lock(limitLock)
        {
            foreach(var expired in limits.Where(p=>p.Value.reset<=now).Select(p=>p.Key).ToArray()) limits.Remove(expired);
            limits.TryGetValue(key,out var value);
            if(value.count>=maximum) throw new DomainError("Çok fazla deneme yapıldı. Daha sonra tekrar deneyin.",429);
            // A new entry has a default reset time in the past, so its window starts now; later
            // hits keep the existing reset time.
            if(increment) limits[key]=(value.count+1,value.reset>now?value.reset:now+duration);
        }
    }
    /// <summary>
    /// Stores only the hash. INSERT…SELECT writes nothing unless the id is an active admin, yet the
    /// code is still returned. The upsert replaces any earlier key and clears usedAt.
    /// </summary>
    public string CreateKey(SqliteConnection c,SqliteTransaction tx,long id)
    {
        var secret=Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        // Sixteen random bytes give 32 hex characters, split into eight groups of four;
        // normalized, this is "STSKRT" plus 32 hex digits, the form the reset endpoint accepts.
        var code="STS-KRT-"+string.Join('-',Enumerable.Range(0,8).Select(i=>secret.Substring(i*4,4)));
        Store.Execute(c,tx,"INSERT INTO passwordRecoveryKeys(userId,keyHash,authVersion,epoch,createdAt) SELECT id,$hash,authVersion,$epoch,$now FROM users WHERE id=$id AND active=1 AND role='admin' ON CONFLICT(userId) DO UPDATE SET keyHash=excluded.keyHash,authVersion=excluded.authVersion,epoch=excluded.epoch,createdAt=excluded.createdAt,usedAt=NULL",("$id",id),("$hash",KeyHash(id,NormalCode(code))),("$epoch",backups.Epoch),("$now",DateTimeOffset.UtcNow.ToString("O")));
        return code;
    }
    public void Map(WebApplication app,ConcurrentDictionary<string,Session> sessions)
    {
        app.MapGet("/api/auth/recovery/info",(HttpContext ctx)=>Results.Ok(new{localOnly=IsLocal(ctx)}));
        app.MapGet("/api/auth/recovery/key",(HttpContext ctx)=>
        {
            var id=Admin(ctx); var row=db.One("SELECT k.createdAt,k.usedAt,k.epoch,k.authVersion,u.authVersion currentVersion FROM passwordRecoveryKeys k JOIN users u ON u.id=k.userId WHERE k.userId=$id",("$id",id));
            // A key counts as active only when it is unused, its epoch is current and its stored
            // authVersion equals the user's current one, so any authVersion increase retires it.
            var active=row!=null&&row["usedAt"]==null&&Convert.ToString(row["epoch"])==backups.Epoch&&Convert.ToInt64(row["authVersion"])==Convert.ToInt64(row["currentVersion"]);
            return Results.Ok(new{localOnly=IsLocal(ctx),active,createdAt=active?row!["createdAt"]:null});
        });
        app.MapPost("/api/auth/recovery/key",(RecoveryKeyInput input,HttpContext ctx)=>
        {
            // The local check and the admin check both run before the attempt is counted.
            Local(ctx); var id=Admin(ctx); Limit(ctx,"key",6,TimeSpan.FromMinutes(15)); string code="";
            db.Write((c,tx)=>
            {
                var user=DocumentFeatures.One(c,tx,"SELECT password,authVersion FROM users WHERE id=$id AND role='admin' AND active=1",("$id",id));
                // Also requires the caller's session version to match the database, so a session
                // from before a password reset can't issue a new code.
                if(user==null||(!Password.Verify(input.CurrentPassword??"",Convert.ToString(user["password"])!)|| Convert.ToInt64(user["authVersion"])!=SessionVersion(ctx,sessions))) throw new DomainError("Mevcut şifreniz doğrulanamadı.",400);
                code=CreateKey(c,tx,id); Audit(c,tx,id,"Yönetici kurtarma kodu yenilendi","Kod yalnızca ekranda bir kez gösterildi.");
            });
            return Results.Ok(new{recoveryKey=code});
        });
        app.MapPost("/api/auth/recovery/challenge",async(RecoveryChallengeInput input,HttpContext ctx)=>
        {
            Local(ctx); Limit(ctx,"challenge",20,TimeSpan.FromMinutes(5));
            // The request is built and stored even for an unknown or non-admin username; the row
            // then has a null userId, which the reset lookup by userId can never match.
            var username=Username(input.Username); var request=RecoveryCodec.Create(licenses.MachineCode,backups.Epoch,username,DateTimeOffset.UtcNow);
            db.Write((c,tx)=>
            {
                // Deletes only requests that expired more than a day ago.
                Store.Execute(c,tx,"DELETE FROM passwordRecoveryRequests WHERE expiresAt<$old",("$old",DateTimeOffset.UtcNow.AddDays(-1).ToString("O")));
                var user=DocumentFeatures.One(c,tx,"SELECT id,authVersion FROM users WHERE username=$username AND role='admin' AND active=1",("$username",username));
                Store.Execute(c,tx,"INSERT INTO passwordRecoveryRequests(id,userId,authVersion,requestHash,epoch,expiresAt) VALUES($id,$user,$version,$hash,$epoch,$expires)",("$id",request.RequestId),("$user",user?["id"]),("$version",user?["authVersion"]),("$hash",RecoveryCodec.Fingerprint(request)),("$epoch",request.Epoch),("$expires",request.ExpiresAt.ToString("O")));
            });
            // The delay is cancelled if the client disconnects.
            await Task.Delay(200,ctx.RequestAborted);
            return Results.Ok(new{request=RecoveryCodec.EncodeRequest(request),request.ExpiresAt});
        });
        app.MapPost("/api/auth/recovery/reset",(RecoveryResetInput input,HttpContext ctx)=>
        {
            // Only checks here; a failed reset is counted in the catch below, so successful resets
            // don't use up attempts.
            Local(ctx); Limit(ctx,"reset",6,TimeSpan.FromMinutes(15),false);
            var username=Username(input.Username);
            if(string.IsNullOrEmpty(input.NewPassword)||input.NewPassword.Length>128) throw new DomainError("Şifre 1–128 karakter arasında olmalı.",400);
            if(input.NewPassword!=input.RepeatPassword) throw new DomainError("Yeni şifreler aynı olmalı.",400);
            if(input.Proof is null||input.Proof.Length>8000) throw new DomainError(Failure,400);
            // Hashing runs before the write transaction opens.
            long id=0; var passwordHash=Password.Hash(input.NewPassword);
            try{ db.Write((c,tx)=>
            {
                var user=DocumentFeatures.One(c,tx,"SELECT id,authVersion FROM users WHERE username=$username AND role='admin' AND active=1",("$username",username)); if(user==null) throw new DomainError(Failure,400);
                id=Convert.ToInt64(user["id"]); var version=Convert.ToInt64(user["authVersion"]); var now=DateTimeOffset.UtcNow;
                // The "STSR1." prefix selects the signed-request path; any other proof is treated
                // as a recovery code.
                if(input.Proof.TrimStart().StartsWith("STSR1.",StringComparison.Ordinal))
                {
                    PasswordResetRequest request;
                    // Only ArgumentException becomes the generic failure; other exceptions from
                    // Verify propagate.
                    try{ request=RecoveryCodec.Verify(input.Proof,now); }catch(ArgumentException){ throw new DomainError(Failure,400); }
                    if(request.MachineCode!=licenses.MachineCode||request.Epoch!=backups.Epoch||request.Username!=username) throw new DomainError(Failure,400);
                    var stored=DocumentFeatures.One(c,tx,"SELECT * FROM passwordRecoveryRequests WHERE id=$id AND userId=$user AND consumedAt IS NULL",("$id",request.RequestId),("$user",id));
                    // The stored request must be unconsumed, belong to this user, have the same
                    // authVersion and epoch, have a matching fingerprint and not be expired.
                    if(stored==null||Convert.ToInt64(stored["authVersion"])!=version||Convert.ToString(stored["epoch"])!=backups.Epoch||!Equal(Convert.ToString(stored["requestHash"])!,RecoveryCodec.Fingerprint(request))||DateTimeOffset.Parse(Convert.ToString(stored["expiresAt"])!)<=now) throw new DomainError(Failure,400);
                    Store.Execute(c,tx,"UPDATE passwordRecoveryRequests SET consumedAt=$now WHERE id=$id",("$now",now.ToString("O")),("$id",request.RequestId));
                } else {
                    // After normalization, the proof must be "STSKRT" followed by exactly 32
                    // uppercase hex digits.
                    var code=NormalCode(input.Proof); if(!Regex.IsMatch(code,"^STSKRT[A-F0-9]{32}$")) throw new DomainError(Failure,400);
                    var stored=DocumentFeatures.One(c,tx,"SELECT * FROM passwordRecoveryKeys WHERE userId=$id AND usedAt IS NULL",("$id",id));
                    if(stored==null||Convert.ToInt64(stored["authVersion"])!=version||Convert.ToString(stored["epoch"])!=backups.Epoch||!Equal(Convert.ToString(stored["keyHash"])!,KeyHash(id,code))) throw new DomainError(Failure,400);
                    Store.Execute(c,tx,"UPDATE passwordRecoveryKeys SET usedAt=$now WHERE userId=$id",("$now",now.ToString("O")),("$id",id));
                }
                // Incrementing authVersion retires the recovery key and any other outstanding
                // proofs, and makes old session versions stale.
                Store.Execute(c,tx,"UPDATE users SET password=$password,authVersion=authVersion+1 WHERE id=$id",("$password",passwordHash),("$id",id));
                // Consumes every pending request for the user; COALESCE keeps timestamps already
                // set.
                Store.Execute(c,tx,"UPDATE passwordRecoveryRequests SET consumedAt=COALESCE(consumedAt,$now) WHERE userId=$id",("$now",now.ToString("O")),("$id",id));
                // The audit row is written in the same transaction and rolls back with it.
                Audit(c,tx,id,"Yönetici şifresi kurtarıldı","Tüm oturumlar kapatıldı. Yeni kurtarma kodu oluşturulmalı.");
            });}
            catch(DomainError){ Limit(ctx,"reset",6,TimeSpan.FromMinutes(15)); throw; }
            // Runs only after the transaction commits, and drops every in-memory session of the
            // recovered user.
            foreach(var old in sessions.Where(p=>p.Value.UserId==id).Select(p=>p.Key).ToArray()) sessions.TryRemove(old,out _);
            ctx.Response.Cookies.Delete("sts_session");
            return Results.Ok(new{ok=true});
        });
    }
    /// <summary>
    /// Returns -1 when the cookie or its session is missing, which a stored version of 1 or more
    /// can't equal.
    /// </summary>
    static long SessionVersion(HttpContext ctx,ConcurrentDictionary<string,Session> sessions)=>ctx.Request.Cookies.TryGetValue("sts_session",out var token)&&sessions.TryGetValue(token,out var s)?s.AuthVersion:-1;
    static void Audit(SqliteConnection c,SqliteTransaction tx,long id,string title,string detail)=>Store.Execute(c,tx,"INSERT INTO activity(userId,title,detail,createdAt) VALUES($id,$title,$detail,$now)",("$id",id),("$title",title),("$detail",detail),("$now",DateTimeOffset.UtcNow.ToString("O")));
}
record RecoveryKeyInput(string CurrentPassword);
record RecoveryChallengeInput(string Username);
/// <summary>
/// Proof carries either a recovery code or an "STSR1." signed request, and is limited to 8000
/// characters.
/// </summary>
record RecoveryResetInput(string Username,string Proof,string NewPassword,string RepeatPassword);
