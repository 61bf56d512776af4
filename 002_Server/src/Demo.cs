/*
 * Seeds a new database with sample data: customers, service tickets, two payments, stock parts and
 * one activity entry. Every insert runs on the caller's connection and transaction, so the whole
 * seed commits or rolls back with the caller's work. Money values are integer minor units, the
 * same scale that ReliabilityFeatures.Amount produces by multiplying by 100.
 */
using Microsoft.Data.Sqlite;
internal static class Demo {
	public static void Seed(SqliteConnection c, SqliteTransaction tx) {
		var names = new[] { "Ayşe Yılmaz", "Mehmet Demir", "Elif Kaya", "Ahmet Çelik", "Zeynep Şahin", "Mustafa Arslan", "Deniz Aydın", "Selin Koç" };
		// Each customer gets a phone suffix from its index and is dated one day further back. For
		// example, i = 0 gives "0555 000 00 01" created now, and i = 7 gives "... 08" created
		// seven days ago.
		for (var i = 0; i < names.Length; i++) Store.Execute(c, tx, "INSERT INTO customers(name,phone,email,address,notes,createdAt) VALUES($name,$phone,'','Örnek müşteri adresi','ÖRNEK KAYIT',$now)", ("$name", names[i]), ("$phone", $"0555 000 00 {i + 1:00}"), ("$now", DateTime.UtcNow.AddDays(-i).ToString("O")));
		var tickets = new[] {
			("Bilgisayar", "Apple", "MacBook Air M1", "Açılmıyor, şarj almıyor", "İncelemede", 250000),
			("Beyaz eşya", "Bosch", "Serie 6 Çamaşır Makinesi", "Sıkma sırasında yüksek ses", "Parça bekliyor", 185000),
			("Elektronik", "Samsung", "55\" QLED TV", "Görüntü var, ses yok", "Onarımda", 320000),
			("Bilgisayar", "Lenovo", "IdeaPad Gaming 3", "Fan temizliği ve termal bakım", "Teslime hazır", 95000),
			("Beyaz eşya", "Arçelik", "283720 Buzdolabı", "Alt bölme soğutmuyor", "Onay bekliyor", 210000),
			("Elektronik", "Sony", "PlayStation 5", "HDMI soketi arızalı", "Yeni kayıt", 0),
			("Bilgisayar", "HP", "Pavilion 15", "SSD değişimi ve kurulum", "Teslim edildi", 245000),
			("Beyaz eşya", "Beko", "BM 3043 Bulaşık Makinesi", "Su boşaltmıyor", "Teslime hazır", 125000)
		};
		for (var i = 0; i < tickets.Length; i++) {
			var t = tickets[i];
			// The ticket timestamps cycle over five days and step back 23 minutes per ticket. For
			// example, i = 6 is one day and 138 minutes ago. createdAt and updatedAt get the same
			// value.
			var now = DateTime.UtcNow.AddDays(-(i % 5)).AddMinutes(-i * 23).ToString("O");
			// The code takes the local two-digit year plus a four-digit index, e.g. "STS-yy-0001"
			// for i = 0. customerId is i + 1 and technicianId is a fixed 1, so both must name
			// existing rows because the connection enforces foreign keys.
			Store.Execute(c, tx, "INSERT INTO tickets(code,customerId,category,brand,model,issue,status,priority,technicianId,price,createdAt,updatedAt) VALUES($code,$customer,$category,$brand,$model,$issue,$status,$priority,1,$price,$now,$now)",
				("$code", $"STS-{DateTime.Now:yy}-{i + 1:0000}"),
				("$customer", i + 1),
				("$category", t.Item1),
				("$brand", t.Item2),
				("$model", t.Item3),
				("$issue", t.Item4),
				("$status", t.Item5),
				("$priority", i == 0 || i == 2 ? "Acil" : "Normal"),
				("$price", t.Item6),
				("$now", now));
		}
		// Both payments point at fixed ticket ids. The 245000 payment equals the seventh seeded
		// ticket's price, and the 50000 payment partly covers the fourth ticket's 95000.
		Store.Execute(c, tx, "INSERT INTO payments(ticketId,amount,method,note,userId,createdAt) VALUES(7,245000,'Kredi kartı','Örnek tahsilat',1,$now),(4,50000,'Nakit','Örnek ön ödeme',1,$now)", ("$now", DateTime.UtcNow.ToString("O")));
		// The tuples are name, sku, category, quantity, minimum and unitPrice. Some parts start
		// with quantity below minimum, e.g. BYZ-001 has 2 against 3.
		var parts = new[] { ("Kingston 500 GB NVMe SSD", "BLG-001", "Bilgisayar", 8, 3, 145000), ("DDR4 8 GB RAM", "BLG-002", "Bilgisayar", 12, 4, 78000), ("Çamaşır makinesi pompası", "BYZ-001", "Beyaz eşya", 2, 3, 65000), ("HDMI 2.1 soket", "ELK-001", "Elektronik", 18, 5, 12000), ("Termal macun 4 gr", "BLG-003", "Bilgisayar", 3, 5, 17500), ("TV LED bar takımı", "ELK-002", "Elektronik", 6, 2, 85000) };
		foreach (var p in parts) Store.Execute(c, tx, "INSERT INTO stock(name,sku,category,quantity,minimum,unitPrice) VALUES($name,$sku,$category,$qty,$min,$price)", ("$name", p.Item1), ("$sku", p.Item2), ("$category", p.Item3), ("$qty", p.Item4), ("$min", p.Item5), ("$price", p.Item6));
		Store.Execute(c, tx, "INSERT INTO activity(userId,title,detail,createdAt) VALUES(1,'Çalışma alanı hazır','Örnek verilerle kurulum tamamlandı',$now)", ("$now", DateTime.UtcNow.ToString("O")));
	}
}
