/*
 * Records second-hand goods bought from sellers and serves HTTP endpoints to list, view, create
 * and cancel them, all backed by one table. Initialize must run before Map so the table and its
 * indexes exist. Incoming forms pass through Normalize and its Text and Day helpers before
 * anything is hashed or stored, so columns and the frozen JSON snapshot hold trimmed, uppercased,
 * canonical values. Creation is idempotent per client request id, and cancellation is limited to
 * admins, checks the record version and may be repeated with the same reason.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;

internal static class SecondHandFeatures
{
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Allowed condition values. Normalize compares the uppercased input against these exactly, so
    /// entries must stay in the form Text produces.
    /// </summary>
    static readonly string[] Conditions = { "ÇOK İYİ", "İYİ", "ORTA", "ARIZALI", "PARÇA AMAÇLI" };

    /// <summary>
    /// Creates the table only if it is missing. The amount column holds hundredths (kuruş) as an
    /// integer, and snapshot holds the whole JSON document frozen at creation. The
    /// (status,purchaseDate,id) index matches the list filter and its newest-first order.
    /// </summary>
    public static void Initialize(Store db) => db.Execute(@"
CREATE TABLE IF NOT EXISTS secondHandPurchases(
    id INTEGER PRIMARY KEY AUTOINCREMENT,number TEXT NOT NULL UNIQUE,requestId TEXT NOT NULL UNIQUE,
    requestHash TEXT NOT NULL,createdBy INTEGER NOT NULL REFERENCES users(id),createdAt TEXT NOT NULL,
    purchaseDate TEXT NOT NULL,sellerName TEXT NOT NULL,sellerPhone TEXT NOT NULL,
    category TEXT NOT NULL,brand TEXT NOT NULL,model TEXT NOT NULL,serial TEXT NOT NULL,
    amount INTEGER NOT NULL CHECK(amount>0),snapshot TEXT NOT NULL,
    version INTEGER NOT NULL DEFAULT 1,status TEXT NOT NULL DEFAULT 'active' CHECK(status IN ('active','cancelled')),
    cancelledAt TEXT,cancelledBy INTEGER REFERENCES users(id),cancelReason TEXT NOT NULL DEFAULT '');
CREATE INDEX IF NOT EXISTS ix_secondhand_date ON secondHandPurchases(purchaseDate,id);
CREATE INDEX IF NOT EXISTS ix_secondhand_status_date ON secondHandPurchases(status,purchaseDate,id);");
    /// <summary>
    /// Returns the user dictionary kept in the request items. The create and cancel endpoints read
    /// its id, name and role keys.
    /// </summary>
    static Dictionary<string, object?> User(HttpContext ctx) => (Dictionary<string, object?>)ctx.Items["user"]!;

    /// <summary>
    /// Trims, uppercases through BusinessText.Upper, then checks length on the uppercased result.
    /// Null becomes empty, which passes unless required. For example, "  abc " returns "ABC".
    /// </summary>
    static string Text(string? value, string label, int max, bool required = false)
    {
        var result = BusinessText.Upper((value ?? "").Trim());
        if (result.Length > max || (required && result.Length == 0)) throw new DomainError($"{label} alanını kontrol edin (en fazla {max} karakter).");
        return result;
    }

    static string Day(string value, string label)
    {
        // Requires exactly yyyy-MM-dd with a year from 1900 to 9998. It returns the canonical form
        // so stored dates sort and compare correctly as plain strings.
        if (!DateOnly.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day) || day.Year is < 1900 or > 9998)
            throw new DomainError(label + " için geçerli bir tarih seçin.");
        return day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    static SecondHandInput Normalize(SecondHandInput input)
    {
        // RequestId must be a hyphenated GUID. It is rewritten in lowercase D form, so the same id
        // sent in different letter case hits the same unique row.
        if (!Guid.TryParseExact(input.RequestId, "D", out var request)) throw new DomainError("Geçerli işlem kimliği gerekir. Formu yeniden açın.");
        // Refusing more than two decimals keeps the later ×100 conversion to kuruş exact: 1250.50
        // becomes 125050, while 1250.505 is rejected.
        if (input.Amount <= 0 || input.Amount > 10000000 || decimal.Round(input.Amount, 2) != input.Amount)
            throw new DomainError("Alış bedeli 0'dan büyük ve en fazla 10.000.000 TL olmalı; kuruş iki basamak olmalıdır.");
        var condition = Text(input.Condition, "Kondisyon", 40, true);
        if (!Conditions.Contains(condition)) throw new DomainError("Geçerli bir kondisyon seçin.");
        var phone = (input.SellerPhone ?? "").Trim();
        // The phone is trimmed but not uppercased. It needs 7 to 15 digits and may otherwise
        // contain only space, +, parentheses, hyphen, dot or slash. For example, "+90 (212)
        // 555-12-34" has 12 digits and passes.
        if (phone.Length > 40 || phone.Count(char.IsDigit) is < 7 or > 15 || phone.Any(c => !char.IsDigit(c) && !" +()-./".Contains(c)))
            throw new DomainError("Satıcının iletişim numarasını kontrol edin.");
        // Every text field goes through Text, so the hash and snapshot see normalized values only.
        // Two submissions differing just in letter case or surrounding spaces therefore hash the
        // same.
        return input with
        {
            RequestId = request.ToString("D"), PurchaseDate = Day(input.PurchaseDate, "Alım tarihi"), SellerName = Text(input.SellerName, "Satıcı adı", 200, true),
            SellerPhone = phone, SellerAddress = Text(input.SellerAddress, "Satıcı adresi", 1000), Category = Text(input.Category, "Ürün kategorisi", 100, true),
            Brand = Text(input.Brand, "Marka", 120, true), Model = Text(input.Model, "Model / ürün adı", 200, true), Serial = Text(input.Serial, "Seri numarası / IMEI", 150),
            Condition = condition, Description = Text(input.Description, "Ürün durumu", 2000), Accessories = Text(input.Accessories, "Aksesuarlar", 1500),
            PaymentNote = Text(input.PaymentNote, "Ödeme açıklaması", 500), ReceivedBy = Text(input.ReceivedBy, "Teslim alan yetkili", 150, true),
            Notes = Text(input.Notes, "Ek notlar", 2000)
        };
    }

    /// <summary>
    /// Loads one record or throws a 404 DomainError. The stored snapshot string is parsed into a
    /// JSON element under "document" and the raw column is removed, so the response nests the
    /// frozen document as JSON.
    /// </summary>
    static object Detail(Store db, long id)
    {
        var row = db.One("SELECT id,number,version,status,createdAt,cancelledAt,cancelReason,snapshot FROM secondHandPurchases WHERE id=$id", ("$id", id)) ?? throw new DomainError("Alım kaydı bulunamadı.", 404);
        row["document"] = JsonSerializer.Deserialize<JsonElement>((string)row["snapshot"]!);
        row.Remove("snapshot");
        return row;
    }

    public static void Map(WebApplication app, Store db)
    {
        app.MapGet("/api/secondhand-purchases", (HttpContext ctx) =>
        {
            // An empty query value means no filter. The SQL tests each parameter against '' rather
            // than building the WHERE clause dynamically.
            var q = ctx.Request.Query;
            // Search is uppercased through Text because instr is case-sensitive and stored columns
            // are uppercased.
            var search = Text(q["q"].ToString(), "Arama", 100);
            var from = q["from"].ToString(); var to = q["to"].ToString(); var status = q["status"].ToString(); var pageText = q["page"].ToString();
            if (from.Length > 0) from = Day(from, "Başlangıç");
            if (to.Length > 0) to = Day(to, "Bitiş");
            // An ordinal string comparison is valid here because both dates were canonicalized to
            // yyyy-MM-dd.
            if (from.Length > 0 && to.Length > 0 && string.CompareOrdinal(from, to) > 0) throw new DomainError("Başlangıç tarihi bitişten sonra olamaz.");
            if (status is not ("" or "active" or "cancelled")) throw new DomainError("Geçersiz kayıt durumu.");
            // Page defaults to 1. The cap of 100000 keeps the offset (page-1)*25 at most 2499975.
            var page = 1; if (pageText.Length > 0 && (!int.TryParse(pageText, out page) || page < 1 || page > 100000)) throw new DomainError("Geçersiz sayfa.");
            var filter = new[] { ("$from", (object?)from), ("$to", to), ("$status", status), ("$q", search) };
            // The summary counts every matching row, not just this page. amount sums active rows
            // only, in kuruş, and COALESCE turns SUM's null on no matches into 0.
            var summary = db.One(@"SELECT COUNT(*) total,COALESCE(SUM(CASE WHEN status='active' THEN 1 ELSE 0 END),0) active,COALESCE(SUM(CASE WHEN status='cancelled' THEN 1 ELSE 0 END),0) cancelled,COALESCE(SUM(CASE WHEN status='active' THEN amount ELSE 0 END),0) amount FROM secondHandPurchases WHERE ($from='' OR purchaseDate>=$from) AND ($to='' OR purchaseDate<=$to) AND ($status='' OR status=$status) AND ($q='' OR instr(number||' '||sellerName||' '||sellerPhone||' '||brand||' '||model||' '||serial,$q)>0)", filter)!;
            // Uses the same WHERE clause as the summary so totals and rows agree. Rows come 25 per
            // page, newest purchase date first, with id breaking ties.
            var rows = db.Query(@"SELECT id,number,purchaseDate,sellerName,sellerPhone,category,brand,model,serial,amount,status,version FROM secondHandPurchases WHERE ($from='' OR purchaseDate>=$from) AND ($to='' OR purchaseDate<=$to) AND ($status='' OR status=$status) AND ($q='' OR instr(number||' '||sellerName||' '||sellerPhone||' '||brand||' '||model||' '||serial,$q)>0) ORDER BY purchaseDate DESC,id DESC LIMIT 25 OFFSET $offset", [.. filter, ("$offset", (page - 1) * 25)]);
            return Results.Ok(new { rows, total = Convert.ToInt64(summary["total"]), active = Convert.ToInt64(summary["active"]), cancelled = Convert.ToInt64(summary["cancelled"]), amount = Convert.ToInt64(summary["amount"]), page, pageSize = 25 });
        });

        app.MapGet("/api/secondhand-purchases/{id:long}", (long id) => Results.Ok(Detail(db, id)));

        app.MapPost("/api/secondhand-purchases", (SecondHandInput input, HttpContext ctx) =>
        {
            input = Normalize(input);
            // Fingerprint of the normalized form serialized with web defaults. It tells a resend
            // of the same form apart from reuse of its request id for different content.
            var hash = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(input, Json)));
            var user = User(ctx); var userId = Convert.ToInt64(user["id"]); long id = 0;
            db.Write((c, tx) =>
            {
                // The lookup and the insert share one write callback, so a resent request returns
                // the first record's id instead of creating a duplicate. Different content or a
                // different user yields 409.
                var existing = DocumentFeatures.One(c, tx, "SELECT id,requestHash,createdBy FROM secondHandPurchases WHERE requestId=$request", ("$request", input.RequestId));
                if (existing is not null)
                {
                    if (Convert.ToString(existing["requestHash"]) != hash || Convert.ToInt64(existing["createdBy"]) != userId) throw new DomainError("Bu işlem kimliği farklı bir kayıt için kullanıldı. Yeni form açın.", 409);
                    id = Convert.ToInt64(existing["id"]); return;
                }
                // The next id is the highest existing id plus one, read inside the write and
                // inserted explicitly; it also numbers the document.
                id = Store.Long(c, tx, "SELECT COALESCE(MAX(id),0)+1 FROM secondHandPurchases");
                // The number combines the server's local two-digit year with the id padded to five
                // digits, so id 42 gives ALM-yy-00042. createdAt is UTC in round-trip format.
                var number = $"ALM-{DateTime.Now:yy}-{id:00000}"; var now = DateTimeOffset.UtcNow.ToString("O");
                var business = DocumentFeatures.One(c, tx, "SELECT value FROM settings WHERE key='business'")?.GetValueOrDefault("value");
                // A missing or null documentOptions setting falls back to default options.
                var options = DocumentFeatures.One(c, tx, "SELECT value FROM settings WHERE key='documentOptions'")?.GetValueOrDefault("value") is string optionJson
                    ? JsonSerializer.Deserialize<DocumentOptions>(optionJson, Json) ?? new() : new();
                // Freezes the business name, options, issuer name and normalized input at
                // creation, so later settings changes do not alter an issued document. The request
                // id is blanked and the amount is stored in kuruş.
                var snapshot = JsonSerializer.Serialize(new { number, createdAt = now, business = business as string ?? "ÖRNEK İŞLETME", options, input = input with { RequestId = "" }, amount = (long)(input.Amount * 100), issuedBy = Convert.ToString(user["name"]) }, Json);
                Store.Execute(c, tx, @"INSERT INTO secondHandPurchases(id,number,requestId,requestHash,createdBy,createdAt,purchaseDate,sellerName,sellerPhone,category,brand,model,serial,amount,snapshot) VALUES($id,$number,$request,$hash,$user,$now,$date,$seller,$phone,$category,$brand,$model,$serial,$amount,$snapshot)",
                    ("$id", id), ("$number", number), ("$request", input.RequestId), ("$hash", hash), ("$user", userId), ("$now", now), ("$date", input.PurchaseDate), ("$seller", input.SellerName), ("$phone", input.SellerPhone), ("$category", input.Category), ("$brand", input.Brand), ("$model", input.Model), ("$serial", input.Serial), ("$amount", (long)(input.Amount * 100)), ("$snapshot", snapshot));
                // The activity entry is written in the same transaction, with the number and
                // seller name as detail.
                Store.Execute(c, tx, "INSERT INTO activity(userId,title,detail,createdAt) VALUES($user,'İkinci el ürün alındı',$detail,$now)", ("$user", userId), ("$detail", number + " · " + input.SellerName), ("$now", now));
            });
            return Results.Ok(new { id });
        });

        app.MapPost("/api/secondhand-purchases/{id:long}/cancel", (long id, CancelSecondHand input, HttpContext ctx) =>
        {
            // The role check runs before any database work; non-admins get 403.
            var user = User(ctx); if (Convert.ToString(user["role"]) != "admin") throw new DomainError("Alım kaydını yalnızca yönetici iptal edebilir.", 403);
            var reason = Text(input.Reason, "İptal gerekçesi", 500, true);
            db.Write((c, tx) =>
            {
                var current = DocumentFeatures.One(c, tx, "SELECT * FROM secondHandPurchases WHERE id=$id", ("$id", id)) ?? throw new DomainError("Alım kaydı bulunamadı.", 404);
                // Repeating a cancel with the same normalized reason returns ok without changes. A
                // different reason on an already cancelled record gives 409.
                if (Convert.ToString(current["status"]) == "cancelled") { if (Convert.ToString(current["cancelReason"]) == reason) return; throw new DomainError("Kayıt zaten iptal edilmiş.", 409); }
                // The client must send the version it saw. The update increments it, so a second
                // submission based on the old version fails.
                if (Convert.ToInt32(current["version"]) != input.Version) throw new DomainError("Kayıt başka kullanıcı tarafından değişti. Yeniden açın.", 409);
                var now = DateTimeOffset.UtcNow.ToString("O");
                Store.Execute(c, tx, "UPDATE secondHandPurchases SET status='cancelled',cancelledAt=$now,cancelledBy=$user,cancelReason=$reason,version=version+1 WHERE id=$id", ("$id", id), ("$now", now), ("$user", user["id"]), ("$reason", reason));
                Store.Execute(c, tx, "INSERT INTO activity(userId,title,detail,createdAt) VALUES($user,'İkinci el alım kaydı iptal edildi',$detail,$now)", ("$user", user["id"]), ("$detail", current["number"] + " · " + reason), ("$now", now));
            });
            return Results.Ok(new { ok = true });
        });
    }
}
