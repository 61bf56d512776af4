/// <summary>
/// Logs every insert, update and delete on the synced tables into dataChanges through SQLite
/// triggers, then serves a delta endpoint that turns the log entries after a client's cursor into
/// fresh rows. Initialize creates the log and triggers, Trim caps its length, and Map reads it. A
/// client whose position was trimmed or is out of range, or whose range holds over 1000 entries or
/// touches users, settings or categories, is told to reset instead. Changed ids are widened to
/// dependent rows so joined fields stay current, and ids whose rows no longer exist come back as
/// removed.
/// </summary>
internal static class DataSyncFeatures
{
    /// <summary>
    /// Each ticket row carries its customer's name and phone, its technician's name, and paid, the
    /// ticket's ledger sum or 0 when it has none; Map appends a WHERE on t.id.
    /// </summary>
    public const string Tickets = "SELECT t.*,c.name customerName,c.phone customerPhone,u.name technicianName,COALESCE((SELECT SUM(amount) FROM paymentLedger p WHERE p.ticketId=t.id),0) paid FROM tickets t JOIN customers c ON c.id=t.customerId LEFT JOIN users u ON u.id=t.technicianId";
    /// <summary>
    /// Ledger rows with their ticket code and customer name; Map appends a WHERE on p.id.
    /// </summary>
    public const string Payments = "SELECT p.*,t.code,c.name customerName FROM paymentLedger p JOIN tickets t ON t.id=p.ticketId JOIN customers c ON c.id=t.customerId";
    /// <summary>
    /// Keeps ids within 20000 of the highest: with a maximum of 25000, ids below 5000 go. On an
    /// empty table the bound is -20000, so nothing is deleted.
    /// </summary>
    public static void Trim(Store db) => db.Execute("DELETE FROM dataChanges WHERE id<(SELECT COALESCE(MAX(id),0)-20000 FROM dataChanges)");
    public static void Initialize(Store db)
    {
        db.Execute("CREATE TABLE IF NOT EXISTS dataChanges(id INTEGER PRIMARY KEY AUTOINCREMENT,entity TEXT NOT NULL,record TEXT NOT NULL);");
        foreach (var entity in new[] { "customers", "tickets", "payments", "paymentRefunds", "stock", "documents", "users", "categories", "settings" })
        {
            foreach (var verb in new[] { "INSERT", "UPDATE", "DELETE" })
            {
                // settings rows are keyed by key, every other table by id.
                var id = entity == "settings" ? "key" : "id";
                // A deleted row can only be read through OLD.
                var row = verb == "DELETE" ? "OLD" : "NEW";
                db.Execute($"CREATE TRIGGER IF NOT EXISTS sync_{entity}_{verb} AFTER {verb} ON {entity} BEGIN INSERT INTO dataChanges(entity,record) VALUES('{entity}',CAST({row}.{id} AS TEXT)); END;");
            }
        }
        // A deleted payment or refund can no longer lead to its ticket, so its delete also logs the
        // ticket or payment it belonged to.
        db.Execute("CREATE TRIGGER IF NOT EXISTS sync_payments_DELETE_ticket AFTER DELETE ON payments BEGIN INSERT INTO dataChanges(entity,record) VALUES('tickets',CAST(OLD.ticketId AS TEXT)); END;");
        db.Execute("CREATE TRIGGER IF NOT EXISTS sync_paymentRefunds_DELETE_payment AFTER DELETE ON paymentRefunds BEGIN INSERT INTO dataChanges(entity,record) VALUES('payments',CAST(OLD.paymentId AS TEXT)); END;");
    }
    public static void Map(WebApplication app, Store db, BackupManager backups, LicenseManager licenses)
    => app.MapGet("/api/data/delta", (long after, HttpContext ctx) =>
        {
            var current = db.Revision;
            // cursor fixes the upper bound, so entries logged during this request are left for the
            // next call.
            var cursor = db.ScalarLong("SELECT COALESCE(MAX(id),0) FROM dataChanges");
            var floor = db.ScalarLong("SELECT COALESCE(MIN(id),0) FROM dataChanges");
            // When after is floor-1, the next entry still exists; anything lower means entries
            // were trimmed. With floor 5000, after 4999 passes and 4998 resets.
            if (after < 0 || after > cursor || (after > 0 && after < floor - 1)) return Results.Ok(new { reset = true });
            // Fetching one row past the limit shows an overflow without reading the whole range.
            var changes = db.Query("SELECT entity,record FROM dataChanges WHERE id>$after AND id<=$cursor LIMIT 1001", ("$after", after), ("$cursor", cursor));
            // Returning here also keeps settings keys, which need not be numeric, away from
            // long.Parse in ids.
            if (changes.Count > 1000 || changes.Any(c => (string)c["entity"] is "users" or "settings" or "categories")) return Results.Ok(new { reset = true });
            var customers = ids("customers");
            var tickets = ids("tickets");
            var payments = ids("payments");
            var refunds = ids("paymentRefunds");
            // Ticket rows embed the customer's name and phone, so a customer change resends that
            // customer's tickets.
            if (customers.Count > 0) foreach (var r in db.Query("SELECT id FROM tickets WHERE customerId IN (" + Join(customers) + ")")) tickets.Add(Convert.ToInt64(r["id"]));
            // A payment change alters its ticket's paid total.
            if (payments.Count > 0) foreach (var r in db.Query("SELECT ticketId FROM payments WHERE id IN (" + Join(payments) + ")")) tickets.Add(Convert.ToInt64(r["ticketId"]));
            // A refund change resends both its payment and that payment's ticket.
            if (refunds.Count > 0) foreach (var r in db.Query("SELECT p.id,p.ticketId FROM paymentRefunds r JOIN payments p ON p.id=r.paymentId WHERE r.id IN (" + Join(refunds) + ")")) { payments.Add(Convert.ToInt64(r["id"])); tickets.Add(Convert.ToInt64(r["ticketId"])); }
            // Payment rows carry their ticket's code and customer name, so every ledger row of a
            // touched ticket is resent; this runs after the steps above so their tickets count.
            if (tickets.Count > 0) foreach (var r in db.Query("SELECT id FROM paymentLedger WHERE ticketId IN (" + Join(tickets) + ")")) payments.Add(Convert.ToInt64(r["id"]));
            // Refund ids join the payment set negated, so they are looked up by the ledger query
            // and listed as removed payments when absent.
            foreach (var id in refunds) payments.Add(-id);
            var stock = ids("stock");
            var documents = ids("documents");
            var customerRows = Rows("SELECT * FROM customers", "id", customers);
            var ticketRows = Rows(Tickets, "t.id", tickets);
            var paymentRows = Rows(Payments, "p.id", payments);
            var stockRows = Rows("SELECT * FROM stock", "id", stock);
            var documentRows = Rows("SELECT id,number,type,ticketId,issuedAt,recipient FROM documents", "id", documents);
            HashSet<long> ids(string entity) => changes.Where(c => (string)c["entity"] == entity).Select(c => long.Parse((string)c["record"])).ToHashSet();
            string Join(IEnumerable<long> ids) => string.Join(',', ids);
            // Ids requested but not returned no longer have rows and are reported as removed.
            long[] gone(HashSet<long> ids, List<Dictionary<string, object?>> rows) => ids.Except(rows.Select(r => Convert.ToInt64(r["id"]))).ToArray();
            List<Dictionary<string, object?>> Rows(string sql, string column, HashSet<long> ids) => ids.Count == 0 ? [] : db.Query($"{sql} WHERE {column} IN ({Join(ids)})");
            // The client sends cursor back as after on its next call; backupStatus is filled only
            // for a user whose role is admin.
            return Results.Ok(new
            {
                reset = false,
                revision = current,
                cursor,
                epoch = backups.Epoch,
                customers = customerRows,
                tickets = ticketRows,
                payments = paymentRows,
                stock = stockRows,
                documents = documentRows,
                removed = new
                {
                    customers = gone(customers, customerRows),
                    tickets = gone(tickets, ticketRows),
                    payments = gone(payments, paymentRows),
                    stock = gone(stock, stockRows),
                    documents = gone(documents, documentRows)
                },
                activity = db.Query("SELECT a.*,u.name userName FROM activity a LEFT JOIN users u ON a.userId=u.id ORDER BY a.id DESC LIMIT 15"),
                licenseStatus = licenses.Status(),
                backupStatus = Convert.ToString(((Dictionary<string, object?>)ctx.Items["user"]!)["role"]) == "admin" ? backups.Status() : null
            });
        });
}
