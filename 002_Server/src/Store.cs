/*
 * Wraps one SQLite file path. Each instance helper opens and disposes its own connection, while
 * the static helpers take a caller's connection and optional transaction. Write composes the
 * static helpers into one atomic unit. Initialize creates the base schema. Revision is an
 * in-memory counter that Touch advances atomically, and it is not stored in the database.
 */
using Microsoft.Data.Sqlite;

internal class Store(string path) {
	private string path = path;
	/// <summary>
	/// The counter starts at the startup Unix time in milliseconds rather than zero, and each Touch
	/// adds 1.
	/// </summary>
	private long revision = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
	public long Revision => Interlocked.Read(ref revision);
	public void Touch() => Interlocked.Increment(ref revision);
	public SqliteConnection Open() {
		var c = new SqliteConnection(new SqliteConnectionStringBuilder {
			DataSource = path,
			ForeignKeys = true,
			DefaultTimeout = 15
		}.ToString());
		c.Open();
		return c;
	}
	public void Initialize() {
		using var c = Open();
		using var cmd = c.CreateCommand();
		// WAL mode is stored in the file itself. The IF NOT EXISTS clauses create missing tables
		// but never alter existing ones, which is why later columns are added by
		// ReliabilityFeatures.
		cmd.CommandText = """
PRAGMA journal_mode=WAL;
CREATE TABLE IF NOT EXISTS users(id INTEGER PRIMARY KEY AUTOINCREMENT,name TEXT NOT NULL,username TEXT NOT NULL UNIQUE,password TEXT NOT NULL,role TEXT NOT NULL,active INTEGER NOT NULL DEFAULT 1);
CREATE TABLE IF NOT EXISTS settings(key TEXT PRIMARY KEY,value TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS customers(id INTEGER PRIMARY KEY AUTOINCREMENT,name TEXT NOT NULL,phone TEXT NOT NULL,email TEXT NOT NULL DEFAULT '',address TEXT NOT NULL DEFAULT '',notes TEXT NOT NULL DEFAULT '',createdAt TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS tickets(id INTEGER PRIMARY KEY AUTOINCREMENT,code TEXT NOT NULL UNIQUE,customerId INTEGER NOT NULL REFERENCES customers(id),category TEXT NOT NULL,brand TEXT NOT NULL,model TEXT NOT NULL,serial TEXT NOT NULL DEFAULT '',issue TEXT NOT NULL,accessories TEXT NOT NULL DEFAULT '',status TEXT NOT NULL,priority TEXT NOT NULL,technicianId INTEGER REFERENCES users(id),price INTEGER NOT NULL DEFAULT 0 CHECK(price>=0),notes TEXT NOT NULL DEFAULT '',createdAt TEXT NOT NULL,updatedAt TEXT NOT NULL,version INTEGER NOT NULL DEFAULT 1);
CREATE TABLE IF NOT EXISTS payments(id INTEGER PRIMARY KEY AUTOINCREMENT,ticketId INTEGER NOT NULL REFERENCES tickets(id),amount INTEGER NOT NULL CHECK(amount>0),method TEXT NOT NULL,note TEXT NOT NULL DEFAULT '',userId INTEGER NOT NULL REFERENCES users(id),createdAt TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS stock(id INTEGER PRIMARY KEY AUTOINCREMENT,name TEXT NOT NULL,sku TEXT NOT NULL UNIQUE,category TEXT NOT NULL,quantity INTEGER NOT NULL CHECK(quantity>=0),minimum INTEGER NOT NULL CHECK(minimum>=0),unitPrice INTEGER NOT NULL CHECK(unitPrice>=0),version INTEGER NOT NULL DEFAULT 1);
CREATE TABLE IF NOT EXISTS stockMovements(id INTEGER PRIMARY KEY AUTOINCREMENT,stockId INTEGER NOT NULL REFERENCES stock(id),change INTEGER NOT NULL,note TEXT NOT NULL,userId INTEGER NOT NULL REFERENCES users(id),createdAt TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS activity(id INTEGER PRIMARY KEY AUTOINCREMENT,userId INTEGER REFERENCES users(id),title TEXT NOT NULL,detail TEXT NOT NULL,createdAt TEXT NOT NULL);
CREATE INDEX IF NOT EXISTS ix_tickets_customer ON tickets(customerId);
CREATE INDEX IF NOT EXISTS ix_payments_ticket ON payments(ticketId);
""";
		cmd.ExecuteNonQuery();
	}
	public static SqliteCommand Command(SqliteConnection c, SqliteTransaction? tx, string sql, params (string, object?)[] p) {
		var cmd = c.CreateCommand();
		cmd.Transaction = tx;
		cmd.CommandText = sql;
		// A null value is bound as DBNull.Value so the statement receives SQL NULL.
		foreach (var (k, v) in p) cmd.Parameters.AddWithValue(k, v ?? DBNull.Value);
		return cmd;
	}
	public static int Execute(SqliteConnection c, SqliteTransaction? tx, string sql, params (string, object?)[] p) {
		using var cmd = Command(c, tx, sql, p);
		return cmd.ExecuteNonQuery();
	}
	public int Execute(string sql, params (string, object?)[] p) {
		using var c = Open();
		return Execute(c, null, sql, p);
	}
	public static long Long(SqliteConnection c, SqliteTransaction? tx, string sql, params (string, object?)[] p) {
		using var cmd = Command(c, tx, sql, p);
		return Convert.ToInt64(cmd.ExecuteScalar());
	}
	public long ScalarLong(string sql, params (string, object?)[] p) {
		using var c = Open();
		return Long(c, null, sql, p);
	}
	/// <summary>
	/// The insert and last_insert_rowid share one connection, because that rowid is tracked per
	/// connection.
	/// </summary>
	public long Insert(string sql, params (string, object?)[] p) {
		using var c = Open();
		Execute(c, null, sql, p);
		return Long(c, null, "SELECT last_insert_rowid()");
	}
	public List<Dictionary<string, object?>> Query(string sql, params (string, object?)[] p) {
		using var c = Open();
		using var cmd = Command(c, null, sql, p);
		using var r = cmd.ExecuteReader();
		var list = new List<Dictionary<string, object?>>();
		while (r.Read()) {
			var row = new Dictionary<string, object?>();
			// NULL columns become C# null. If two columns share a name, the later one overwrites
			// the earlier in the row dictionary.
			for (var i = 0; i < r.FieldCount; i++) row[r.GetName(i)] = r.IsDBNull(i) ? null : r.GetValue(i);
			list.Add(row);
		}
		return list;
	}
	/// <summary>
	/// Reads every matching row and keeps the first, or returns null when there are none.
	/// </summary>
	public Dictionary<string, object?>? One(string sql, params (string, object?)[] p) => Query(sql, p).FirstOrDefault();
	public void Write(Action<SqliteConnection, SqliteTransaction> action) {
		using var c = Open();
		using var tx = c.BeginTransaction();
		// If the action throws, Commit is skipped and disposing the transaction rolls back all its
		// writes.
		action(c, tx);
		tx.Commit();
	}
	/// <summary>
	/// Opens its own connection, so the entry is written outside any Write transaction in progress.
	/// </summary>
	public void Log(long user, string title, string detail) => Execute("INSERT INTO activity(userId,title,detail,createdAt) VALUES($user,$title,$detail,$now)", ("$user", user), ("$title", title), ("$detail", detail), ("$now", DateTime.UtcNow.ToString("O")));
}
