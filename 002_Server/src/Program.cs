/*
 * Starts the web server and holds most of its endpoints. Main picks a data directory, opens the
 * SQLite store, runs each feature's schema setup in order, registers services, then installs one
 * middleware every request passes: a maintenance lease, response headers, a custom-header check on
 * /api writes, session lookup, a login requirement and a license check, with endpoint exceptions
 * turned into JSON errors. Sessions live only in an in-memory dictionary keyed by a random cookie
 * token, so a restart ends them all; each records the user's authVersion, and raising that column
 * ends older sessions.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Net;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Data.Sqlite;
using Microsoft.AspNetCore.DataProtection;

public class Program
{
    /// <summary>
    /// The helper local functions after app.Run are declared inside Main; ValidateTicket,
    /// TicketValues and BusinessSettings capture db and statuses from it.
    /// </summary>
    private static void Main(string[] args)
    {
        // The bundled wwwroot folder is used only if present; a null WebRootPath leaves the
        // framework's default.
        var appRoot = Path.Combine(AppContext.BaseDirectory, "wwwroot");
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            WebRootPath = Directory.Exists(appRoot) ? appRoot : null
        });
        // STS_DATA_DIR, when set, decides where the database, key folder and temporary backup
        // files go; otherwise a Veri folder beside the executable is used.
        var dataDir = Environment.GetEnvironmentVariable("STS_DATA_DIR") ?? Path.Combine(AppContext.BaseDirectory, "Veri");
        Directory.CreateDirectory(dataDir);
        // Key protection below uses DPAPI, which exists only on Windows. Elsewhere the keys stay
        // unencrypted in Anahtarlar, which is the framework's own behaviour.
        var keys = builder.Services.AddDataProtection()
            .PersistKeysToFileSystem(new DirectoryInfo(Path.Combine(dataDir, "Anahtarlar")));
        if (OperatingSystem.IsWindows()) keys.ProtectKeysWithDpapi();
        // Console-only logging, one line per entry.
        builder.Logging.ClearProviders();
        builder.Logging.AddSimpleConsole(o => o.SingleLine = true);
        // Initialization order matters: the store's own schema first, then each feature.
        // ReliabilityFeatures.InitializeAccounts is called only after AccountFeatures.Initialize
        // has created the account tables. All of this runs before the host is built, so requests
        // always meet a finished schema.
        var db = new Store(Path.Combine(dataDir, "briderio.db"));
        db.Initialize();
        ReliabilityFeatures.Initialize(db);
        CategoryFeatures.Initialize(db);
        DocumentFeatures.Initialize(db);
        SecondHandFeatures.Initialize(db);
        NetgsmFeatures.Initialize(db);
        AccountFeatures.Initialize(db);
        ReliabilityFeatures.InitializeAccounts(db);
        DataSyncFeatures.Initialize(db);
        PasswordRecoveryManager.Initialize(db);
        // Compression also applies to HTTPS responses.
        builder.Services.AddResponseCompression(options =>
        {
            options.EnableForHttps = true;
        });
        // The same Store instance serves DI consumers and the endpoints below, which capture db
        // directly.
        builder.Services.AddSingleton(db);
        builder.Services.AddSingleton<MaintenanceGate>();
        builder.Services.AddSingleton(sp => new LicenseManager(db, dataDir));
        builder.Services.AddSingleton(sp =>
            new BackupManager(db, dataDir, sp.GetRequiredService<ILogger<BackupManager>>()));
        // BackupWorker runs in the background for the life of the host.
        builder.Services.AddHostedService<BackupWorker>();
        builder.Services.AddSingleton<UpdateManager>();
        var app = builder.Build();
        var backups = app.Services.GetRequiredService<BackupManager>();
        // EnsureEpoch is called before any request is served; the epoch reaches clients through
        // /api/auth/me and /api/data.
        backups.EnsureEpoch();
        var maintenance = app.Services.GetRequiredService<MaintenanceGate>();
        var licenses = app.Services.GetRequiredService<LicenseManager>();
        // Data protection isolates protectors by purpose string, so data protected under this
        // purpose can be unprotected only with the same one; this protector is passed to the two
        // calls below that take smsProtector.
        var smsProtector = app.Services.GetRequiredService<IDataProtectionProvider>()
            .CreateProtector("BrideRio.Netgsm.v1");
        // Maps token to session; nothing persists it, so restarting the process logs everyone out.
        var sessions = new ConcurrentDictionary<string, Session>();
        // Recovery routes are mapped early and given the session map.
        var recovery = new PasswordRecoveryManager(db, licenses, backups);
        recovery.Map(app, sessions);
        // Failed login counts per remote address, each with the end of its five-minute window.
        var attempts = new ConcurrentDictionary<string, (int Count, DateTime Until)>();
        // The fixed list of ticket statuses; ValidateTicket rejects others, and 'Teslim edildi'
        // and 'İptal' get extra rules in the ticket endpoints.
        var statuses = new[] { "Yeni kayıt", "İncelemede", "Onay bekliyor", "Parça bekliyor", "Onarımda", "Teslime hazır", "Teslim edildi", "İptal" };

        // Registered first, so compression wraps everything below, including error bodies written
        // by the gate.
        app.UseResponseCompression();

// The gate for every request; checks run in this order and each refusal returns before the later
// ones.
app.Use(async (ctx, next) => {
    bool restoring = ctx.Request.Path == "/api/backups/restore" && ctx.Request.Method == "POST";
    // The lease is held with await using until the whole request, including next(), completes; the
    // restore request enters with restoring set to true.
    await using var lease = await maintenance.Enter(restoring, ctx.RequestAborted);
    if (restoring)
    {
        // Only the restore upload gets a 128 MiB (134,217,728-byte) body limit; the feature may be
        // missing or read-only, for example once the body has started being read, and then the
        // default stays.
        var sizeLimit = ctx.Features.Get<IHttpMaxRequestBodySizeFeature>();
        if (sizeLimit is not null && !sizeLimit.IsReadOnly)
        {
            sizeLimit.MaxRequestBodySize = 128 * 1024 * 1024;
        }
    }
    ctx.Response.Headers["X-Content-Type-Options"] = "nosniff";
    ctx.Response.Headers["Referrer-Policy"] = "same-origin";
    var assetPath = ctx.Request.Path.Value ?? "";
    // The root page and .html, .css and .js files must be revalidated on every use, so a new build
    // is picked up; /api responses are switched to no-store below.
    if (assetPath == "/" || new[] { ".html", ".css", ".js" }.Any(extension =>
        assetPath.EndsWith(extension, StringComparison.OrdinalIgnoreCase)))
    {
        ctx.Response.Headers.CacheControl = "no-cache, must-revalidate";
    }
    // Scripts, connections, images and form posts are limited to this origin, with inline styles
    // and data: images added, and framing by any page is forbidden.
    ctx.Response.Headers["Content-Security-Policy"] =
        "default-src 'self'; script-src 'self'; style-src 'self' 'unsafe-inline'; img-src 'self' data:; connect-src 'self'; frame-ancestors 'none'; base-uri 'none'; form-action 'self'";
    if (ctx.Request.Path.StartsWithSegments("/api"))
    {
        ctx.Response.Headers.CacheControl = "no-store";
        // Every /api request other than GET or HEAD must carry X-STS-Request: 1; a plain
        // cross-site form post cannot set a custom header, so such requests stop here with 403.
        if (ctx.Request.Method != "GET" && ctx.Request.Method != "HEAD" &&
            ctx.Request.Headers["X-STS-Request"] != "1")
        {
            ctx.Response.StatusCode = 403;
            await ctx.Response.WriteAsJsonAsync(new { error = "Geçersiz istek kaynağı." });
            return;
        }
        // An expired session, a missing or deactivated user, or an authVersion that differs from
        // the one recorded at login removes the token from the map. Only a match puts the user in
        // ctx.Items, which CurrentUserId and RequireAdmin read.
        if (ctx.Request.Cookies.TryGetValue("sts_session", out var token) && sessions.TryGetValue(token, out var session))
        {
            if (session.Expires > DateTime.UtcNow)
            {
                var user = db.One("SELECT id,name,username,role,active,authVersion FROM users WHERE id=$id",
                    ("$id", session.UserId));
                if (user != null && Convert.ToInt64(user["active"]) == 1 &&
                    Convert.ToInt64(user["authVersion"]) == session.AuthVersion)
                {
                    // authVersion is dropped here, so it is absent from the user object
                    // /api/auth/me returns.
                    user.Remove("authVersion");
                    ctx.Items["user"] = user;
                }
                else sessions.TryRemove(token, out _);
            }
            else sessions.TryRemove(token, out _);
        }
        // These paths work without a session: health, setup, login, session probe, branding
        // images, license status and password-recovery steps. Every other /api path needs the user
        // found above.
        var exempt = ctx.Request.Path.Value is "/api/auth/me" or "/api/auth/login" or "/api/setup" or "/api/health"
            or "/api/branding/logo" or "/api/branding/background" or "/api/auth/recovery/reset" or "/api/branding/app-logo"
            or "/api/license/status" or "/api/auth/recovery/info" or "/api/auth/recovery/challenge";
        if (!exempt && !ctx.Items.ContainsKey("user"))
        {
            ctx.Response.StatusCode = 401;
            await ctx.Response.WriteAsJsonAsync(new { error = "Oturum açmanız gerekiyor." });
            return;
        }
    }
    // The license check runs after authentication; paths LicenseManager.LicenseExempt accepts skip
    // it, and the rest get 402 with code LICENSE_REQUIRED while the license is invalid.
    if (ctx.Request.Path.StartsWithSegments("/api") && !LicenseManager.LicenseExempt(ctx.Request.Path.Value, ctx.Request.Method))
    {
        var status = licenses.Status();
        if (!status.Valid)
        {
            ctx.Response.StatusCode = 402;
            await ctx.Response.WriteAsJsonAsync(new { error = status.Message, code = "LICENSE_REQUIRED" });
            return;
        }
    }
    try
    {
        await next();
        // db.Touch is called after a successful state-changing /api call other than login and
        // logout; reads and failed writes never reach it.
        if (ctx.Request.Path.StartsWithSegments("/api") && ctx.Request.Method is not "GET" and not "HEAD" &&
            ctx.Response.StatusCode is >= 200 and < 300 && ctx.Request.Path.Value is not "/api/auth/login" and not "/api/auth/logout")
            db.Touch();
    }
    catch (DomainError error)
    {
        ctx.Response.StatusCode = error.Status;
        await ctx.Response.WriteAsJsonAsync(new { error = error.Message });
    }
    catch (BadHttpRequestException)
    {
        ctx.Response.StatusCode = 400;
        await ctx.Response.WriteAsJsonAsync(new { error = "Gönderilen bilgileri kontrol edin." });
    }
    catch (SqliteException error) when (error.SqliteErrorCode == 19)
    {
        ctx.Response.StatusCode = 409;
        await ctx.Response.WriteAsJsonAsync(new { error = "Bu kayıt zaten var veya başka kayıtlarda kullanılıyor." });
    }
    catch (Exception error)
    {
        app.Logger.LogError(error, "İstek başarısız");
        if (!ctx.Response.HasStarted)
        {
            ctx.Response.StatusCode = 500;
            await ctx.Response.WriteAsJsonAsync(new { error = "İşlem tamamlanamadı. Lütfen tekrar deneyin." });
        }
    }
    });
// Static files come after the gate, so they also get the headers and pass the maintenance lease;
// non-/api paths skip the login and license checks.
app.UseDefaultFiles();
app.UseStaticFiles();

app.MapGet("/api/health", () => Results.Ok(new { status = "ok", app = "BrideRio", version = "0.8.0" }));
// setupRequired is true only while the users table is empty; user is null for anonymous callers.
app.MapGet("/api/auth/me", (HttpContext ctx) => Results.Ok(new {
    setupRequired = db.ScalarLong("SELECT count(*) FROM users") == 0,
    user = ctx.Items.TryGetValue("user", out var value) ? value : null,
    branding = BusinessSettings(),
    epoch = backups.Epoch
}));
// First-run setup; the caller must be on a loopback address, and a null remote address, as with
// in-process servers, is let through.
app.MapPost("/api/setup", (SetupInput input, HttpContext ctx) => {
    var remote = ctx.Connection.RemoteIpAddress;
    if (remote is not null && !IPAddress.IsLoopback(remote))
        throw new DomainError("İlk kurulum ana bilgisayarda yapılmalıdır.", 403);
    Required(input.Name, "Ad soyad");
    Required(input.Business, "İşletme adı");
    RequirePassword(input.Password);
    var username = NormalizeUsername(input.Username);
    string recoveryCode = "";
    // The user count is checked again inside the write transaction, so of two concurrent setups
    // only one creates the admin; the recovery key is made for that admin's row id and returned
    // once in the response.
    db.Write((c, tx) => {
        if (Store.Long(c, tx, "SELECT count(*) FROM users") > 0) throw new DomainError("Kurulum zaten tamamlandı.", 409);
        Store.Execute(c, tx, "INSERT INTO users(name,username,password,role,active) VALUES($name,$username,$password,'admin',1)",
            ("$name", input.Name.Trim()), ("$username", username), ("$password", Password.Hash(input.Password)));
        recoveryCode = recovery.CreateKey(c, tx, Store.Long(c, tx, "SELECT last_insert_rowid()"));
        Store.Execute(c, tx, "INSERT INTO settings(key,value) VALUES('business',$value)", ("$value", input.Business.Trim()));
        if (input.Demo) Demo.Seed(c, tx);
    });
    return Results.Ok(new { ok = true, recoveryCode });
});
app.MapPost("/api/auth/login", (LoginInput input, HttpContext ctx) => {
    var ip = ctx.Connection.RemoteIpAddress?.ToString() ?? "local";
    // Lockout trace: the first failure stores (1, now+5 min); later failures inside that window
    // add 1 and keep its end; from 10 failures on, attempts get 429 until the window ends, after
    // which the next failure starts a new window at 1. A success clears the entry.
    if (attempts.TryGetValue(ip, out var attempt) && attempt.Until > DateTime.UtcNow && attempt.Count >= 10)
        throw new DomainError("Çok fazla deneme yapıldı. 5 dakika sonra tekrar deneyin.", 429);
    // Usernames are stored lowercase by NormalizeUsername, so the lookup lowercases too; inactive
    // users cannot log in.
    var user = db.One("SELECT * FROM users WHERE username=$username AND active=1",
        ("$username", (input.Username ?? "").Trim().ToLowerInvariant()));
    if (user == null || !Password.Verify(input.Password ?? "", Convert.ToString(user["password"])!)) {
        attempts.AddOrUpdate(ip, (1, DateTime.UtcNow.AddMinutes(5)), (_, old) =>
            old.Until < DateTime.UtcNow ? (1, DateTime.UtcNow.AddMinutes(5)) : (old.Count + 1, old.Until));
        throw new DomainError("Kullanıcı adı veya şifre hatalı.", 401);
    }
    attempts.TryRemove(ip, out _);
    // Expired sessions are pruned here on each successful login; otherwise one leaves the map only
    // when its token is presented again.
    foreach (var expired in sessions.Where(s => s.Value.Expires < DateTime.UtcNow).Select(s => s.Key).ToList())
        sessions.TryRemove(expired, out _);
    // 32 random bytes give a 64-character hex token. Session and cookie both last 12 hours; the
    // cookie is HttpOnly and SameSite=Strict, and Secure only when the request came over HTTPS.
    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    sessions[token] = new Session(Convert.ToInt64(user["id"]), DateTime.UtcNow.AddHours(12), Convert.ToInt64(user["authVersion"]));
    ctx.Response.Cookies.Append("sts_session", token, new CookieOptions {
        HttpOnly = true, SameSite = SameSiteMode.Strict, Secure = ctx.Request.IsHttps,
        MaxAge = TimeSpan.FromHours(12), Path = "/"
    });
    return Results.Ok(new { ok = true });
});
app.MapPost("/api/auth/logout", (HttpContext ctx) => {
    // Removes the server-side session named by the cookie, then deletes the cookie.
    if (ctx.Request.Cookies.TryGetValue("sts_session", out var t)) sessions.TryRemove(t, out _);
    ctx.Response.Cookies.Delete("sts_session");
    return Results.Ok(new { ok = true });
});
// One snapshot of the data the client loads. revision is the value /api/changes compares against,
// backup status is included only for admins, and the theme is read per user from the settings key
// theme:<id>.
app.MapGet("/api/data", (HttpContext ctx) => {
    return Results.Ok(new {
        revision = db.Revision,
        appVersion = "0.8.0",
        cursor = db.ScalarLong("SELECT COALESCE(MAX(id),0) FROM dataChanges"),
        epoch = backups.Epoch,
        licenseStatus = licenses.Status(),
        backupStatus = Convert.ToString(((Dictionary<string, object?>)ctx.Items["user"]!)["role"]) == "admin" ? backups.Status() : null,
        categories = CategoryFeatures.List(db),
        business = db.One("SELECT value FROM settings WHERE key='business'")?["value"] ?? "BrideRio",
        documentSettings = DocumentFeatures.Settings(db),
        loginAppearance = LoginAppearanceFeatures.Public(db),
        appLogo = AppLogoFeatures.Public(db),
        documents = db.Query("SELECT id,number,type,ticketId,issuedAt,recipient FROM documents ORDER BY id DESC"),
        notification = NetgsmFeatures.PublicStatus(db, smsProtector, ctx),
        theme = db.One("SELECT value FROM settings WHERE key=$key", ("$key", "theme:" + CurrentUserId(ctx)))?["value"] ?? "emerald",
        customers = db.Query("SELECT * FROM customers ORDER BY name"),
        tickets = db.Query("SELECT t.*, c.name customerName,c.phone customerPhone,u.name technicianName,COALESCE((SELECT SUM(amount) FROM paymentLedger p WHERE p.ticketId=t.id),0) paid FROM tickets t JOIN customers c ON c.id=t.customerId LEFT JOIN users u ON u.id=t.technicianId ORDER BY t.id DESC"),
        stock = db.Query("SELECT * FROM stock ORDER BY name"),
        payments = db.Query("SELECT p.*,t.code,c.name customerName FROM paymentLedger p JOIN tickets t ON t.id=p.ticketId JOIN customers c ON c.id=t.customerId ORDER BY p.createdAt DESC,p.id DESC"),
        users = db.Query("SELECT id,name,username,role,active FROM users ORDER BY name"),
        activity = db.Query("SELECT a.*,u.name userName FROM activity a LEFT JOIN users u ON a.userId=u.id ORDER BY a.id DESC LIMIT 15"),
        statuses
    });
});

// Inserting a customer fires the account_customer_insert trigger, which opens that customer's
// ledger account in the same statement.
app.MapPost("/api/customers", (CustomerInput input, HttpContext ctx) => {
    input = BusinessText.Normalize(input);
    ValidateCustomer(input);
    var id = db.Insert("INSERT INTO customers(name,phone,email,address,notes,createdAt) VALUES($name,$phone,$email,$address,$notes,$now)",
        ("$name", input.Name.Trim()), ("$phone", input.Phone.Trim()), ("$email", input.Email?.Trim() ?? ""),
        ("$address", input.Address?.Trim() ?? ""), ("$notes", input.Notes?.Trim() ?? ""), ("$now", Now()));
    db.Log(CurrentUserId(ctx), "Müşteri eklendi", input.Name);
    return Results.Ok(new { id });
});
// Only a row whose version still equals the client's copy changes; the customer update trigger
// then copies name, phone, address and notes to the linked account and raises its version.
app.MapPut("/api/customers/{id:long}", (long id, CustomerInput input, HttpContext ctx) => {
    input = BusinessText.Normalize(input);
    ValidateCustomer(input);
    if (db.Execute("UPDATE customers SET name=$name,phone=$phone,email=$email,address=$address,notes=$notes,version=version+1 WHERE id=$id AND version=$version", ("$name", input.Name.Trim()), ("$phone", input.Phone.Trim()), ("$email", input.Email?.Trim() ?? ""),
        ("$address", input.Address?.Trim() ?? ""), ("$notes", input.Notes?.Trim() ?? ""), ("$id", id), ("$version", input.Version)) == 0)
        throw new DomainError("Müşteri başka bir kullanıcı tarafından değiştirildi. Güncel bilgileri kontrol edip tekrar kaydedin.", 409);
    db.Log(CurrentUserId(ctx), "Müşteri güncellendi", input.Name);
    return Results.Ok(new { ok = true });
});
// A new ticket cannot start as 'Teslim edildi'; that status is reached only through the document
// flow.
app.MapPost("/api/tickets", (TicketInput input, HttpContext ctx) => {
    input = BusinessText.Normalize(input);
    ValidateTicket(input);
    if (input.Status == "Teslim edildi")
        throw new DomainError("Yeni kayıt teslim edilmiş olarak açılamaz. Teslim işlemini belge ekranından yapın.", 400);
    long id = 0;
    string code = "";
    db.Write((c, tx) => {
        // The id is MAX(id)+1 read inside the write transaction and inserted explicitly, and the
        // code is built from it: id 7 gives STS-<two-digit local year>-0007. A price above zero
        // and a status other than 'İptal' make the insert trigger post a service entry to the
        // customer's account.
        id = Store.Long(c, tx, "SELECT COALESCE(MAX(id),0)+1 FROM tickets");
        code = $"STS-{DateTime.Now:yy}-{id:0000}";
        Store.Execute(c, tx, "INSERT INTO tickets(id,code,customerId,category,brand,model,serial,issue,accessories,status,priority,technicianId,price,notes,createdAt,updatedAt,version) VALUES($id,$code,$customerId,$category,$brand,$model,$serial,$issue,$accessories,$status,$priority,$technicianId,$price,$notes,$now,$now,1)", [.. TicketValues(input), ("$id", id), ("$code", code), ("$now", Now())]);
        Store.Execute(c, tx, "INSERT INTO activity(userId,title,detail,createdAt) VALUES($user,'Servis kaydı açıldı',$detail,$now)",
            ("$user", CurrentUserId(ctx)), ("$detail", code + " · " + input.Brand + " " + input.Model), ("$now", Now()));
    });
    return Results.Ok(new { id, code });
});
// Ticket edit; the account triggers react to its price, status and customer changes.
app.MapPut("/api/tickets/{id:long}", (long id, TicketInput input, HttpContext ctx) => {
    input = BusinessText.Normalize(input);
    ValidateTicket(input);
    db.Write((c, tx) => {
        // Rules against what paymentLedger shows as collected: the price cannot drop below it
        // (paid 30000 blocks a new price of 250.00, which is 25000), a ticket with payments cannot
        // be cancelled, and 'Teslim edildi' may only be kept, not newly set.
        var paid = Store.Long(c, tx, "SELECT COALESCE(SUM(amount),0) FROM paymentLedger WHERE ticketId=$id", ("$id", id));
        if (Price(input.Price) < paid) throw new DomainError("Servis tutarı, tahsil edilen tutardan düşük olamaz.", 400);
        if (input.Status == "İptal" && paid > 0)
            throw new DomainError("Tahsilat bulunan servis iptal edilemez. Önce tahsilat düzeltme / iade ekranından net tahsilatı sıfırlayın.", 400);
        var before = DocumentFeatures.One(c, tx, "SELECT status FROM tickets WHERE id=$id", ("$id", id));
        if (input.Status == "Teslim edildi" && Convert.ToString(before?["status"]) != "Teslim edildi")
            throw new DomainError("Teslim işlemi için Belgeler / teslim et düğmesini kullanın.", 400);
        // The UPDATE raises version, which the account triggers embed in their source keys, and
        // matches only the version the client loaded; zero rows means another save came first.
        var changed = Store.Execute(c, tx, "UPDATE tickets SET customerId=$customerId,category=$category,brand=$brand,model=$model,serial=$serial,issue=$issue,accessories=$accessories,status=$status,priority=$priority,technicianId=$technicianId,price=$price,notes=$notes,updatedAt=$now,version=version+1 WHERE id=$id AND version=$version", [.. TicketValues(input), ("$id", id), ("$version", input.Version), ("$now", Now())]);
        if (changed == 0) throw new DomainError("Bu kayıt başka bir kullanıcı tarafından değiştirildi. Sayfayı yenileyip tekrar deneyin.", 409);
        Store.Execute(c, tx, "INSERT INTO activity(userId,title,detail,createdAt) VALUES($user,'Servis güncellendi',$detail,$now)",
            ("$user", CurrentUserId(ctx)), ("$detail", "#" + id + " · " + input.Status), ("$now", Now()));
    });
    return Results.Ok(new { ok = true });
});
ReliabilityFeatures.Map(app, db);
// Stock card; quantity and minimum must lie in 0..1,000,000, and the unit price goes through
// Price.
app.MapPost("/api/stock", (StockInput input, HttpContext ctx) => {
    Required(input.Name, "Parça adı"); Required(input.Sku, "Stok kodu");
    if (input.Quantity < 0 || input.Minimum < 0 || input.Quantity > 1000000 || input.Minimum > 1000000) throw new DomainError("Geçersiz stok miktarı.", 400);
    long id = 0;
    db.Write((c, tx) => { Store.Execute(c, tx, "INSERT INTO stock(name,sku,category,quantity,minimum,unitPrice,version) VALUES($name,$sku,$category,$qty,$min,$price,1)", ("$name", input.Name.Trim()), ("$sku", input.Sku.Trim()), ("$category", CategoryFeatures.Resolve(db, input.Category)), ("$qty", input.Quantity), ("$min", input.Minimum), ("$price", Price(input.UnitPrice))); id = Store.Long(c, tx, "SELECT last_insert_rowid()"); });
    db.Log(CurrentUserId(ctx), "Stok kartı açıldı", input.Name);
    return Results.Ok(new { id });
});
app.MapPost("/api/stock/{id:long}/movement", (long id, MovementInput input, HttpContext ctx) => {
    if (input.Change == 0 || Math.Abs((long)input.Change) > 1000000) throw new DomainError("Geçersiz miktar.", 400);
    Required(input.Note, "Hareket açıklaması");
    db.Write((c, tx) => {
        // Version and range checks sit in the UPDATE itself: with quantity 3, a change of -5
        // matches no row and yields 409, as does a stale version. The movement and activity rows
        // follow only after it succeeds.
        if (Store.Execute(c, tx, "UPDATE stock SET quantity=quantity+$change,version=version+1 WHERE id=$id AND version=$version AND quantity+$change>=0 AND quantity+$change<=1000000", ("$change", input.Change), ("$id", id), ("$version", input.Version)) == 0) throw new DomainError("Stok güncellendi veya miktar yetersiz. Listeyi yenileyin.", 409);
        Store.Execute(c, tx, "INSERT INTO stockMovements(stockId,change,note,userId,createdAt) VALUES($id,$change,$note,$user,$now)", ("$id", id), ("$change", input.Change), ("$note", input.Note), ("$user", CurrentUserId(ctx)), ("$now", Now()));
        Store.Execute(c, tx, "INSERT INTO activity(userId,title,detail,createdAt) VALUES($user,'Stok hareketi',$detail,$now)", ("$user", CurrentUserId(ctx)), ("$detail", (input.Change > 0 ? "+" : "") + input.Change + " adet · " + input.Note), ("$now", Now()));
    });
    return Results.Ok(new { ok = true });
});
// Admin only; licenses.EnsureCanAddUser is called inside the same transaction, before the insert.
app.MapPost("/api/users", (UserInput input, HttpContext ctx) => {
    RequireAdmin(ctx);
    Required(input.Name, "Ad soyad"); RequirePassword(input.Password);
    if (input.Role is not ("admin" or "technician")) throw new DomainError("Geçersiz yetki.", 400);
    long id = 0;
    db.Write((c, tx) => { licenses.EnsureCanAddUser(c, tx); Store.Execute(c, tx, "INSERT INTO users(name,username,password,role,active) VALUES($name,$username,$password,$role,1)",
        ("$name", input.Name.Trim()), ("$username", NormalizeUsername(input.Username)), ("$password", Password.Hash(input.Password)), ("$role", input.Role));
        id = Store.Long(c, tx, "SELECT last_insert_rowid()"); });
    db.Log(CurrentUserId(ctx), "Kullanıcı eklendi", input.Name);
    return Results.Ok(new { id });
});
// An admin cannot deactivate their own account, reactivating an inactive user goes through the
// same license check as adding one, and the last active admin cannot be deactivated. The
// middleware refuses a deactivated user's session on its next request.
app.MapPost("/api/users/{id:long}/active", (long id, ActiveInput input, HttpContext ctx) => {
    RequireAdmin(ctx);
    if (id == CurrentUserId(ctx)) throw new DomainError("Kendi hesabınızı pasifleştiremezsiniz.", 400);
    db.Write((c, tx) => {
        var target = DocumentFeatures.One(c, tx, "SELECT role,active FROM users WHERE id=$id", ("$id", id)) ?? throw new DomainError("Kullanıcı bulunamadı.", 404);
        if (input.Active && Convert.ToInt64(target["active"]) == 0) licenses.EnsureCanAddUser(c, tx);
        if (!input.Active && (string)target["role"] == "admin" && Convert.ToInt64(target["active"]) == 1 &&
            Store.Long(c, tx, "SELECT COUNT(*) FROM users WHERE role='admin' AND active=1") <= 1)
            throw new DomainError("Son aktif yönetici pasifleştirilemez.", 400);
        Store.Execute(c, tx, "UPDATE users SET active=$active WHERE id=$id", ("$active", input.Active ? 1 : 0), ("$id", id));
    });
    db.Log(CurrentUserId(ctx), "Kullanıcı erişimi değişti", $"#{id} · {(input.Active ? "Aktif" : "Pasif")}");
    return Results.Ok(new { ok = true });
});
app.MapPost("/api/auth/password", (PasswordInput input, HttpContext ctx) => {
    RequirePassword(input.NewPassword);
    long version = 0;
    db.Write((c, tx) => {
        var user = DocumentFeatures.One(c, tx, "SELECT password,authVersion FROM users WHERE id=$id", ("$id", CurrentUserId(ctx)))!;
        var token = ctx.Request.Cookies["sts_session"];
        // The caller must know the current password, and their session must still carry the
        // authVersion stored in the database, so a superseded session cannot change it.
        if (!Password.Verify(input.CurrentPassword ?? "", Convert.ToString(user["password"])!) ||
            token == null || !sessions.TryGetValue(token, out var session) || session.AuthVersion != Convert.ToInt64(user["authVersion"]))
            throw new DomainError("Mevcut şifreniz hatalı veya oturumunuz değişti.", 400);
        // authVersion rises with the new hash; afterwards the caller's own session is moved to the
        // new version so it stays valid, and every other session of this user is removed.
        version = Convert.ToInt64(user["authVersion"]) + 1;
        Store.Execute(c, tx, "UPDATE users SET password=$password,authVersion=authVersion+1 WHERE id=$id", ("$password", Password.Hash(input.NewPassword)), ("$id", CurrentUserId(ctx)));
    });
    var current = ctx.Request.Cookies["sts_session"];
    if (current != null && sessions.TryGetValue(current, out var active))
        sessions.TryUpdate(current, active with { AuthVersion = version }, active);
    foreach (var key in sessions.Where(s => s.Value.UserId == CurrentUserId(ctx) && s.Key != ctx.Request.Cookies["sts_session"]).Select(s => s.Key).ToList())
        sessions.TryRemove(key, out _);
    return Results.Ok(new { ok = true });
});
// Admin-only upsert of the business name that branding and /api/data return.
app.MapPut("/api/settings", (SettingsInput input, HttpContext ctx) => {
    RequireAdmin(ctx); Required(input.Business, "İşletme adı");
    db.Execute("INSERT INTO settings(key,value) VALUES('business',$value) ON CONFLICT(key) DO UPDATE SET value=excluded.value", ("$value", input.Business.Trim()));
    return Results.Ok(new { ok = true });
});
// Full database download: SQLite's online backup copies a consistent image into a temp file, and
// Pooling=False makes disposing the connection close that file so it can be read and then deleted
// in finally.
app.MapGet("/api/backup", (HttpContext ctx) => {
    RequireAdmin(ctx);
    var temp = Path.Combine(dataDir, $"backup-{Guid.NewGuid():N}.db");
    try {
        using (var main = db.Open()) using (var target = new SqliteConnection($"Data Source={temp};Pooling=False")) {
            target.Open(); main.BackupDatabase(target);
        }
        var bytes = File.ReadAllBytes(temp);
        db.Log(CurrentUserId(ctx), "Yedek alındı", "Veritabanı indirildi");
        return Results.File(bytes, "application/octet-stream", $"BrideRio-{DateTime.Now:yyyy-MM-dd-HHmm}.db");
    } finally { if (File.Exists(temp)) File.Delete(temp); }
});
DocumentFeatures.Map(app, db);
SecondHandFeatures.Map(app, db);
LoginAppearanceFeatures.Map(app, db);
AppLogoFeatures.Map(app, db);
// BackupManager receives sessions.Clear, which ends every login session at once.
BackupManager.Map(app, backups, sessions.Clear);
DataSyncFeatures.Map(app, db, backups, licenses);
LicenseManager.Map(app, licenses);
UpdateManager.Map(app, app.Services.GetRequiredService<UpdateManager>());
AccountFeatures.Map(app, db);
CategoryFeatures.Map(app, db);
ReportFeatures.Map(app, db);
NetgsmFeatures.Map(app, db, smsProtector);
// Theme per user, limited to the listed names and stored under the settings key theme:<user id>.
app.MapPut("/api/preferences", (ThemeInput input, HttpContext ctx) => {
    if (input.Theme is not ("emerald" or "fuchsia" or "ocean" or "coral" or "amber" or "violet"
        or "indigo" or "forest" or "cyan" or "ruby" or "graphite" or "midnight"))
        throw new DomainError("Geçersiz tema.", 400);
    db.Execute("INSERT INTO settings(key,value) VALUES($key,$value) ON CONFLICT(key) DO UPDATE SET value=excluded.value",
        ("$key", "theme:" + CurrentUserId(ctx)), ("$value", input.Theme));
    return Results.Ok(new { ok = true });
});
// changed is true whenever since differs from the current revision, including when since is
// omitted.
app.MapGet("/api/changes", (long? since) => Results.Ok(new { revision = db.Revision, changed = since != db.Revision }));
// The ETag is the document settings version, so a matching If-None-Match gets 304. The bytes are
// the base64 after the first comma of the data URL, typed image/png when the URL says so and
// image/jpeg otherwise.
app.MapGet("/api/branding/logo", (HttpContext ctx) => {
    var options = DocumentFeatures.Settings(db);
    if (string.IsNullOrEmpty(options.LogoDataUrl)) return Results.NotFound();
    ctx.Response.Headers.CacheControl = "public, max-age=86400";
    ctx.Response.Headers.ETag = "\"" + options.Version + "\"";
    if (ctx.Request.Headers.IfNoneMatch == ctx.Response.Headers.ETag) return Results.StatusCode(304);
    var payload = Convert.FromBase64String(options.LogoDataUrl[(options.LogoDataUrl.IndexOf(',') + 1)..]);
    var type = options.LogoDataUrl.StartsWith("data:image/png") ? "image/png" : "image/jpeg";
    return Results.File(payload, type);
});
// Raising authVersion and removing the target's sessions logs that user out everywhere. When the
// target is the caller, the cookie is deleted too and reauthenticate tells the client to log in
// again.
app.MapPost("/api/users/{id:long}/password", (long id, AdminPasswordInput input, HttpContext ctx) => {
    RequireAdmin(ctx); RequirePassword(input.NewPassword);
    if (db.Execute("UPDATE users SET password=$password,authVersion=authVersion+1 WHERE id=$id", ("$password", Password.Hash(input.NewPassword)), ("$id", id)) == 0)
        throw new DomainError("Kullanıcı bulunamadı.", 404);
    foreach (var key in sessions.Where(pair => pair.Value.UserId == id).Select(pair => pair.Key).ToList()) sessions.TryRemove(key, out _);
    var self = id == CurrentUserId(ctx);
    if (self) ctx.Response.Cookies.Delete("sts_session");
    db.Log(CurrentUserId(ctx), "Kullanıcı şifresi değiştirildi", $"Kullanıcı #{id}");
    return Results.Ok(new { ok = true, reauthenticate = self });
});
// Any other path falls back to index.html for client-side routes.
app.MapFallbackToFile("index.html");
app.Run();

// UTC timestamp in round-trip "O" format, used for stored createdAt and updatedAt values.
static string Now() => DateTime.UtcNow.ToString("O");
// Branding for the login screen; the logo URL carries the settings version as a query value, so a
// changed logo gets a new URL despite the one-day cache on the old one.
object BusinessSettings()
{
    var options = DocumentFeatures.Settings(db);
    return new {
        business = db.One("SELECT value FROM settings WHERE key='business'")?["value"] ?? "BrideRio",
        logoUrl = string.IsNullOrEmpty(options.LogoDataUrl) ? "" : "/api/branding/logo?v=" + options.Version,
        loginAppearance = LoginAppearanceFeatures.Public(db),
        appLogo = AppLogoFeatures.Public(db)
    };
}
// Same lookup as AccountFeatures.User; it relies on the middleware having stored the session's
// user.
static long CurrentUserId(HttpContext ctx) => Convert.ToInt64(((Dictionary<string, object?>)ctx.Items["user"]!)["id"]);
static void RequireAdmin(HttpContext ctx)
{
    if (Convert.ToString(((Dictionary<string, object?>)ctx.Items["user"]!)["role"]) != "admin")
        throw new DomainError("Bu işlem için yönetici yetkisi gerekir.", 403);
}
// Text must be non-blank and at most 5000 characters.
static void Required(string value, string name)
{
    if (string.IsNullOrWhiteSpace(value) || value.Length > 5000) throw new DomainError(name + " alanını kontrol edin.", 400);
}
// Accepts passwords of 1 to 128 characters.
static void RequirePassword(string value)
{
    if (string.IsNullOrEmpty(value) || value.Length < 1 || value.Length > 128) throw new DomainError("Şifre 1–128 karakter arasında olmalı.", 400);
}
// Trimmed and lowercased, then limited to 3–40 characters from a-z, 0-9, dot, underscore and
// hyphen; login lowercases the same way before its lookup.
static string NormalizeUsername(string value)
{
    var clean = (value ?? "").Trim().ToLowerInvariant();
    if (!Regex.IsMatch(clean, "^[a-z0-9._-]{3,40}$"))
        throw new DomainError("Kullanıcı adı 3–40 karakter olmalı; İngilizce harf, rakam, nokta, tire kullanın.", 400);
    return clean;
}
// Like AccountFeatures.Money but zero is allowed: 0 gives 0, 99.99 gives 9999, and 1.005 is
// refused.
static long Price(decimal value)
{
    if (value < 0 || value > 10000000 || decimal.Round(value, 2) != value)
        throw new DomainError("Tutar 0–10.000.000 TL arasında, en fazla iki ondalık basamaklı olmalı.", 400);
    return decimal.ToInt64(value * 100);
}
// The phone must contain 10 to 15 digits; spaces, plus signs and other characters are ignored in
// the count.
static void ValidateCustomer(CustomerInput i)
{
    Required(i.Name, "Müşteri adı"); Required(i.Phone, "Telefon");
    var digits = i.Phone.Count(char.IsDigit);
    if (digits < 10 || digits > 15) throw new DomainError("Geçerli bir telefon numarası yazın.", 400);
}
// Price is called here only for its range check and its result is discarded; the customer must
// exist, and a technician, when given, must be an active user.
void ValidateTicket(TicketInput i)
{
    Required(i.Brand, "Marka"); Required(i.Model, "Model"); Required(i.Issue, "Arıza açıklaması"); Price(i.Price);
    if (!statuses.Contains(i.Status)) throw new DomainError("Geçersiz servis durumu.", 400);
    if (i.Priority is not ("Normal" or "Acil")) throw new DomainError("Geçersiz öncelik.", 400);
    CategoryFeatures.Resolve(db, i.Category);
    if (db.ScalarLong("SELECT count(*) FROM customers WHERE id=$id", ("$id", i.CustomerId)) == 0) throw new DomainError("Müşteri seçin.", 400);
    if (i.TechnicianId.HasValue && db.ScalarLong("SELECT count(*) FROM users WHERE id=$id AND active=1", ("$id", i.TechnicianId)) == 0)
        throw new DomainError("Aktif bir teknisyen seçin.", 400);
}

(string, object?)[] TicketValues(TicketInput i) => new (string, object?)[] {
    ("$customerId", i.CustomerId), ("$category", CategoryFeatures.Resolve(db, i.Category)), ("$brand", i.Brand.Trim()), ("$model", i.Model.Trim()),
    ("$serial", i.Serial ?? ""), ("$issue", i.Issue.Trim()), ("$accessories", i.Accessories ?? ""),
    ("$status", i.Status), ("$priority", i.Priority), ("$technicianId", i.TechnicianId), ("$price", Price(i.Price)), ("$notes", i.Notes ?? "")
};
    }
}
