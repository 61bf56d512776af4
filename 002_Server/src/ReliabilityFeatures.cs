/// <summary>
/// Brings the schema to user_version 5 and adds refund-account bookkeeping, then serves two POST
/// endpoints for recording payments and refunds. Initialize must run before InitializeAccounts,
/// because the trigger is created on paymentRefunds. Both endpoints check amount, method and
/// request key before opening a transaction. Inside Store.Write they first look up the request key.
/// A replay with identical fields returns the stored id, and one with any differing field fails
/// with 409. Otherwise the new row is limited by the ledger balance, inserted, and logged to
/// activity in the same transaction.
/// </summary>
internal static class ReliabilityFeatures {
	public static void Initialize(Store db) {
		// A file marked with a version above 5 is rejected. Any version up to 5 reruns every step,
		// and each step is written to be repeatable.
		if (db.ScalarLong("PRAGMA user_version") > 5) throw new DomainError("Bu veritabanı daha yeni bir BrideRio sürümüne ait. Uygun program sürümünü kullanın.", 400);
		// SQLite's ADD COLUMN has no IF NOT EXISTS, so table_info is checked first to keep reruns
		// from failing.
		if (!db.Query("PRAGMA table_info(customers)").Any(c => (string)c["name"]! == "version")) db.Execute("ALTER TABLE customers ADD COLUMN version INTEGER NOT NULL DEFAULT 1");
		if (!db.Query("PRAGMA table_info(payments)").Any(c => (string)c["name"]! == "requestId")) db.Execute("ALTER TABLE payments ADD COLUMN requestId TEXT");
		// The view lists receipts as positive rows and refunds as negative rows with negated ids,
		// so summing amount per ticket gives the net amount collected. For example, a 1000 payment
		// with a 300 refund yields rows 1000 and -300, a sum of 700, and refundableAmount 700. The
		// unique index on requestId permits many NULLs, so older payments without a key don't
		// clash.
		db.Execute("""
CREATE UNIQUE INDEX IF NOT EXISTS ux_payment_request ON payments(requestId);
CREATE TABLE IF NOT EXISTS paymentRefunds(id INTEGER PRIMARY KEY AUTOINCREMENT,paymentId INTEGER NOT NULL REFERENCES payments(id),amount INTEGER NOT NULL CHECK(amount>0),method TEXT NOT NULL,note TEXT NOT NULL,userId INTEGER NOT NULL REFERENCES users(id),createdAt TEXT NOT NULL,requestId TEXT NOT NULL UNIQUE);
CREATE INDEX IF NOT EXISTS ix_refunds_payment ON paymentRefunds(paymentId);
CREATE VIEW IF NOT EXISTS paymentLedger AS
  SELECT p.id,p.ticketId,p.amount,p.method,p.note,p.userId,p.createdAt,'receipt' kind,p.id paymentId,p.amount-COALESCE((SELECT SUM(r.amount) FROM paymentRefunds r WHERE r.paymentId=p.id),0) refundableAmount FROM payments p
  UNION ALL SELECT -r.id,p.ticketId,-r.amount,r.method,r.note,r.userId,r.createdAt,'refund' kind,r.paymentId,0 refundableAmount FROM paymentRefunds r JOIN payments p ON p.id=r.paymentId;
""");
		// The version is stamped only after all schema steps above have succeeded.
		db.Execute("PRAGMA user_version=5");
	}
	/// <summary>
	/// Each refund insert adds an accountEntries row only when an account is linked to the ticket's
	/// customer, because of the joins. effectiveDate shifts the UTC timestamp by three hours before
	/// taking the date, so 22:30 UTC books on the next day.
	/// </summary>
	public static void InitializeAccounts(Store db) => db.Execute("""
CREATE TRIGGER IF NOT EXISTS account_refund_insert AFTER INSERT ON paymentRefunds BEGIN
  INSERT INTO accountEntries(accountId,kind,amount,description,effectiveDate,createdAt,userId,ticketId,sourceKey)
  SELECT a.id,'service-refund',NEW.amount,t.code||' · Servis tahsilatı iadesi · '||NEW.note,date(NEW.createdAt,'+3 hours'),NEW.createdAt,NEW.userId,t.id,'refund:'||NEW.id FROM payments p JOIN tickets t ON t.id=p.ticketId JOIN accounts a ON a.customerId=t.customerId WHERE p.id=NEW.paymentId;
END;
""");
	/// <summary>
	/// The "D" format gives lowercase hyphenated text, so brace or uppercase spellings of the same
	/// GUID collapse to one key.
	/// </summary>
	public static string Request(string value) {
		if (!Guid.TryParse(value, out var g)) throw new DomainError("İşlem anahtarı eksik. Formu kapatıp yeniden açın.", 400);
		return g.ToString("D");
	}
	/// <summary>
	/// Expects ctx.Items["user"] to hold a dictionary with an "id" entry, and throws otherwise.
	/// </summary>
	static long User(HttpContext ctx) => Convert.ToInt64(((Dictionary<string, object?>)ctx.Items["user"]!)["id"]);
	/// <summary>
	/// Accepts values above 0 and up to 10,000,000 with at most two decimals, returned as minor
	/// units. For example, 12.34 becomes 1234, while 12.345 fails because rounding changes it.
	/// </summary>
	static long Amount(decimal value) { if (value <= 0 || value > 10000000 || decimal.Round(value, 2) != value) throw new DomainError("Tutar sıfırdan büyük ve en fazla iki ondalıklı olmalı.", 400); return decimal.ToInt64(value * 100); }
	public static void Method(string value) { if (value != "Nakit" && value != "Kredi kartı" && value != "Havale / EFT") throw new DomainError("Geçersiz ödeme yöntemi.", 400); }
	public static void Map(WebApplication app, Store db) {
		app.MapPost("/api/payments", (PaymentInput input, HttpContext ctx) => {
			input = BusinessText.Normalize(input);
			// All validation happens before the write transaction, so bad input never opens one.
			var amount = Amount(input.Amount); Method(input.Method); var request = Request(input.RequestId); if ((input.Note?.Length ?? 0) > 5000) throw new DomainError("Tahsilat açıklaması çok uzun.", 400);
			long paymentId = 0;
			// On replay, the stored note passes through BusinessText.Upper before it is compared
			// with the normalized input. The remaining balance is price minus the net ledger sum,
			// so refunds reopen room. For example, price 95000 with 50000 paid allows at most
			// 45000, and a price of 0 rejects any payment. last_insert_rowid is read on the same
			// connection, which it requires.
			db.Write((c, tx) => { var existing = DocumentFeatures.One(c, tx, "SELECT * FROM payments WHERE requestId=$request", ("$request", request)); if (existing != null) { if (Convert.ToInt64(existing["ticketId"]) != input.TicketId || Convert.ToInt64(existing["amount"]) != amount || (string)existing["method"]! != input.Method || BusinessText.Upper((string)existing["note"]!) != (input.Note ?? "") || Convert.ToInt64(existing["userId"]) != User(ctx)) throw new DomainError("İşlem anahtarı farklı bir tahsilatta kullanılmış.", 409); paymentId = Convert.ToInt64(existing["id"]); return; } var ticket = DocumentFeatures.One(c, tx, "SELECT price,status FROM tickets WHERE id=$id", ("$id", input.TicketId)) ?? throw new DomainError("Servis kaydı bulunamadı.", 404); if ((string)ticket["status"]! == "İptal") throw new DomainError("İptal edilmiş servise tahsilat yapılamaz.", 409); var paid = Store.Long(c, tx, "SELECT COALESCE(SUM(amount),0) FROM paymentLedger WHERE ticketId=$id", ("$id", input.TicketId)); if (amount > Convert.ToInt64(ticket["price"]) - paid) throw new DomainError("Tahsilat, kalan borçtan fazla olamaz.", 400); Store.Execute(c, tx, "INSERT INTO payments(ticketId,amount,method,note,userId,createdAt,requestId) VALUES($ticket,$amount,$method,$note,$user,$now,$request)", ("$ticket", input.TicketId), ("$amount", amount), ("$method", input.Method), ("$note", input.Note ?? ""), ("$user", User(ctx)), ("$now", DateTime.UtcNow.ToString("O")), ("$request", request)); paymentId = Store.Long(c, tx, "SELECT last_insert_rowid()"); Store.Execute(c, tx, "INSERT INTO activity(userId,title,detail,createdAt) VALUES($user,'Tahsilat alındı',$detail,$now)", ("$user", User(ctx)), ("$detail", $"#{input.TicketId} · {input.Amount:N2} TL"), ("$now", DateTime.UtcNow.ToString("O"))); });
			// A replay returns the original payment id, so the client sees the same response for a
			// repeated request.
			return Results.Ok(new { id = paymentId });
		});
		app.MapPost("/api/payments/{id:long}/refund", (long id, RefundInput input, HttpContext ctx) => {
			// The role check runs before any input validation.
			if (Convert.ToString(((Dictionary<string, object?>)ctx.Items["user"]!)["role"]) != "admin") throw new DomainError("Tahsilat düzeltme / iade için yönetici yetkisi gerekir.", 403);
			// The reason is uppercased and trimmed before its 3–500 length check, and that same
			// text is stored and compared on replay.
			var amount = Amount(input.Amount); Method(input.Method); var request = Request(input.RequestId); var note = (BusinessText.Upper(input.Reason) ?? "").Trim(); if (note.Length < 3 || note.Length > 500) throw new DomainError("Düzeltme / iade nedeni 3–500 karakter olmalı.", 400); if (!input.Confirm) throw new DomainError("Tahsilat düzeltme / iade işlemini onaylayın.", 400);
			long refundId = 0;
			// A refund is capped by its own payment minus earlier refunds, not by the ticket
			// balance. For example, a 50000 payment with 20000 refunded allows at most 30000. The
			// insert fires the account_refund_insert trigger inside this transaction.
			db.Write((c, tx) => { var existing = DocumentFeatures.One(c, tx, "SELECT * FROM paymentRefunds WHERE requestId=$request", ("$request", request)); if (existing != null) { if (Convert.ToInt64(existing["paymentId"]) != id || Convert.ToInt64(existing["amount"]) != amount || (string)existing["note"]! != note || (string)existing["method"]! != input.Method || Convert.ToInt64(existing["userId"]) != User(ctx)) throw new DomainError("İşlem anahtarı farklı bir iadede kullanılmış.", 409); refundId = Convert.ToInt64(existing["id"]); return; } var payment = DocumentFeatures.One(c, tx, "SELECT * FROM payments WHERE id=$id", ("$id", id)) ?? throw new DomainError("Tahsilat bulunamadı.", 404); var refunded = Store.Long(c, tx, "SELECT COALESCE(SUM(amount),0) FROM paymentRefunds WHERE paymentId=$id", ("$id", id)); if (amount > Convert.ToInt64(payment["amount"]) - refunded) throw new DomainError("Tutar, henüz iade edilmemiş tahsilattan fazla olamaz.", 409); Store.Execute(c, tx, "INSERT INTO paymentRefunds(paymentId,amount,method,note,userId,createdAt,requestId) VALUES($payment,$amount,$method,$note,$user,$now,$request)", ("$payment", id), ("$amount", amount), ("$method", input.Method), ("$note", note), ("$user", User(ctx)), ("$now", DateTime.UtcNow.ToString("O")), ("$request", request)); refundId = Store.Long(c, tx, "SELECT last_insert_rowid()"); Store.Execute(c, tx, "INSERT INTO activity(userId,title,detail,createdAt) VALUES($user,'Servis tahsilatı düzeltildi / iade edildi',$detail,$now)", ("$user", User(ctx)), ("$detail", $"Tahsilat #{id} · {input.Amount:N2} TL · {note}"), ("$now", DateTime.UtcNow.ToString("O"))); });
			return Results.Ok(new { id = refundId });
		});
	}
}
