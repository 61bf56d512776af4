/*
 * Creates the documents table, stores the admin-edited document design settings and issues intake
 * ("acceptance") or handover ("delivery") documents for service tickets. Every write runs inside a
 * Store.Write transaction and uses this file's One helper against the same connection and
 * transaction. Both the settings update and document issuing use version numbers for optimistic
 * concurrency and answer 409 on a mismatch. Each issued document saves a JSON snapshot of the
 * ticket, customer, settings and issuer. The GET endpoint returns that saved snapshot, so later
 * edits to tickets or settings do not change a document already issued.
 */
using System.Buffers.Binary;
using System.Text.Json;
using Microsoft.Data.Sqlite;
internal static class DocumentFeatures
{
    /// <summary>
    /// Web defaults write camelCase property names and read them case-insensitively, so stored
    /// settings and snapshots use camelCase keys.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// The CHECK constraint allows only the two document types, and number is UNIQUE. The indexes
    /// serve lookups by ticket and type and by issue time and type.
    /// </summary>
    public static void Initialize(Store db)
        => db.Execute("""
CREATE TABLE IF NOT EXISTS documents(
    id INTEGER PRIMARY KEY AUTOINCREMENT,number TEXT NOT NULL UNIQUE,
    type TEXT NOT NULL CHECK(type IN ('acceptance','delivery')),
    ticketId INTEGER NOT NULL REFERENCES tickets(id),issuedAt TEXT NOT NULL,
    recipient TEXT NOT NULL DEFAULT '',issuedBy INTEGER NOT NULL REFERENCES users(id),snapshot TEXT NOT NULL);
CREATE INDEX IF NOT EXISTS ix_documents_ticket ON documents(ticketId,type);
CREATE INDEX IF NOT EXISTS ix_documents_date ON documents(issuedAt,type);
""");

    /// <summary>
    /// With no settings row, or JSON that deserializes to null, the result is a DocumentOptions
    /// with default values.
    /// </summary>
    public static DocumentOptions Settings(Store db)
    {
        var value = db.One("SELECT value FROM settings WHERE key='documentOptions'")?.GetValueOrDefault("value") as string;
        return value is null ? new() : JsonSerializer.Deserialize<DocumentOptions>(value, Json) ?? new();
    }

    /// <summary>
    /// Reads only the first row, keyed by column name, with DBNull turned into null. It returns
    /// null when there are no rows. It takes the caller's connection and transaction so that reads
    /// see uncommitted writes made earlier in the same Write.
    /// </summary>
    public static Dictionary<string, object?>? One(SqliteConnection c, SqliteTransaction tx, string sql, params (string, object?)[] p)
    { using var command = Store.Command(c, tx, sql, p); using var reader = command.ExecuteReader();
      if (!reader.Read()) return null;
      var row = new Dictionary<string, object?>();
      for (var i = 0; i < reader.FieldCount; i++) row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
      return row; }

    /// <summary>
    /// Expects ctx.Items["user"] to hold a row dictionary with an "id" column.
    /// </summary>
    static long User(HttpContext ctx) => Convert.ToInt64(((Dictionary<string, object?>)ctx.Items["user"]!)["id"]);
    /// <summary>
    /// Throws 403 unless the user's role column is exactly "admin".
    /// </summary>
    static void Admin(HttpContext ctx) { if (Convert.ToString(((Dictionary<string, object?>)ctx.Items["user"]!)["role"]) != "admin") throw new DomainError("Bu işlem için yönetici yetkisi gerekir.", 403); }

    public static void Map(WebApplication app, Store db)
    {
        // The admin check and validation run before the transaction is opened, so bad input never
        // takes the write lock.
        app.MapPut("/api/document-settings", (DocumentOptions input, HttpContext ctx) =>
        {
            Admin(ctx);
            ValidateOptions(input);
            db.Write((c, tx) =>
            {
                var current = One(c, tx, "SELECT value FROM settings WHERE key='documentOptions'")?.GetValueOrDefault("value") as string;
                var currentOptions = current is null ? new DocumentOptions() : JsonSerializer.Deserialize<DocumentOptions>(current, Json)!;
                // Optimistic lock on the stored version. For example, if the stored version is 3,
                // a client that sends 3 saves version 4. A second client still holding 3 then gets
                // 409.
                if (currentOptions.Version != input.Version) throw new DomainError("Belge ayarları başka bir kullanıcı tarafından değiştirildi. Sayfayı yenileyin.", 409);
                // The version is overwritten with current+1, so any version value the client sends
                // for the new row is ignored.
                Store.Execute(c, tx, "INSERT INTO settings(key,value) VALUES('documentOptions',$value) ON CONFLICT(key) DO UPDATE SET value=excluded.value", ("$value", JsonSerializer.Serialize(input with { Version = currentOptions.Version + 1 }, Json)));
                Store.Execute(c, tx, "INSERT INTO activity(userId,title,detail,createdAt) VALUES($user,'Belge tasarımı güncellendi','Firma, logo ve baskı ayarları',$now)", ("$user", User(ctx)), ("$now", DateTime.UtcNow.ToString("O")));
            });
            return Results.Ok(new { ok = true });
        });

        app.MapPost("/api/tickets/{id:long}/documents", (long id, IssueDocument input, HttpContext ctx) =>
        {
            // Input is normalized first so that every length and emptiness check below sees the
            // normalized text.
            input = BusinessText.Normalize(input);
            if (input.Type is not "acceptance" and not "delivery") throw new DomainError("Geçersiz belge türü.", 400);
            if (input.Type == "delivery" && (string.IsNullOrWhiteSpace(input.Recipient) || input.Recipient.Length > 150)) throw new DomainError("Teslim alan kişinin adını yazın (en fazla 150 karakter).", 400);
            if ((input.Note?.Length ?? 0) > 3000) throw new DomainError("Teslim notu en fazla 3000 karakter olabilir.", 400);
            // Assigned inside the Write lambda and returned after the transaction finishes.
            long documentId = 0;
            db.Write((c, tx) =>
            {
                var t = One(c, tx, "SELECT t.*,u.name technicianName FROM tickets t LEFT JOIN users u ON u.id=t.technicianId WHERE t.id=$id", ("$id", id)) ?? throw new DomainError("Servis bulunamadı.", 404);
                // Retrying a delivery on a ticket that is already delivered returns the latest
                // delivery document. It does this before the version check, so a repeated request
                // does not fail with 409 or create a duplicate.
                if (input.Type == "delivery" && Convert.ToString(t["status"]) == "Teslim edildi")
                {
                    var existing = One(c, tx, "SELECT id FROM documents WHERE ticketId=$id AND type='delivery' ORDER BY id DESC LIMIT 1", ("$id", id));
                    if (existing is not null) { documentId = Convert.ToInt64(existing["id"]); return; }
                }
                if (Convert.ToInt32(t["version"]) != input.Version)
                    throw new DomainError("Servis başka bir kullanıcı tarafından değiştirildi. Listeyi yenileyin.", 409);
                if (Convert.ToString(t["status"]) == "İptal") throw new DomainError("İptal edilmiş servis için belge oluşturulamaz.", 400);
                // Sums all ledger rows for the ticket, so refunds stored as negative amounts would
                // lower the paid total.
                var paid = Store.Long(c, tx, "SELECT COALESCE(SUM(amount),0) FROM paymentLedger WHERE ticketId=$id", ("$id", id));
                var now = DateTime.UtcNow; var nowText = now.ToString("O");
                if (input.Type == "delivery")
                {
                    var status = Convert.ToString(t["status"]);
                    if (status is not ("Teslime hazır" or "Teslim edildi")) throw new DomainError("Önce servis durumunu Teslime hazır olarak kaydedin.", 400);
                    // Blocks delivery while a balance remains, unless AllowDebt is set. For
                    // example, a price of 500 with 300 paid is rejected without the flag.
                    if (Convert.ToInt64(t["price"]) > paid && !input.AllowDebt) throw new DomainError("Açık bakiye var. Tahsilatı tamamlayın veya bakiyeli teslim seçeneğini onaylayın.", 400);
                    Store.Execute(c, tx, "UPDATE tickets SET status='Teslim edildi',updatedAt=$now,version=version+1 WHERE id=$id", ("$id", id), ("$now", nowText));
                    // The in-memory row is updated to match the UPDATE, so the snapshot shows the
                    // delivered status and the new version.
                    t["status"] = "Teslim edildi"; t["updatedAt"] = nowText; t["version"] = Convert.ToInt32(t["version"]) + 1;
                }
                t["paid"] = paid;
                var customer = One(c, tx, "SELECT * FROM customers WHERE id=$id", ("$id", t["customerId"]))!;
                var optionsText = One(c, tx, "SELECT value FROM settings WHERE key='documentOptions'")?.GetValueOrDefault("value") as string;
                var options = optionsText is null ? new DocumentOptions() : JsonSerializer.Deserialize<DocumentOptions>(optionsText, Json)!;
                var businessText = One(c, tx, "SELECT value FROM settings WHERE key='business'")?.GetValueOrDefault("value");
                // Falls back to a fixed default business name when no business setting is a
                // string.
                var business = businessText as string ?? "BrideRio";
                var issuer = One(c, tx, "SELECT name FROM users WHERE id=$id", ("$id", User(ctx)))!["name"];
                // The next id is computed inside the transaction and inserted explicitly, so the
                // document number can include it. For example, id 42 becomes the suffix 00042.
                documentId = Store.Long(c, tx, "SELECT COALESCE(MAX(id),0)+1 FROM documents");
                var prefix = input.Type == "delivery" ? "TSL" : "KBL"; var number = $"{prefix}-{DateTime.Now:yy}-{documentId:00000}";
                // Freezes everything the printed document needs. The recipient is the typed name
                // for a delivery and the customer's name for an acceptance.
                var snapshot = new { number, type = input.Type, business, options, ticket = t, customer, issuedAt = nowText, issuedBy = issuer, recipient = input.Type == "delivery" ? input.Recipient.Trim() : Convert.ToString(customer["name"]), note = input.Note?.Trim() ?? "" };
                Store.Execute(c, tx, "INSERT INTO documents(id,number,type,ticketId,issuedAt,recipient,issuedBy,snapshot) VALUES($id,$number,$type,$ticket,$now,$recipient,$user,$snapshot)", ("$id", documentId), ("$number", number), ("$type", input.Type), ("$ticket", id), ("$now", nowText), ("$recipient", snapshot.recipient), ("$user", User(ctx)), ("$snapshot", JsonSerializer.Serialize(snapshot, Json)));
                Store.Execute(c, tx, "INSERT INTO activity(userId,title,detail,createdAt) VALUES($user,$title,$detail,$now)", ("$user", User(ctx)), ("$title", input.Type == "delivery" ? "Cihaz teslim edildi" : "Kabul belgesi oluşturuldu"), ("$detail", $"{number} · {t["code"]}"), ("$now", nowText));
            });
            return Results.Ok(new { id = documentId });
        });

        // Returns the stored snapshot text unchanged as JSON, or 404 if there is no such document.
        app.MapGet("/api/documents/{id:long}", (long id) => db.One("SELECT snapshot FROM documents WHERE id=$id", ("$id", id)) is { } row ? Results.Content((string)row["snapshot"]!, "application/json") : throw new DomainError("Belge bulunamadı.", 404));
    }

    static void ValidateOptions(DocumentOptions o)
    {
        var lengths = new[] { o.Address, o.Phone, o.Email, o.Website, o.TaxOffice, o.TaxNumber, o.AcceptanceTitle, o.DeliveryTitle, o.AcceptanceText, o.DeliveryText, o.Footer };
        // Every text field must be non-null. Titles must be non-blank and at most 100 characters,
        // and other fields at most 2000.
        if (lengths.Any(t => t is null || t.Length > 2000) || string.IsNullOrWhiteSpace(o.AcceptanceTitle) || string.IsNullOrWhiteSpace(o.DeliveryTitle) || o.AcceptanceTitle.Length > 100 || o.DeliveryTitle.Length > 100) throw new DomainError("Belge metinlerini kontrol edin (başlıklar 100, diğer alanlar en fazla 2000 karakter).", 400);
        if (!System.Text.RegularExpressions.Regex.IsMatch(o.Color ?? "", "^#[0-9a-fA-F]{6}$") || o.Layout is not ("modern" or "classic" or "minimal") || o.Format is not ("a4" or "thermal58" or "thermal72" or "thermal80") || o.FontSize is < 9 or > 14) throw new DomainError("Geçersiz belge tasarım ayarı.", 400);
        if (o.ThermalLayout is not ("receipt" or "boxed" or "minimal") || o.ThermalFontSize is < 8 or > 12) throw new DomainError("Termal şablon ve yazı boyutunu kontrol edin (8–12 pt).", 400);
        if (o.LabelWidth is < 30 or > 110 || o.LabelHeight is < 20 or > 150 || o.LabelFontSize is < 6 or > 12 || o.LabelIssueLimit is < 20 or > 200 || o.LabelLayout is not ("compact" or "banded")) throw new DomainError("Etiket ölçüsü 30–110 × 20–150 mm, yazı boyutu 6–12 pt olmalıdır.", 400);
        // A logo is optional. An empty value skips all image checks.
        if (string.IsNullOrEmpty(o.LogoDataUrl)) return;
        // Caps the data URL length before decoding. Base64 turns 1,048,576 bytes into about
        // 1,398,102 characters, so this limit leaves room for the prefix.
        if (o.LogoDataUrl.Length > 1400000) throw new DomainError("Logo en fazla 1 MB olabilir.", 400);
        var png = o.LogoDataUrl.StartsWith("data:image/png;base64,", StringComparison.Ordinal);
        var jpeg = o.LogoDataUrl.StartsWith("data:image/jpeg;base64,", StringComparison.Ordinal);
        if (!png && !jpeg) throw new DomainError("Logo PNG veya JPEG olmalı.", 400);
        byte[] bytes;
        // Decodes everything after the first comma. Invalid base64 becomes a 400 instead of an
        // unhandled exception.
        try { bytes = Convert.FromBase64String(o.LogoDataUrl[(o.LogoDataUrl.IndexOf(',') + 1)..]); } catch { throw new DomainError("Logo dosyası okunamadı.", 400); }
        // Checks the decoded size and compares the first bytes against the fixed signatures for
        // the declared type. PNG input needs at least 24 bytes because the dimension reads below
        // go up to byte 23.
        if (bytes.Length > 1048576 || png && (bytes.Length < 24 || !bytes.AsSpan(0, 8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 })) || jpeg && (bytes.Length < 4 || bytes[0] != 0xFF || bytes[1] != 0xD8 || bytes[2] != 0xFF)) throw new DomainError("Geçerli bir PNG veya JPEG logo seçin.", 400);
        if (png)
        {
            // Reads the big-endian width and height stored at bytes 16 and 20 of a PNG. Zero or
            // anything above 4096 is rejected.
            var width = BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(16, 4));
            var height = BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(20, 4));
            if (width is 0 or > 4096 || height is 0 or > 4096) throw new DomainError("Logo boyutları en fazla 4096 × 4096 olabilir.", 400);
        }
    }
}

/// <summary>
/// Version must equal the ticket's current version. Recipient is required only for delivery
/// documents.
/// </summary>
internal record IssueDocument(string Type, int Version, string Recipient, string? Note, bool AllowDebt);
