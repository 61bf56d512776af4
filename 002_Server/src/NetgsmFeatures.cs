/*
 * Adds SMS sending and WhatsApp drafts for service tickets, built on one settings row and a
 * notifications table. Read loads the stored Netgsm configuration and unprotects its password, and
 * the settings, header and SMS endpoints and PublicStatus all start from it. The settings endpoint
 * saves changes under a version check. The ticket endpoints normalize the customer's phone and
 * record a notification row; for SMS they then send through NetgsmGateway and store the result.
 * Initialize creates the table the ticket endpoints write to.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.DataProtection;

static class NetgsmFeatures
{
    public const string DefaultTemplate = "Merhaba {musteri}, {servis} numaralı {cihaz} cihazınızın işlemi tamamlandı, teslim almaya hazırdır. {firma}";

    /// <summary>
    /// requestId is UNIQUE, but SQLite lets many rows hold NULL there, so WhatsApp drafts, which
    /// insert no requestId, never conflict with each other.
    /// </summary>
    public static void Initialize(Store db) => db.Execute("CREATE TABLE IF NOT EXISTS notifications(id INTEGER PRIMARY KEY AUTOINCREMENT,ticketId INTEGER NOT NULL REFERENCES tickets(id),channel TEXT NOT NULL,phone TEXT NOT NULL,message TEXT NOT NULL,status TEXT NOT NULL,providerId TEXT NOT NULL DEFAULT '',createdAt TEXT NOT NULL,userId INTEGER NOT NULL REFERENCES users(id),requestId TEXT UNIQUE);\nCREATE INDEX IF NOT EXISTS ix_notifications_ticket ON notifications(ticketId,id);");
    /// <summary>
    /// Expects ctx.Items["user"] to hold a dictionary with "id" and "role" entries; the cast throws
    /// if that item is missing or of another type.
    /// </summary>
    static long User(HttpContext ctx) => Convert.ToInt64(((Dictionary<string,object?>)ctx.Items["user"]!)["id"]);
    static bool IsAdmin(HttpContext ctx) => Convert.ToString(((Dictionary<string,object?>)ctx.Items["user"]!)["role"]) == "admin";
    static void Admin(HttpContext ctx) { if (!IsAdmin(ctx)) throw new DomainError("Bu ekran yalnızca yöneticilere açıktır.", 403); }
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// One shared client for every provider call; a request running past 20 seconds is cancelled
    /// and surfaces as TaskCanceledException, which the header endpoint turns into a 504.
    /// </summary>
    static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>
    /// Returns a default config (Version 0, disabled, default template) when no row exists. The
    /// stored Password is protected text, and the returned one is plaintext.
    /// </summary>
    static NetgsmConfig Read(Store db, IDataProtector protector)
    {
        var row = db.One("SELECT value FROM settings WHERE key='netgsm'");
        if (row?.GetValueOrDefault("value") is not string text) return new();
        var value = JsonSerializer.Deserialize<NetgsmConfig>(text, Json)!;
        // If unprotecting fails, for example after the protection keys change, the config comes
        // back disabled with an empty password rather than throwing, so callers see SMS as
        // unavailable.
        if (!string.IsNullOrEmpty(value.Password)) try { value = value with { Password = protector.Unprotect(value.Password) }; }
        catch { return value with { Password = "", Enabled = false }; }
        return value;
    }

    public static object PublicStatus(Store db, IDataProtector protector, HttpContext ctx)
    {
        var c = Read(db, protector);
        // SMS is offered only when the config is enabled, a password is present, and the caller is
        // an admin or staff sending is allowed.
        return new { template=c.Template, smsAvailable=c.Enabled && c.Password.Length>0 && (IsAdmin(ctx)||c.AllowStaff) };
    }
    public static void Map(WebApplication app, Store db, IDataProtector protector)
    {
        app.MapGet("/api/integrations/netgsm", (HttpContext ctx) => { Admin(ctx); var c=Read(db,protector); return Results.Ok(new { c.Usercode, c.Header, c.Enabled, c.AllowStaff, c.IysFilter, c.Template, c.Version, hasPassword=c.Password.Length>0 }); });
        app.MapPut("/api/integrations/netgsm", (NetgsmConfig input, HttpContext ctx) =>
        {
            Admin(ctx);
            // A null Header or Password makes its lifted comparison false, so the request is
            // rejected as invalid; a null Usercode counts as length 0 and passes.
            var valid = (input.Usercode?.Length ?? 0) <= 40 && !(input.Usercode?.Any(char.IsControl) ?? false) && input.Header?.Length <= 11 && !input.Header.Any(char.IsControl) && input.Password?.Length <= 128 && !string.IsNullOrWhiteSpace(input.Template) && input.Template.Length <= 700;
            if (!valid || input.IysFilter is not ("0" or "11" or "12")) throw new DomainError("Netgsm ayarlarını kontrol edin.", 400);
            // First version check. The client must send back the Version it last read, so a save
            // based on stale settings fails with 409.
            var current=Read(db,protector); if (current.Version!=input.Version) throw new DomainError("Ayarlar değiştirildi. Sayfayı yenileyin.",409);
            // An empty password in the request keeps the stored one, letting admins edit other
            // fields without re-entering the secret.
            var password=input.Password.Length>0?input.Password:current.Password;
            if (input.Enabled && (string.IsNullOrWhiteSpace(input.Usercode) || password.Length==0 || input.Header.Trim().Length<3)) throw new DomainError("Etkinleştirmek için kullanıcı numarası, API şifresi ve onaylı başlık gerekir.",400);
            // The password is stored protected, and Version is bumped, e.g. from 3 to 4, so the
            // next editor must send 4.
            var saved=input with {Password=password.Length>0?protector.Protect(password):"", Usercode=input.Usercode?.Trim()??"", Header=input.Header.Trim(), Version=current.Version+1};
            // Repeats the version check inside the write transaction, because another save may
            // have committed after the earlier Read. A missing row counts as version 0, which
            // matches Read's default.
            db.Write((c,tx)=>{ var now=DocumentFeatures.One(c,tx,"SELECT value FROM settings WHERE key='netgsm'"); var actual=now?.GetValueOrDefault("value") is string s?JsonSerializer.Deserialize<NetgsmConfig>(s,Json)!.Version:0; if(actual!=current.Version) throw new DomainError("Ayarlar değiştirildi. Sayfayı yenileyin.",409); Store.Execute(c,tx,"INSERT INTO settings(key,value) VALUES('netgsm',$value) ON CONFLICT(key) DO UPDATE SET value=excluded.value",("$value",JsonSerializer.Serialize(saved,Json))); });
            db.Log(User(ctx),"Netgsm ayarları güncellendi",input.Enabled?"SMS etkin":"SMS pasif");
            return Results.Ok(new { ok=true });
        });
        app.MapPost("/api/integrations/netgsm/headers", async(HttpContext ctx)=>
        {
            Admin(ctx); var config=Read(db,protector); if(config.Password.Length==0 || string.IsNullOrWhiteSpace(config.Usercode)) throw new DomainError("Önce Netgsm hesap bilgilerini kaydedin.",400);
            try
            {
                using var request=NetgsmGateway.Request(config,HttpMethod.Get,"msgheader");
                using var response=await Client.SendAsync(request);
                var text=await response.Content.ReadAsStringAsync();
                using var json=JsonDocument.Parse(text); var root=json.RootElement;
                // Success needs both an HTTP success status and a "code" property whose text is
                // exactly "00"; anything else becomes a 400 with a generic message.
                if(!response.IsSuccessStatusCode || !root.TryGetProperty("code",out var code) || code.ToString()!="00") throw new DomainError("Netgsm başlık sorgusu başarısız. API yetkisi ve hesap bilgilerini kontrol edin.",400);
                return Results.Ok(new { headers=root.GetProperty("msgheaders").EnumerateArray().Select(e=>e.GetString()).ToArray() });
            }
            catch(HttpRequestException) { throw new DomainError("Netgsm servisine ulaşılamadı.",502); }
            catch(TaskCanceledException) { throw new DomainError("Netgsm sorgusu zaman aşımına uğradı.",504); }
            catch(JsonException) { throw new DomainError("Netgsm yanıtı okunamadı.",502); }
        });
        // Returns at most the ten newest notifications for the ticket, newest first, for SMS and
        // WhatsApp alike.
        app.MapGet("/api/tickets/{id:long}/messages", (long id)=>Results.Ok(db.Query("SELECT channel,phone,message,status,providerId,createdAt FROM notifications WHERE ticketId=$id ORDER BY id DESC LIMIT 10",("$id",id))));
        app.MapPost("/api/tickets/{id:long}/whatsapp-draft", (long id, DraftMessage input, HttpContext ctx) =>
        {
            // Phone is normalized with sms=false, so any international number of 10 to 15 digits
            // is accepted and kept with its country code.
            ValidateMessage(input.Message); var ticket=Ticket(db,id); var phone=Phone(Convert.ToString(ticket["phone"])!,false);
            db.Insert("INSERT INTO notifications(ticketId,channel,phone,message,status,createdAt,userId) VALUES($id,'whatsapp',$phone,$message,'draft',$now,$user)",("$id",id),("$phone",phone),("$message",input.Message),("$now",DateTime.UtcNow.ToString("O")),("$user",User(ctx)));
            return Results.Ok(new{ok=true});
        });
        app.MapPost("/api/tickets/{id:long}/sms", async(long id, SendSms input, HttpContext ctx) =>
        {
            var config=Read(db,protector); if(!config.Enabled || config.Password.Length==0) throw new DomainError("Yönetici Netgsm bağlantısını etkinleştirmelidir.",400);
            if(!IsAdmin(ctx) && !config.AllowStaff) throw new DomainError("SMS gönderimi için yönetici yetkisi gerekir.",403);
            if(!input.Confirm) throw new DomainError("SMS gönderimini onaylamalısınız.",400); ValidateMessage(input.Message);
            if(!Guid.TryParse(input.RequestId,out _)) throw new DomainError("Geçersiz gönderim anahtarı.",400);
            // previous and notificationId are filled inside the transaction and read after it
            // commits.
            var ticket=Ticket(db,id); var phone=Phone(Convert.ToString(ticket["phone"])!,true); long notificationId=0; Dictionary<string,object?>? previous=null;
            db.Write((connection,tx)=>{
                // requestId makes the send idempotent: a retry with the same key returns the
                // earlier row's status instead of sending again, as long as the ticket and message
                // match.
                previous=DocumentFeatures.One(connection,tx,"SELECT id,status,ticketId,message FROM notifications WHERE requestId=$key",("$key",input.RequestId));
                if(previous is not null)
                {
                    if(Convert.ToInt64(previous["ticketId"])!=id || Convert.ToString(previous["message"])!=input.Message) throw new DomainError("Bu gönderim anahtarı başka bir mesajda kullanılmış.",409);
                    return;
                }
                // Even with a fresh key, the same message to the same ticket is refused if a row
                // from the last five minutes is still queued, sending or unknown. The ISO "O"
                // strings are all UTC and share one format, so the text comparison orders them by
                // time.
                if(Store.Long(connection,tx,"SELECT COUNT(*) FROM notifications WHERE ticketId=$id AND channel='sms' AND message=$message AND createdAt>$since AND status IN ('queued','sending','unknown')",("$id",id),("$message",input.Message),("$since",DateTime.UtcNow.AddMinutes(-5).ToString("O")))>0) throw new DomainError("Bu mesaj kısa süre önce işleme alındı. Önce gönderim geçmişini ve Netgsm panelini kontrol edin.",409);
                // The row is written as 'sending' before the provider call, so a crash mid-send
                // leaves a visible record that the duplicate check above still counts.
                Store.Execute(connection,tx,"INSERT INTO notifications(ticketId,channel,phone,message,status,createdAt,userId,requestId) VALUES($id,'sms',$phone,$message,'sending',$now,$user,$key)",("$id",id),("$phone",phone),("$message",input.Message),("$now",DateTime.UtcNow.ToString("O")),("$user",User(ctx)),("$key",input.RequestId));
                notificationId=Store.Long(connection,tx,"SELECT last_insert_rowid()");
            });
            if(previous is not null) return Results.Ok(new{status=Convert.ToString(previous["status"])!,message="Bu gönderim daha önce işleme alındı. Geçmişi kontrol edin; tekrar gönderilmedi."});
            // The provider call happens after the transaction commits, so no database lock is held
            // during the network wait.
            var outcome=await NetgsmGateway.SendAsync(Client,config,phone,input.Message,input.RequestId);
            db.Execute("UPDATE notifications SET status=$status,providerId=$job WHERE id=$id",("$status",outcome.Status),("$job",outcome.JobId),("$id",notificationId));
            db.Log(User(ctx),"SMS işlemi",$"{ticket["code"]} · {outcome.Status}");
            return Results.Ok(new{status=outcome.Status,message=outcome.Message});
        });
    }
    /// <summary>
    /// Accepts 1 to 883 characters; whitespace-only text is rejected.
    /// </summary>
    static void ValidateMessage(string message) { if(string.IsNullOrWhiteSpace(message) || message.Length>883) throw new DomainError("Mesaj 1–883 karakter olmalı.",400); }
    static Dictionary<string,object?> Ticket(Store db,long id)=>db.One("SELECT t.code,c.phone FROM tickets t JOIN customers c ON c.id=t.customerId WHERE t.id=$id",("$id",id)) ?? throw new DomainError("Servis bulunamadı.",404);
    /// <summary>
    /// Example: "0532 123 45 67" becomes "05321234567", then "905321234567" because it has 11
    /// digits starting with 0. It passes both patterns, and with sms=true the result is
    /// "5321234567".
    /// </summary>
    public static string Phone(string value,bool sms){ var d=Regex.Replace(value,"[^0-9]","");
        // A "00" international prefix is dropped, so "0090…" becomes "90…".
        if(d.StartsWith("00"))d=d[2..];
        // Eleven digits with a leading 0 take that 0 off and gain a 90 prefix.
        if(d.Length==11 && d.StartsWith('0'))d="90"+d[1..];
        // Ten digits starting with 5 gain a 90 prefix.
        if(d.Length==10 && d.StartsWith('5'))d="90"+d;
        if(!Regex.IsMatch(d,"^[1-9][0-9]{9,14}$")) throw new DomainError("Müşterinin telefon numarasını kontrol edin.",400);
        if(sms && !Regex.IsMatch(d,"^905[0-9]{9}$")) throw new DomainError("Bu sürümde SMS için Türkiye cep telefonu numarası gerekir.",400);
        // SMS numbers lose the leading "90" and WhatsApp numbers keep the full international form.
        return sms ? d[2..] : d;
    }
}
/// <summary>
/// Stored as JSON under settings key 'netgsm' using web (camelCase) naming. Version starts at 0 and
/// goes up by one on each save, and it drives the optimistic concurrency checks.
/// </summary>
internal record NetgsmConfig
{
    public string Usercode { get; init; } = "";
    public string Password { get; init; } = "";
    public string Header { get; init; } = "";
    public bool Enabled { get; init; }
    public bool AllowStaff { get; init; }
    public string IysFilter { get; init; } = "0";
    public string Template { get; init; } = NetgsmFeatures.DefaultTemplate;
    public int Version { get; init; }
}
internal record DraftMessage(string Message);
