/*
 * Keeps the category table that tickets and stock refer to by name. Initialize creates the table
 * and indexes, adds the icon columns when they are absent, and seeds the table once from defaults
 * and names already in use. Resolve maps user input to the stored spelling through a normalized
 * key, and Map exposes admin-only create, update and delete endpoints. Updates and deletes run
 * inside one db.Write transaction behind a version check, and renames or deletions rewrite the
 * category name in tickets and stock so records still match by name.
 */
using Microsoft.AspNetCore.Mvc;
using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

internal static class CategoryFeatures
{
    private static readonly CultureInfo Turkish =
        CultureInfo.GetCultureInfo("tr-TR");

    public static void Initialize(Store db)
    {
        db.Execute("CREATE TABLE IF NOT EXISTS categories(id INTEGER PRIMARY KEY AUTOINCREMENT,"
            + "name TEXT NOT NULL,normalized TEXT NOT NULL UNIQUE,color TEXT NOT NULL DEFAULT '#4484cf',"
            + "version INTEGER NOT NULL DEFAULT 1);\n"
            + "CREATE INDEX IF NOT EXISTS ix_ticket_created ON tickets(createdAt);\n"
            + "CREATE INDEX IF NOT EXISTS ix_ticket_category_created ON tickets(category,createdAt);\n"
            + "CREATE INDEX IF NOT EXISTS ix_payment_created ON payments(createdAt);\n"
            + "CREATE INDEX IF NOT EXISTS ix_stock_category ON stock(category);");
        // SQLite's ADD COLUMN fails when the column already exists, so the current columns are
        // read first and each ALTER runs only on a table that lacks the column.
        var columns = db.Query("PRAGMA table_info(categories)")
            .Select(r => (string)r["name"]!).ToHashSet();
        if (!columns.Contains("icon"))
            db.Execute("ALTER TABLE categories ADD COLUMN icon TEXT NOT NULL DEFAULT 'auto'");
        if (!columns.Contains("iconDataUrl"))
            db.Execute("ALTER TABLE categories ADD COLUMN iconDataUrl TEXT NOT NULL DEFAULT ''");
        // Seeding happens only while the table is empty, so categories an admin later deletes are
        // not recreated at the next start.
        if (db.ScalarLong("SELECT COUNT(*) FROM categories") > 0) return;
        // Names already used by tickets or stock are seeded too. INSERT OR IGNORE keeps the first
        // spelling per key, so defaults win, and records spelled otherwise take the stored name so
        // they match their category exactly.
        var names = new[] { "Bilgisayar", "Beyaz eşya", "Elektronik", "Diğer" }
            .Concat(db.Query("SELECT category name FROM tickets UNION SELECT category name FROM stock")
                .Select(r => (string)r["name"]!));
        db.Write((c, tx) =>
        {
            foreach (var name in names.Where(n => !string.IsNullOrWhiteSpace(n)))
            {
                Store.Execute(c, tx,
                    "INSERT OR IGNORE INTO categories(name,normalized,color) VALUES($name,$key,'#4484cf')",
                    ("$name", name.Trim()), ("$key", Key(name)));
                var stored = DocumentFeatures.One(c, tx, "SELECT name FROM categories WHERE normalized=$key", ("$key", Key(name)))!["name"];
                // $old is the untrimmed original, so a record stored as " bilgisayar " is also
                // rewritten to the stored "Bilgisayar".
                Store.Execute(c, tx, "UPDATE tickets SET category=$name WHERE category=$old", ("$name", stored), ("$old", name));
                Store.Execute(c, tx, "UPDATE stock SET category=$name WHERE category=$old", ("$name", stored), ("$old", name));
            }
        });
    }

    /// <summary>
    /// The unique key trims, folds compatibility forms with NFKC and uppercases by Turkish rules,
    /// so " beyaz eşya " and "Beyaz Eşya" both give "BEYAZ EŞYA" and cannot exist as two
    /// categories.
    /// </summary>
    private static string Key(string name) => name.Trim().Normalize(NormalizationForm.FormKC).ToUpper(Turkish);

    /// <summary>
    /// Returns the stored spelling rather than the caller's, so a ticket saved with "elektronik"
    /// gets the category's exact name. A blank name or an unknown key gives a 400 DomainError.
    /// </summary>
    public static string Resolve(Store db, string name)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new DomainError("Bir kategori seçin.", 400);
        return db.One("SELECT name FROM categories WHERE normalized=$key", ("$key", Key(name)))?["name"] as string
            ?? throw new DomainError("Bu kategori kaldırılmış. Listeyi yenileyip kategori seçin.", 400);
    }

    /// <summary>
    /// The counts match category names exactly, which holds because seeding and renaming rewrite
    /// tickets and stock to the stored name.
    /// </summary>
    public static List<Dictionary<string, object?>> List(Store db) => db.Query(
        "SELECT c.*,(SELECT COUNT(*) FROM tickets t WHERE t.category=c.name) ticketCount,"
        + "(SELECT COUNT(*) FROM stock s WHERE s.category=c.name) stockCount FROM categories c ORDER BY c.id");

    /// <summary>
    /// Reads the id from the user dictionary in HttpContext.Items. A missing entry throws instead
    /// of yielding a default.
    /// </summary>
    private static long User(HttpContext ctx) =>
        Convert.ToInt64(((Dictionary<string, object?>)ctx.Items["user"]!)["id"]);

    private static void Admin(HttpContext ctx)
    {
        if (Convert.ToString(((Dictionary<string, object?>)ctx.Items["user"]!)["role"]) != "admin")
            throw new DomainError("Kategori yönetimi için yönetici yetkisi gerekir.", 403);
    }

    /// <summary>
    /// Length is counted in UTF-16 characters, so 60 is the limit after trimming is not applied.
    /// The colour must be # plus six hex digits, such as "#4484cf", and a null colour is tested as
    /// an empty string and fails.
    /// </summary>
    private static void Validate(CategoryInput i)
    {
        if (string.IsNullOrWhiteSpace(i.Name) || i.Name.Length > 60 || i.Name.Any(char.IsControl)
            || !Regex.IsMatch(i.Color ?? "", "^#[a-fA-F0-9]{6}$"))
            throw new DomainError("Kategori adı 1–60 karakter olmalı ve geçerli bir renk seçilmelidir.", 400);
    }

    /// <summary>
    /// Compared ordinally, so "Laptop" is rejected while "laptop" is accepted.
    /// </summary>
    private static readonly HashSet<string> Icons = new(StringComparer.Ordinal)
    { "auto","custom","laptop","desktop","phone","tablet","tv","appliance","fridge","printer","camera",
      "audio","gamepad","chip","fan","coffee","tool","box" };

    private static void ValidateIcon(string icon, string image)
    {
        if (!Icons.Contains(icon)) throw new DomainError("Geçerli bir kategori simgesi seçin.", 400);
        if (icon != "custom") return;
        // The 90,000-character cap bounds the base64 text before decoding. Index 22 is the length
        // of the "data:image/png;base64," prefix, so only the payload is decoded.
        if (image.Length > 90_000 || !image.StartsWith("data:image/png;base64,", StringComparison.Ordinal))
            throw new DomainError("Kategori simgesi en fazla 64 KB PNG olmalıdır.", 400);
        byte[] bytes;
        try { bytes = Convert.FromBase64String(image[22..]); }
        catch (FormatException) { throw new DomainError("Simge dosyası okunamadı.", 400); }
        // At least 33 bytes are needed to reach the end of the header chunk: 8 signature bytes, a
        // 4-byte length, the 4-byte "IHDR" type, 13 data bytes and a 4-byte CRC. The 65,536-byte
        // cap is the 64 KB in the message.
        if (bytes.Length < 33 || bytes.Length > 65_536
            || !bytes.AsSpan(0, 8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 })
            || !bytes.AsSpan(12, 4).SequenceEqual("IHDR"u8))
            throw new DomainError("Geçerli bir PNG simgesi seçin.", 400);
        // Width and height are big-endian at offsets 16 and 20, so a 256 × 64 image is rejected on
        // its width.
        var w = BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(16, 4));
        var h = BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(20, 4));
        if (w < 1 || w > 128 || h < 1 || h > 128)
            throw new DomainError("Simge en fazla 128 × 128 piksel olabilir.", 400);
    }

    public static void Map(WebApplication app, Store db)
    {
        app.MapPost("/api/categories", (CategoryInput input, HttpContext ctx) =>
        {
            Admin(ctx); Validate(input);
            var icon = input.Icon ?? "auto";
            var image = input.IconDataUrl ?? "";
            ValidateIcon(icon, image);
            // Only the "custom" icon keeps its image. Any other icon stores an empty string, so an
            // unused image is not kept.
            var id = db.Insert(
                "INSERT INTO categories(name,normalized,color,icon,iconDataUrl) VALUES($name,$key,$color,$icon,$image)",
                ("$name", input.Name.Trim()), ("$key", Key(input.Name)), ("$color", input.Color!),
                ("$icon", icon), ("$image", icon == "custom" ? image : ""));
            db.Log(User(ctx), "Kategori oluşturuldu", input.Name.Trim());
            return Results.Ok(new { id });
        });

        app.MapPut("/api/categories/{id:long}", (long id, CategoryInput input, HttpContext ctx) =>
        {
            Admin(ctx); Validate(input);
            db.Write((c, tx) =>
            {
                var row = DocumentFeatures.One(c, tx, "SELECT * FROM categories WHERE id=$id", ("$id", id))
                    ?? throw new DomainError("Kategori bulunamadı.", 404);
                // Optimistic concurrency: each update bumps version by one. A client that loaded
                // version 3 after another admin saved version 4 gets a 409 and must reload.
                if (Convert.ToInt32(row["version"]) != input.Version)
                    throw new DomainError("Kategori başka bir kullanıcı tarafından değiştirildi. Listeyi yenileyin.", 409);
                // A null Icon or IconDataUrl keeps the stored value, so a client can change the
                // name or colour without resending the image.
                var icon = input.Icon ?? (string)row["icon"]!;
                var image = input.IconDataUrl ?? (string)row["iconDataUrl"]!;
                ValidateIcon(icon, image);
                Store.Execute(c, tx,
                    "UPDATE categories SET name=$name,normalized=$key,color=$color,icon=$icon,iconDataUrl=$image,version=version+1 WHERE id=$id",
                    ("$name", input.Name.Trim()), ("$key", Key(input.Name)), ("$color", input.Color!),
                    ("$icon", icon), ("$image", icon == "custom" ? image : ""), ("$id", id));
                // The comparison is ordinal on the trimmed name, so a pure case change such as
                // "elektronik" to "Elektronik" also rewrites every matching ticket and stock row.
                // Tickets get their version bumped and updatedAt refreshed, while stock gets only
                // a version bump.
                if ((string)row["name"]! != input.Name.Trim())
                {
                    Store.Execute(c, tx,
                        "UPDATE tickets SET category=$name,version=version+1,updatedAt=$now WHERE category=$old",
                        ("$name", input.Name.Trim()), ("$old", row["name"]), ("$now", DateTime.UtcNow.ToString("O")));
                    Store.Execute(c, tx,
                        "UPDATE stock SET category=$name,version=version+1 WHERE category=$old",
                        ("$name", input.Name.Trim()), ("$old", row["name"]));
                }
            });
            // Logging runs only after Write returns, so a conflict or validation error inside the
            // transaction records nothing.
            db.Log(User(ctx), "Kategori düzenlendi", input.Name.Trim());
            return Results.Ok(new { ok = true });
        });

        app.MapDelete("/api/categories/{id:long}", (long id, [FromBody] CategoryDelete input, HttpContext ctx) =>
        {
            Admin(ctx);
            db.Write((c, tx) =>
            {
                var row = (DocumentFeatures.One(c, tx, "SELECT * FROM categories WHERE id=$id", ("$id", id))
                    ?? throw new DomainError("Kategori bulunamadı.", 404));
                if (Convert.ToInt32(row["version"]) != input.Version)
                    throw new DomainError("Kategori değiştirildi. Listeyi yenileyin.", 409);
                // Refuses to delete the last category, so Resolve always has at least one valid
                // target.
                if (Store.Long(c, tx, "SELECT COUNT(*) FROM categories") <= 1)
                    throw new DomainError("En az bir kategori kalmalıdır. Önce yeni kategori oluşturun.", 400);
                long used = Store.Long(c, tx,
                    "SELECT (SELECT COUNT(*) FROM tickets WHERE category=$name)+(SELECT COUNT(*) FROM stock WHERE category=$name)",
                    ("$name", row["name"]));
                if (used > 0)
                {
                    // A category still in use needs a different, existing target. Its tickets and
                    // stock move there in the same transaction before the row is deleted, while an
                    // unused category is deleted directly.
                    if (input.ReplacementId is null || input.ReplacementId == id)
                        throw new DomainError("Kullanılan kategorinin kayıtlarını taşımak için başka bir kategori seçin.", 400);
                    var replacement = DocumentFeatures.One(c, tx, "SELECT name FROM categories WHERE id=$id",
                        ("$id", input.ReplacementId))
                        ?? throw new DomainError("Hedef kategori bulunamadı.", 400);
                    Store.Execute(c, tx,
                        "UPDATE tickets SET category=$name,version=version+1,updatedAt=$now WHERE category=$old",
                        ("$name", replacement["name"]), ("$old", row["name"]), ("$now", DateTime.UtcNow.ToString("O")));
                    Store.Execute(c, tx,
                        "UPDATE stock SET category=$name,version=version+1 WHERE category=$old",
                        ("$name", replacement["name"]), ("$old", row["name"]));
                }
                Store.Execute(c, tx, "DELETE FROM categories WHERE id=$id", ("$id", id));
            });
            db.Log(User(ctx), "Kategori silindi", $"Kategori #{id}; mevcut belgeler korundu");
            return Results.Ok(new { ok = true });
        });
    }
}

/// <summary>
/// Version must equal the stored value on update. A null Icon means "auto" on create and "keep the
/// stored icon" on update.
/// </summary>
internal record CategoryInput(string Name, string Color, int Version,
    string? Icon = null, string? IconDataUrl = null);
/// <summary>
/// ReplacementId may stay null only when no ticket or stock row uses the category.
/// </summary>
internal record CategoryDelete(long? ReplacementId, int Version);
