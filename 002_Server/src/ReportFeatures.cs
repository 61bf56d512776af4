/*
 * Serves three reporting endpoints over tickets, payments, delivery documents and stock. Each
 * endpoint first calls Filter, which validates the yyyy-MM-dd range, resolves the optional
 * category id to its name and turns local calendar days into a half-open UTC interval. The
 * resulting ReportFilter supplies the SQL fragment and parameters that the queries share. The
 * summary endpoint returns counts, sums and breakdowns, the details endpoint pages the Details
 * query, and the export endpoint writes every Details row as semicolon-separated CSV through Cell.
 */
using System.Globalization;
using System.Text;

internal static class ReportFeatures
{
    /// <summary>
    /// Day boundaries and displayed times both use this zone.
    /// </summary>
    private static readonly TimeZoneInfo Zone=TimeZoneInfo.FindSystemTimeZoneById("Europe/Istanbul");
    private record ReportFilter(string From,string To,string? Category)
    {
        /// <summary>
        /// Empty when no category is chosen, so callers can append it unconditionally.
        /// </summary>
        public string CategoryWhere=>Category==null?"":" AND t.category=$category";
        public (string,object?)[] CategoryParameters=>Category==null?Array.Empty<(string,object?)>():new (string,object?)[]{("$category",Category)};
        /// <summary>
        /// Always binds $from and $to, plus $category only when a category is set.
        /// </summary>
        public (string,object?)[] Parameters=>new (string,object?)[]{("$from",From),("$to",To)}.Concat(CategoryParameters).ToArray();
    }
    private static string LocalDate(object value)
    {
        // RoundtripKind keeps the kind written in the stored string, and ToUniversalTime then
        // gives the UTC kind that ConvertTimeFromUtc requires.
        var utc=DateTime.Parse((string)value,CultureInfo.InvariantCulture,DateTimeStyles.RoundtripKind);
        var local=TimeZoneInfo.ConvertTimeFromUtc(utc.ToUniversalTime(),Zone);
        return local.ToString("dd.MM.yyyy HH:mm");
    }
    /// <summary>
    /// Amounts are stored as integer minor units, so 12345 becomes 123.45 and prints as "123,45" in
    /// the Turkish culture.
    /// </summary>
    private static string Money(object value)=>(Convert.ToDecimal(value)/100m).ToString("0.00",CultureInfo.GetCultureInfo("tr-TR"));
    private static string Cell(object? value)
    {
        var text=Convert.ToString(value,CultureInfo.InvariantCulture)??"";
        // A value starting with a formula trigger character gets a leading apostrophe, so
        // "=SUM(A1)" is written as "'=SUM(A1)".
        if(text.Length>0&&"=+-@\t\r".Contains(text[0]))text="'"+text;
        // Embedded quotes are doubled and the field is quoted, which keeps semicolons and line
        // breaks inside one cell.
        return "\""+text.Replace("\"","\"\"")+"\"";
    }
    private static List<Dictionary<string,object?>> Details(Store db,ReportFilter f,int? limit,int offset)
    {
        // paid totals every ledger entry for the ticket, whatever its date, and ordering by id
        // after createdAt keeps page boundaries stable.
        var sql="SELECT t.*,c.name customerName,c.phone customerPhone,COALESCE(u.name,'Atanmamış') technicianName,COALESCE((SELECT SUM(amount) FROM paymentLedger p WHERE p.ticketId=t.id),0) paid FROM tickets t JOIN customers c ON c.id=t.customerId LEFT JOIN users u ON u.id=t.technicianId WHERE t.createdAt>=$from AND t.createdAt<$to"+f.CategoryWhere+" ORDER BY t.createdAt DESC,t.id DESC";
        var args=f.Parameters.ToList();
        // A null limit returns every matching row, which the export relies on.
        if(limit is not null){sql+=" LIMIT $limit OFFSET $offset";args.Add(("$limit",limit));args.Add(("$offset",offset));}
        return db.Query(sql,args.ToArray());
    }
    private static ReportFilter Filter(Store db,string from,string to,long? categoryId)
    {
        // Rejects unparsable or reversed dates, spans over 1096 days, and years outside 1900 to
        // 9998, so adding one day to end stays in range.
        if(!DateOnly.TryParseExact(from,"yyyy-MM-dd",CultureInfo.InvariantCulture,default,out var start)||!DateOnly.TryParseExact(to,"yyyy-MM-dd",CultureInfo.InvariantCulture,default,out var end)||end<start||end.DayNumber-start.DayNumber>1096||start.Year<1900||end.Year>9998)throw new DomainError("Geçerli bir tarih aralığı seçin (en fazla 3 yıl).",400);
        string? category=null;
        // An unknown category id throws a 400 error rather than falling back to all categories.
        if(categoryId is not null)category=db.One("SELECT name FROM categories WHERE id=$id",("$id",categoryId.Value))?["name"] as string??throw new DomainError("Kategori kaldırılmış. Listeyi yenileyin.",400);
        // The end day is included by using the midnight after it as the exclusive upper bound.
        // Both local midnights are converted to UTC and written in round-trip format.
        return new(TimeZoneInfo.ConvertTimeToUtc(start.ToDateTime(TimeOnly.MinValue),Zone).ToString("O"),TimeZoneInfo.ConvertTimeToUtc(end.AddDays(1).ToDateTime(TimeOnly.MinValue),Zone).ToString("O"),category);
    }
    public static void Map(WebApplication app,Store db)
    {
        app.MapGet("/api/reports",(string from,string to,long? categoryId)=>
        {
            var f=Filter(db,from,to,categoryId);
            // Tickets are filtered by their creation time, while payments are filtered by their
            // own creation time and still limited to the ticket's category.
            var p=f.Parameters;var tickets="t.createdAt>=$from AND t.createdAt<$to"+f.CategoryWhere;var paid="p.createdAt>=$from AND p.createdAt<$to"+f.CategoryWhere;
            // Groups by the given expression. count includes cancelled tickets, but amount sums
            // only the prices of tickets whose status is not 'İptal'.
            List<Dictionary<string,object?>> Breakdown(string column)=>db.Query($"SELECT {column} name,COUNT(*) count,COALESCE(SUM(CASE WHEN t.status<>'İptal' THEN t.price ELSE 0 END),0) amount FROM tickets t LEFT JOIN users u ON t.technicianId=u.id WHERE {tickets} GROUP BY {column} ORDER BY count DESC",p);
            // A customer's balance is price minus all payments, summed over non-cancelled tickets.
            // Only positive balances are kept, and only the category parameter is bound.
            var outstanding=db.Query("SELECT c.id,c.name,c.phone,SUM(t.price-COALESCE((SELECT SUM(amount) FROM paymentLedger paid WHERE paid.ticketId=t.id),0)) balance FROM customers c JOIN tickets t ON t.customerId=c.id WHERE t.status<>'İptal'"+f.CategoryWhere+" GROUP BY c.id HAVING balance>0 ORDER BY balance DESC",f.CategoryParameters);
            return Results.Ok(new{from,to,categoryId,category=f.Category??"Tüm kategoriler",generatedAt=DateTime.UtcNow.ToString("O"),opened=db.ScalarLong("SELECT COUNT(*) FROM tickets t WHERE "+tickets,p),delivered=db.ScalarLong("SELECT COUNT(*) FROM documents d JOIN tickets t ON t.id=d.ticketId WHERE d.type='delivery' AND d.issuedAt>=$from AND d.issuedAt<$to"+f.CategoryWhere,p),quoted=db.ScalarLong("SELECT COALESCE(SUM(t.price),0) FROM tickets t WHERE t.status<>'İptal' AND "+tickets,p),collected=db.ScalarLong("SELECT COALESCE(SUM(p.amount),0) FROM paymentLedger p JOIN tickets t ON t.id=p.ticketId WHERE "+paid,p),outstandingTotal=outstanding.Sum(c=>Convert.ToInt64(c["balance"])),outstanding,byStatus=Breakdown("t.status"),byCategory=Breakdown("t.category"),byTechnician=Breakdown("COALESCE(u.name,'Atanmamış')"),byMethod=db.Query("SELECT p.method name,COUNT(*) count,SUM(p.amount) amount FROM paymentLedger p JOIN tickets t ON t.id=p.ticketId WHERE "+paid+" GROUP BY p.method",p),daily=db.Query("SELECT date(p.createdAt,'+3 hours') day,SUM(p.amount) amount FROM paymentLedger p JOIN tickets t ON t.id=p.ticketId WHERE "+paid+" GROUP BY day ORDER BY day",p),criticalStock=db.Query("SELECT name,sku,quantity,minimum FROM stock WHERE "+(f.Category==null?"":"category=$category AND ")+"quantity<=minimum ORDER BY quantity",f.CategoryParameters),stockValue=db.ScalarLong("SELECT COALESCE(SUM(quantity*unitPrice),0) FROM stock"+(f.Category==null?"" :" WHERE category=$category"),f.CategoryParameters)});
        });
        app.MapGet("/api/reports/details",(string from,string to,long? categoryId,int? page,int? pageSize,bool? all)=>
        {
            var f=Filter(db,from,to,categoryId);
            var total=db.ScalarLong("SELECT COUNT(*) FROM tickets t WHERE t.createdAt>=$from AND t.createdAt<$to"+f.CategoryWhere,f.Parameters);
            // all=true asks for one page of up to 1000 rows. Otherwise the page size defaults to
            // 25 and is clamped to 1..100.
            var size=all==true?1000:Math.Clamp(pageSize??25,1,100);
            // Clamps the page to the last page. With total 60 and size 25 the last page is
            // (60+24)/25 = 3, and a total of 0 still gives page 1.
            var current=Math.Max(1,page??1);current=Math.Min(current,(int)Math.Max(1,(total+size-1)/size));
            var rows=Details(db,f,size,(current-1)*size);
            // hasMore can be true only in all mode, when more rows match than the 1000 returned.
            return Results.Ok(new{rows,total,page=current,pageSize=size,hasMore=all==true&&total>size});
        });
        app.MapGet("/api/reports/export",(string from,string to,long? categoryId)=>
        {
            var f=Filter(db,from,to,categoryId);
            var rows=Details(db,f,null,0);
            // Starts with a byte order mark so spreadsheet programs detect UTF-8.
            var csv=new StringBuilder("\uFEFF");
            void Line(params object?[] values)=>csv.AppendLine(string.Join(';',values.Select(Cell)));
            Line("BrideRio detaylı servis raporu",from,to,f.Category??"Tüm kategoriler");
            Line("Servis no","Kabul tarihi","Müşteri","Telefon","Kategori","Marka","Model","Seri no","Arıza","Yapılan işlem","Durum","Personel","Servis bedeli TL","Güncel tahsilat TL","Güncel kalan TL");
            // The remaining amount is price minus paid in minor units before formatting, and
            // acceptance times are shown in the configured zone.
            foreach(var r in rows)Line(r["code"],LocalDate(r["createdAt"]),r["customerName"],r["customerPhone"],r["category"],r["brand"],r["model"],r["serial"],r["issue"],r["notes"],r["status"],r["technicianName"],Money(r["price"]),Money(r["paid"]),Money(Convert.ToInt64(r["price"])-Convert.ToInt64(r["paid"])));
            return Results.File(Encoding.UTF8.GetBytes(csv.ToString()),"text/csv; charset=utf-8",$"STS-Detay-{from}-{to}.csv");
        });
    }
}
