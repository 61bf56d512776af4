/*
 * Keeps running ledgers for customer and supplier accounts in SQLite and serves them over HTTP.
 * Initialize installs tables and triggers that turn customer edits, ticket prices, ticket customer
 * changes and payments into signed entries, and backfills rows that existed earlier. Map's
 * endpoints list balances, maintain supplier accounts, post and reverse manual entries, and export
 * CSV. Amounts are integers in hundredths, positive for debit (the account owes) and negative for
 * credit, so every balance is a plain SUM. An account's version rises on each entry or edit, and
 * write endpoints compare it with the client's copy to refuse stale screens.
 */
using System.Data;
using System.Globalization;
using System.Text;

internal static class AccountFeatures
{
    /// <summary>
    /// Runs the entire schema script in one write transaction. Every statement is guarded by IF NOT
    /// EXISTS, INSERT OR IGNORE or NOT EXISTS, so calling it on each start adds nothing twice. The
    /// script reads or references customers, tickets, payments and users, so those tables must
    /// already exist when it runs.
    /// </summary>
    public static void Initialize(Store db)
    {
        // The price trigger posts the difference of effective prices, where an 'İptal' status
        // counts as zero: raising 40000 to 45000 posts +5000, and cancelling a 45000 ticket posts
        // -45000. Its sourceKey carries the ticket version, so each ticket version yields at most
        // one adjustment. Accounts made by the customer trigger get kind 'customer'; only Map
        // creates 'supplier' accounts.
        db.Write((c, tx) =>
        {
            // sourceKey is unique per source event ('ticket:id:opening', 'payment:id', versioned
            // ticket keys), which lets backfill and triggers skip repeats; reversesId is unique,
            // so an entry can be reversed once. Effective dates are the UTC timestamp shifted
            // three hours, the day boundary Today() uses. In the transfer trigger, transfer-in
            // must run first: it sums the ticket's entries on the old account, and once
            // transfer-out exists that sum is zero and HAVING drops it. Example: service 50000 and
            // receipt -20000 move as +30000 to the new account and -30000 to the old.
            Store.Execute(c, tx, """
CREATE TABLE IF NOT EXISTS accounts(id INTEGER PRIMARY KEY AUTOINCREMENT,customerId INTEGER UNIQUE REFERENCES customers(id),kind TEXT NOT NULL CHECK(kind IN ('customer','supplier')),name TEXT NOT NULL,phone TEXT NOT NULL DEFAULT '',address TEXT NOT NULL DEFAULT '',notes TEXT NOT NULL DEFAULT '',version INTEGER NOT NULL DEFAULT 1,createdAt TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS accountEntries(id INTEGER PRIMARY KEY AUTOINCREMENT,accountId INTEGER NOT NULL REFERENCES accounts(id),kind TEXT NOT NULL,amount INTEGER NOT NULL CHECK(amount<>0),description TEXT NOT NULL,effectiveDate TEXT NOT NULL,createdAt TEXT NOT NULL,userId INTEGER REFERENCES users(id),ticketId INTEGER REFERENCES tickets(id),sourceKey TEXT NOT NULL UNIQUE,requestId TEXT UNIQUE,reversesId INTEGER UNIQUE REFERENCES accountEntries(id));
CREATE INDEX IF NOT EXISTS ix_account_entries_date ON accountEntries(accountId,effectiveDate,id);
CREATE INDEX IF NOT EXISTS ix_account_entries_ticket ON accountEntries(ticketId,accountId);
CREATE TRIGGER IF NOT EXISTS account_customer_insert AFTER INSERT ON customers BEGIN
  INSERT INTO accounts(customerId,kind,name,phone,address,notes,createdAt) VALUES(NEW.id,'customer',NEW.name,NEW.phone,NEW.address,NEW.notes,NEW.createdAt);
END;
CREATE TRIGGER IF NOT EXISTS account_customer_update AFTER UPDATE OF name,phone,address,notes ON customers BEGIN
  UPDATE accounts SET name=NEW.name,phone=NEW.phone,address=NEW.address,notes=NEW.notes,version=version+1 WHERE customerId=NEW.id;
END;
CREATE TRIGGER IF NOT EXISTS account_entry_revision AFTER INSERT ON accountEntries BEGIN
  UPDATE accounts SET version=version+1 WHERE id=NEW.accountId;
END;
INSERT OR IGNORE INTO accounts(customerId,kind,name,phone,address,notes,createdAt) SELECT id,'customer',name,phone,address,notes,createdAt FROM customers;
INSERT OR IGNORE INTO accountEntries(accountId,kind,amount,description,effectiveDate,createdAt,ticketId,sourceKey)
  SELECT a.id,'service',t.price,t.code||' · Servis bedeli (devir)',date(t.createdAt,'+3 hours'),t.createdAt,t.id,'ticket:'||t.id||':opening' FROM tickets t JOIN accounts a ON a.customerId=t.customerId WHERE t.status<>'İptal' AND t.price>0 AND NOT EXISTS(SELECT 1 FROM accountEntries e WHERE e.ticketId=t.id);
INSERT OR IGNORE INTO accountEntries(accountId,kind,amount,description,effectiveDate,createdAt,userId,ticketId,sourceKey)
  SELECT a.id,'service-receipt',-p.amount,t.code||' · Servis tahsilatı · '||p.method,date(p.createdAt,'+3 hours'),p.createdAt,p.userId,t.id,'payment:'||p.id FROM payments p JOIN tickets t ON t.id=p.ticketId JOIN accounts a ON a.customerId=t.customerId;
CREATE TRIGGER IF NOT EXISTS account_ticket_insert AFTER INSERT ON tickets WHEN NEW.price>0 AND NEW.status<>'İptal' BEGIN
  INSERT INTO accountEntries(accountId,kind,amount,description,effectiveDate,createdAt,ticketId,sourceKey) SELECT id,'service',NEW.price,NEW.code||' · Servis bedeli',date(NEW.createdAt,'+3 hours'),NEW.createdAt,NEW.id,'ticket:'||NEW.id||':opening' FROM accounts WHERE customerId=NEW.customerId;
END;
CREATE TRIGGER IF NOT EXISTS account_ticket_transfer AFTER UPDATE OF customerId ON tickets WHEN OLD.customerId<>NEW.customerId BEGIN
  INSERT INTO accountEntries(accountId,kind,amount,description,effectiveDate,createdAt,ticketId,sourceKey)
    SELECT a.id,'transfer',SUM(e.amount),NEW.code||' · Müşteri değişikliği / bakiye devri',date(NEW.updatedAt,'+3 hours'),NEW.updatedAt,NEW.id,'ticket:'||NEW.id||':v'||NEW.version||':transfer-in'
    FROM accounts a JOIN accountEntries e ON e.ticketId=NEW.id JOIN accounts oldAccount ON oldAccount.id=e.accountId AND oldAccount.customerId=OLD.customerId WHERE a.customerId=NEW.customerId GROUP BY a.id HAVING SUM(e.amount)<>0;
  INSERT INTO accountEntries(accountId,kind,amount,description,effectiveDate,createdAt,ticketId,sourceKey)
    SELECT a.id,'transfer',-SUM(e.amount),NEW.code||' · Müşteri değişikliği / bakiye devri',date(NEW.updatedAt,'+3 hours'),NEW.updatedAt,NEW.id,'ticket:'||NEW.id||':v'||NEW.version||':transfer-out'
    FROM accounts a JOIN accountEntries e ON e.accountId=a.id AND e.ticketId=NEW.id WHERE a.customerId=OLD.customerId GROUP BY a.id HAVING SUM(e.amount)<>0;
END;
CREATE TRIGGER IF NOT EXISTS account_ticket_price AFTER UPDATE OF price,status ON tickets WHEN
  (CASE WHEN NEW.status='İptal' THEN 0 ELSE NEW.price END)<>(CASE WHEN OLD.status='İptal' THEN 0 ELSE OLD.price END) BEGIN
  INSERT INTO accountEntries(accountId,kind,amount,description,effectiveDate,createdAt,ticketId,sourceKey)
    SELECT id,'service-adjustment',(CASE WHEN NEW.status='İptal' THEN 0 ELSE NEW.price END)-(CASE WHEN OLD.status='İptal' THEN 0 ELSE OLD.price END),NEW.code||' · Servis bedeli düzeltmesi',date(NEW.updatedAt,'+3 hours'),NEW.updatedAt,NEW.id,'ticket:'||NEW.id||':v'||NEW.version||':price' FROM accounts WHERE customerId=NEW.customerId;
END;
CREATE TRIGGER IF NOT EXISTS account_payment_insert AFTER INSERT ON payments BEGIN
  INSERT INTO accountEntries(accountId,kind,amount,description,effectiveDate,createdAt,userId,ticketId,sourceKey)
    SELECT a.id,'service-receipt',-NEW.amount,t.code||' · Servis tahsilatı · '||NEW.method,date(NEW.createdAt,'+3 hours'),NEW.createdAt,NEW.userId,t.id,'payment:'||NEW.id FROM tickets t JOIN accounts a ON a.customerId=t.customerId WHERE t.id=NEW.ticketId;
END;
""");
        });
    }

    /// <summary>
    /// Reads the caller's id from the user dictionary that Program's middleware stores in ctx.Items
    /// for logged-in /api requests; none of these routes is exempt from login, so it is present
    /// here.
    /// </summary>
    private static long User(HttpContext ctx) => Convert.ToInt64(((Dictionary<string, object?>)ctx.Items["user"]!)["id"]);

    /// <summary>
    /// Throws 403 unless that stored user has role "admin"; only the reversal endpoint calls it, so
    /// the other account endpoints are open to any logged-in user.
    /// </summary>
    private static void Admin(HttpContext ctx)
    {
        if (Convert.ToString(((Dictionary<string, object?>)ctx.Items["user"]!)!["role"]) != "admin")
            throw new DomainError("Ters kayıt için yönetici yetkisi gerekir.", 403);
    }

    public static void Map(WebApplication app, Store db)
    {
        // Lists accounts with period figures, 25 per page; the totals are computed over all
        // filtered rows, not only the page returned.
        app.MapGet("/api/accounts", (string? from, string? to, string? q, string? kind, string? balance, int? page, long? customerId) =>
        {
            var (f, t) = Dates(from, to);
            var all = List(db, f, t, q, kind, balance, customerId);
            // Page count rounds up: 51 rows give (51+24)/25 = 3 pages, so page 9 becomes 3 and
            // page 0 or a missing page becomes 1; with no rows the upper bound is still 1.
            var p = Math.Clamp(page ?? 1, 1, Math.Max(1, (all.Count + 24) / 25));
            // receivable adds only positive closing balances and payable the size of negative
            // ones, so closings of +5000 and -2000 give 5000 and 2000 rather than a net 3000.
            return Results.Ok(new {
                rows = all.Skip((p - 1) * 25).Take(25), total = all.Count, page = p, pageSize = 25, from = f, to = t,
                receivable = all.Sum(r => Math.Max(0, Convert.ToInt64(r["closingBalance"]))),
                payable = all.Sum(r => Math.Max(0, -Convert.ToInt64(r["closingBalance"]))),
                debit = all.Sum(r => Convert.ToInt64(r["debit"])), credit = all.Sum(r => Convert.ToInt64(r["credit"])) });
        });
        // Only supplier accounts are created here; customer accounts come from the insert trigger
        // on customers, so a customer kind is refused after validation.
        app.MapPost("/api/accounts", (AccountInput input, HttpContext ctx) =>
        {
            input = BusinessText.Normalize(input);
            ValidateAccount(input);
            if (input.Kind != "supplier") throw new DomainError("Müşteri carisi için Müşteriler bölümünden müşteri oluşturun.", 400);
            var id = db.Insert("INSERT INTO accounts(kind,name,phone,address,notes,createdAt) VALUES('supplier',$name,$phone,$address,$notes,$now)",
                ("$name", input.Name.Trim()), ("$phone", input.Phone?.Trim() ?? ""), ("$address", input.Address ?? ""), ("$notes", input.Notes ?? ""), ("$now", DateTime.UtcNow.ToString("O")));
            db.Log(User(ctx), "Tedarikçi carisi açıldı", input.Name.Trim());
            return Results.Ok(new { id });
        });
        app.MapPut("/api/accounts/{id:long}", (long id, AccountInput input, HttpContext ctx) =>
        {
            input = BusinessText.Normalize(input);
            ValidateAccount(input);
            if (input.Kind != "supplier") throw new DomainError("Müşteri bilgilerini Müşteriler bölümünden düzenleyin.", 400);
            // The WHERE clause does the optimistic check: an unknown id, a customer account or a
            // stale version all match no rows and end in 409. The entry trigger also raises
            // version, so a balance change since the client loaded the account makes the edit fail
            // too.
            if (db.Execute("UPDATE accounts SET name=$name,phone=$phone,address=$address,notes=$notes,version=version+1 WHERE id=$id AND kind='supplier' AND version=$version",
                ("$name", input.Name.Trim()), ("$phone", input.Phone?.Trim() ?? ""), ("$address", input.Address ?? ""), ("$notes", input.Notes ?? ""), ("$id", id), ("$version", input.Version)) == 0)
                throw new DomainError("Cari değişmiş veya bulunamadı. Listeyi yenileyin.", 409);
            db.Log(User(ctx), "Tedarikçi carisi güncellendi", input.Name.Trim());
            return Results.Ok(new { ok = true });
        });
        app.MapGet("/api/accounts/{id:long}/statement", (long id, string? from, string? to) => Results.Ok(Statement(db, id, from, to)));
        // Same filters as the list but unpaged; more than 5000 matching accounts is refused with
        // 400 rather than returned.
        app.MapGet("/api/accounts/report", (string? from, string? to, string? q, string? kind, string? balance) =>
        {
            var (f, t) = Dates(from, to);
            var rows = List(db, f, t, q, kind, balance, null);
            if (rows.Count > 5000) throw new DomainError("Rapor 5000 cariden fazla. Tür veya bakiye filtresiyle daraltın.", 400);
            return Results.Ok(new { rows, from = f, to = t, q, kind, balance });
        });
        // Posts a manual entry. RequestId makes the call repeatable: a retry with the same key
        // returns the first entry's id instead of adding another.
        app.MapPost("/api/accounts/{id:long}/entries", (long id, AccountEntryInput input, HttpContext ctx) =>
        {
            input = BusinessText.Normalize(input);
            var request = Request(input.RequestId);
            var amount = Money(input.Amount);
            var day = Day(input.Date);
            Text(input.Description, "Açıklama", 500);
            if (input.Kind is not ("debit" or "credit" or "receipt" or "payout")) throw new DomainError("Geçersiz cari işlem türü.", 400);
            // debit and payout raise what the account owes; credit and receipt lower it. An amount
            // of 150.25 becomes 15025, stored as -15025 for a receipt.
            bool increase = input.Kind is "debit" or "payout";
            var signed = increase ? amount : -amount;
            long entryId = 0;
            db.Write((c, tx) =>
            {
                // A replayed key must describe the same entry: account, kind, signed amount, date,
                // and the description compared after BusinessText.Upper. Any difference means the
                // key was used for another operation and is refused with 409.
                var existing = DocumentFeatures.One(c, tx, "SELECT * FROM accountEntries WHERE requestId=$request", ("$request", request));
                if (existing != null)
                {
                    if (Convert.ToInt64(existing["accountId"]) != id || (string)existing["kind"] != input.Kind || Convert.ToInt64(existing["amount"]) != signed ||
                        BusinessText.Upper((string)existing["description"]) != input.Description.Trim() || (string)existing["effectiveDate"] != day)
                        throw new DomainError("Bu istek anahtarı başka bir işlemde kullanıldı.", 409);
                    entryId = Convert.ToInt64(existing["id"]);
                    return;
                }
                var account = DocumentFeatures.One(c, tx, "SELECT * FROM accounts WHERE id=$id", ("$id", id)) ?? throw new DomainError("Cari bulunamadı.", 404);
                // This check comes after the replay check: the first insert already raised the
                // version through the entry trigger, so a retry carrying the old version would
                // otherwise be refused.
                if (Convert.ToInt32(account["version"]) != input.Version) throw new DomainError("Cari bakiyesi başka bir kullanıcı tarafından değişti. Ekranı yenileyin.", 409);
                // The 'manual:' prefix on sourceKey keeps it apart from the trigger keys; ticketId
                // stays null for manual entries.
                Store.Execute(c, tx, "INSERT INTO accountEntries(accountId,kind,amount,description,effectiveDate,createdAt,userId,sourceKey,requestId) VALUES($id,$kind,$amount,$description,$date,$now,$user,$source,$request)",
                    ("$id",id),("$kind",input.Kind),("$amount",signed),("$description",input.Description.Trim()),("$date",day),("$now",DateTime.UtcNow.ToString("O")),("$user",User(ctx)),("$source","manual:"+request),("$request",request));
                // last_insert_rowid is read on the same connection inside the transaction, so it
                // is this insert's id.
                entryId = Store.Long(c,tx,"SELECT last_insert_rowid()");
                // The activity row shares the transaction, so it is written only together with the
                // entry.
                Store.Execute(c, tx, "INSERT INTO activity(userId,title,detail,createdAt) VALUES($user,'Cari hareket kaydedildi',$detail,$now)",
                    ("$user", User(ctx)), ("$detail", account["name"]?.ToString() + " · " + input.Description.Trim()), ("$now", DateTime.UtcNow.ToString("O")));
            });
            return Results.Ok(new { id = entryId });
        });
        // Reverses one manual entry by posting its negation; admin only.
        app.MapPost("/api/account-entries/{id:long}/reverse", (long id, AccountReverseInput input, HttpContext ctx) =>
        {
            input = BusinessText.Normalize(input);
            Admin(ctx);
            Text(input.Reason, "Ters kayıt nedeni", 500);
            var request = Request(input.RequestId);
            long entryId = 0;
            db.Write((c,tx) =>
            {
                var e = DocumentFeatures.One(c,tx,"SELECT e.*,a.version accountVersion FROM accountEntries e JOIN accounts a ON a.id=e.accountId WHERE e.id=$id",("$id",id)) ?? throw new DomainError("Hareket bulunamadı.",404);
                // Only the four manual kinds qualify; trigger-made kinds and 'reversal' itself are
                // refused, so a reversal cannot be reversed.
                if ((string)e["kind"] is not ("debit" or "credit" or "receipt" or "payout")) throw new DomainError("Servis kaynaklı hareketi ilgili servis ekranından düzeltin. Ters kayıt yeniden ters çevrilemez.", 400);
                var existing = DocumentFeatures.One(c,tx,"SELECT id,requestId FROM accountEntries WHERE reversesId=$id",("$id",id));
                // One reversal per entry: the same request id returns the existing reversal and
                // any other key gets 409; the unique reversesId column holds the same rule in the
                // database.
                if (existing != null) { if ((string)existing["requestId"] == request) { entryId=Convert.ToInt64(existing["id"]); return; } throw new DomainError("Bu hareket zaten ters kaydedildi.",409); }
                // Checked after the replay check for the same reason as manual entries: the first
                // reversal already raised the version.
                if (Convert.ToInt32(e["accountVersion"]) != input.Version) throw new DomainError("Cari değişti. Ekranı yenileyin.",409);
                // The reversal is dated today, not on the original's date, so statements for
                // periods ending before today are unchanged. Example: reversing +15025 posts
                // -15025 with sourceKey 'reverse:' plus the entry id.
                Store.Execute(c,tx,"INSERT INTO accountEntries(accountId,kind,amount,description,effectiveDate,createdAt,userId,sourceKey,requestId,reversesId) VALUES($account,'reversal',$amount,$description,$date,$now,$user,$source,$request,$id)",
                    ("$account",e["accountId"]),("$amount",-Convert.ToInt64(e["amount"])),("$description","Ters kayıt #"+id+" · "+input.Reason.Trim()),("$date",Today()),("$now",DateTime.UtcNow.ToString("O")),("$user",User(ctx)),("$source","reverse:"+id),("$request",request),("$id",id));
                entryId=Store.Long(c,tx,"SELECT last_insert_rowid()");
                Store.Execute(c,tx,"INSERT INTO activity(userId,title,detail,createdAt) VALUES($user,'Cari ters kayıt',$detail,$now)",("$user",User(ctx)),("$detail","#"+id+" · "+input.Reason.Trim()),("$now",DateTime.UtcNow.ToString("O")));
            });
            return Results.Ok(new { id = entryId });
        });
        // Builds the balance report as CSV, one row per filtered account, using the same List call
        // as the screen.
        app.MapGet("/api/accounts/export", (string? from, string? to, string? q, string? kind, string? balance) =>
        {
            var (f, t) = Dates(from, to);
            // The leading U+FEFF byte-order mark marks the text as UTF-8 for spreadsheet programs.
            var sb = new StringBuilder("\uFEFF");
            Csv(sb, "Cari bakiye raporu", f, t);
            Csv(sb, "Cari", "Tür", "Telefon", "Dönem başı TL", "Borç hareketi TL", "Alacak hareketi TL", "Bizim alacağımız TL", "Bizim borcumuz TL");
            foreach (var r in List(db, f, t, q, kind, balance, null))
            {
                var closing = Convert.ToInt64(r["closingBalance"]);
                // The closing balance is split into two non-negative columns: +5000 fills the
                // receivable column with 50,00, while -2000 shows 20,00 in the payable column.
                Csv(sb, r["name"], (string)r["kind"] == "customer" ? "Müşteri" : "Tedarikçi", r["phone"], Tl(r["openingBalance"]), Tl(r["debit"]), Tl(r["credit"]), Tl(Math.Max(0,closing)), Tl(Math.Max(0,-closing)));
            }
            return Results.File(Encoding.UTF8.GetBytes(sb.ToString()), "text/csv; charset=utf-8", $"RALRANOR-Cari-Rapor-{f}-{t}.csv");
        });
        // Exports one account's statement with its opening row, entries and net closing balance;
        // Statement's 5000-entry limit applies here too.
        app.MapGet("/api/accounts/{id:long}/export", (long id, string? from, string? to) =>
        {
            var s = Statement(db, id, from, to);
            var sb = new StringBuilder("\uFEFF");
            Csv(sb, "Cari hesap ekstresi", s.Account["name"], s.From, s.To);
            Csv(sb, "Dönem başı bakiye TL", Tl(s.OpeningBalance));
            Csv(sb, "Tarih", "İşlem", "Açıklama", "Borç TL", "Alacak TL", "Bakiye TL");
            foreach (var r in s.Rows)
            {
                var amount = Convert.ToInt64(r["amount"]);
                // Each entry's sign picks its column: positive amounts go to debit, negative ones
                // to credit, and the running balance is printed as is.
                Csv(sb, r["effectiveDate"], Kind((string)r["kind"]), r["description"], Tl(Math.Max(0,amount)), Tl(Math.Max(0,-amount)), Tl(r["balance"]));
            }
            Csv(sb, "Dönem sonu net bakiye TL", Tl(s.ClosingBalance));
            return Results.File(Encoding.UTF8.GetBytes(sb.ToString()), "text/csv; charset=utf-8", $"RALRANOR-Cari-{id}-{s.From}-{s.To}.csv");
        });
    }

    /// <summary>
    /// Builds a statement for the inclusive range from..to. It runs inside a write transaction, so
    /// the account row, opening sum, entries and current balance come from one consistent state.
    /// </summary>
    public static AccountStatement Statement(Store db, long id, string? from, string? to)
    {
        var (f,t)=Dates(from,to);
        AccountStatement? result=null;
        db.Write((c,tx)=>{
            var a=DocumentFeatures.One(c,tx,"SELECT * FROM accounts WHERE id=$id",("$id",id)) ?? throw new DomainError("Cari bulunamadı.",404);
            // The opening balance is everything before the start day; dates are fixed-width
            // yyyy-MM-dd text, so string comparison follows calendar order.
            var opening=Store.Long(c,tx,"SELECT COALESCE(SUM(amount),0) FROM accountEntries WHERE accountId=$id AND effectiveDate<$from",("$id",id),("$from",f));
            // LIMIT 5001 reads one row past the allowed 5000 so an overflow is found without
            // loading the whole period. The LEFT JOIN keeps trigger entries, which have no user,
            // and reversed flags entries that already have a reversal.
            using var cmd=Store.Command(c,tx,"SELECT e.*,u.name userName,EXISTS(SELECT 1 FROM accountEntries r WHERE r.reversesId=e.id) reversed FROM accountEntries e LEFT JOIN users u ON u.id=e.userId WHERE e.accountId=$id AND e.effectiveDate>=$from AND e.effectiveDate<=$to ORDER BY e.effectiveDate,e.id LIMIT 5001",("$id",id),("$from",f),("$to",t));
            var rows=new List<Dictionary<string,object?>>(); long balance=opening,debit=0,credit=0;
            using(var reader=cmd.ExecuteReader()) while(reader.Read()){
                var r=new Dictionary<string,object?>(); for(int i=0;i<reader.FieldCount;i++) r[reader.GetName(i)]=reader.IsDBNull(i)?null:reader.GetValue(i);
                // Running balance trace: opening 10000, then +5000 and -3000 give row balances
                // 15000 and 12000, debit 5000, credit 3000 and closing 12000.
                var amount=Convert.ToInt64(r["amount"]); balance+=amount; debit+=Math.Max(0,amount); credit+=Math.Max(0,-amount); r["balance"]=balance; rows.Add(r); }
            if(rows.Count>5000) throw new DomainError("Bu dönemde 5000’den fazla hareket var. Daha dar bir tarih aralığı seçin.",400);
            // current is the balance through today whatever period was chosen, so it differs from
            // the closing balance when to is not today and entries fall between them.
            var current=Store.Long(c,tx,"SELECT COALESCE(SUM(amount),0) FROM accountEntries WHERE accountId=$id AND effectiveDate<=$today",("$id",id),("$today",Today()));
            result=new AccountStatement(a,f,t,opening,debit,credit,balance,current,rows);
        }); return result!;
    }

    /// <summary>
    /// Computes opening, period debit, period credit and closing for every account in one grouped
    /// query, then filters the rows in memory.
    /// </summary>
    private static List<Dictionary<string,object?>> List(Store db,string from,string to,string? q,string? kind,string? balance,long? customerId)
    {
        // Empty strings count as no filter; any other unknown value gives 400 before the query
        // runs.
        if(kind is not (null or ""or"customer"or"supplier")||balance is not (null or ""or"receivable"or"payable"or"zero"))throw new DomainError("Geçersiz cari filtresi.",400);
        // The join condition drops entries after the end day, so closingBalance is the balance on
        // that day; LEFT JOIN with COALESCE keeps accounts without entries at zero. Example: +8000
        // before from, +2000 and -500 inside, +900 after to give opening 8000, debit 2000, credit
        // 500, closing 9500.
        var rows=db.Query("""
SELECT a.*,COALESCE(SUM(CASE WHEN e.effectiveDate<$from THEN e.amount ELSE 0 END),0) openingBalance,
  COALESCE(SUM(CASE WHEN e.effectiveDate>=$from AND e.amount>0 THEN e.amount ELSE 0 END),0) debit,
  COALESCE(SUM(CASE WHEN e.effectiveDate>=$from AND e.amount<0 THEN -e.amount ELSE 0 END),0) credit,
  COALESCE(SUM(e.amount),0) closingBalance FROM accounts a LEFT JOIN accountEntries e ON e.accountId=a.id AND e.effectiveDate<=$to GROUP BY a.id ORDER BY a.name COLLATE NOCASE,a.id
""",("$from",from),("$to",to));
        var search=(q??"").Trim().ToUpper(Turkish); if(search.Length>200) throw new DomainError("Arama metni çok uzun.",400);
        // Supplier rows have a null customerId, read as 0, so a customerId filter returns only
        // that customer's account.
        return rows.Where(r=>(string.IsNullOrEmpty(kind)||(string)r["kind"]==kind)&&(!customerId.HasValue||Convert.ToInt64(r["customerId"]??0L)==customerId.Value)&&(search.Length==0||((string)r["name"]+" "+r["phone"]).ToUpper(Turkish).Contains(search))&&(balance switch{"receivable"=>Convert.ToInt64(r["closingBalance"])>0,"payable"=>Convert.ToInt64(r["closingBalance"])<0,"zero"=>Convert.ToInt64(r["closingBalance"])==0,_=>true})).ToList();
    }
    /// <summary>
    /// Today's date at a fixed UTC+3 offset, matching the '+3 hours' shift the triggers apply to
    /// effectiveDate.
    /// </summary>
    private static string Today()=>DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(3)).ToString("yyyy-MM-dd");
    /// <summary>
    /// Defaults run from the first of the current month to today: Today()[..7] keeps yyyy-MM and
    /// "-01" is appended. Both ends go through Day, and the ordinal comparison works because the
    /// format is fixed-width.
    /// </summary>
    private static (string,string) Dates(string? from,string? to){var f=Day(string.IsNullOrEmpty(from)?Today()[..7]+"-01":from);var t=Day(string.IsNullOrEmpty(to)?Today():to);if(string.CompareOrdinal(f,t)>0)throw new DomainError("Başlangıç tarihi bitişten sonra olamaz.",400);return(f,t);}
    /// <summary>
    /// Only exact yyyy-MM-dd with a year from 1900 to 9998 passes; the value is reformatted, so SQL
    /// comparisons always see one spelling.
    /// </summary>
    private static string Day(string value){if(!DateOnly.TryParseExact(value,"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out var d)||d.Year<1900||d.Year>9998)throw new DomainError("Geçerli bir tarih seçin.",400);return d.ToString("yyyy-MM-dd");}
    /// <summary>
    /// Any accepted GUID spelling becomes the lowercase hyphenated "D" form, so braces or uppercase
    /// from a client map to the same stored key.
    /// </summary>
    private static string Request(string value){if(!Guid.TryParse(value,out var g))throw new DomainError("Geçerli işlem anahtarı gerekir.",400);return g.ToString("D");}
    /// <summary>
    /// Converts lira to hundredths: 12.34 becomes 1234, while 0, negatives, 12.345 and anything
    /// above 10,000,000 are refused.
    /// </summary>
    private static long Money(decimal amount){if(amount<=0m||amount>10000000m||decimal.Round(amount,2)!=amount)throw new DomainError("Tutar 0’dan büyük, en fazla 10.000.000 TL ve iki ondalıklı olmalı.",400);return decimal.ToInt64(amount*100m);}
    private static void Text(string value,string label,int max){if(string.IsNullOrWhiteSpace(value)||value.Length>max)throw new DomainError($"{label} alanını kontrol edin (en fazla {max} karakter).",400);}
    /// <summary>
    /// The name is required up to 200 characters; phone, address and notes may be null and are only
    /// length-checked.
    /// </summary>
    private static void ValidateAccount(AccountInput i){Text(i.Name,"Ad / firma",200);if((i.Phone?.Length??0)>30||(i.Address?.Length??0)>1000||(i.Notes?.Length??0)>2000)throw new DomainError("Cari iletişim bilgileri çok uzun.",400);}
    /// <summary>
    /// Hundredths back to lira with the Turkish comma separator: 1234 prints as 12,34.
    /// </summary>
    private static string Tl(object? amount)=>(Convert.ToDecimal(amount)/100m).ToString("0.00",Turkish);
    /// <summary>
    /// Every field is quoted with inner quotes doubled and joined by semicolons. Values starting
    /// with = + - @ tab or CR get a leading apostrophe so spreadsheets read them as text; a
    /// negative amount such as -12,34 therefore appears as '-12,34.
    /// </summary>
    private static void Csv(StringBuilder target,params object?[] values){target.AppendLine(string.Join(';',values.Select(v=>{var s=Convert.ToString(v,CultureInfo.InvariantCulture)??"";if(s.Length>0&&"=+-@\t\r".Contains(s[0]))s="'"+s;return "\""+s.Replace("\"","\"\"")+"\"";})));}
    /// <summary>
    /// Maps stored entry kinds to Turkish labels; an unknown kind prints as stored.
    /// </summary>
    private static string Kind(string kind)=>kind switch{"debit"=>"Borç / veresiye","credit"=>"Alacak","receipt"=>"Cari tahsilat","payout"=>"Cari ödeme","service"=>"Servis bedeli","service-receipt"=>"Servis tahsilatı","service-refund"=>"Servis tahsilatı iadesi","service-adjustment"=>"Servis düzeltmesi","transfer"=>"Bakiye devri","reversal"=>"Ters kayıt",_=>kind};
    private static readonly CultureInfo Turkish=CultureInfo.GetCultureInfo("tr-TR");
}
