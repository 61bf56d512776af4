/*
 * Drives each licensed feature's HTTP endpoints through FeatureHost, which maps only that feature
 * over a fresh demo-seeded database with the admin already set as the user. Each test checks both
 * the JSON answers and the rows left in the database. Refusals come back as a DomainError thrown
 * from the client call, because the host maps no error handler and the test server rethrows the
 * application's exception. Amounts are asserted in hundredths, so 100.50 shows up as 10050.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.DataProtection;

/// <summary>
/// Licensed jobs, begun behind the licence check: each feature's own Map on a test host.
/// </summary>
public class FeatureTests
{
    /// <summary>
    /// A fresh GUID per call, so a request is never taken for a repeat of an earlier one unless a
    /// test reuses the key on purpose.
    /// </summary>
    static string Key() => Guid.NewGuid().ToString();
    /// <summary>
    /// Returns the thrown DomainError so callers can assert its Message or Status.
    /// </summary>
    static async Task<DomainError> Refused(Func<Task> call) => await Assert.ThrowsAsync<DomainError>(call);

    [Fact]
    public async Task Payments_and_refunds_reach_the_ledger_and_the_account()
    {
        await using var host = FeatureHost.Start(ReliabilityFeatures.Map);
        var payment = new { ticketId = 4, amount = 100.50m, method = "Nakit", note = "kısmi ödeme", requestId = Key() };
        var id = (await host.Client.PostAsJsonAsync("/api/payments", payment).Json()).GetProperty("id").GetInt64();
        // Posting the same body with the same requestId returns the first payment's id instead of
        // recording a second payment.
        Assert.Equal(id, (await host.Client.PostAsJsonAsync("/api/payments", payment).Json()).GetProperty("id").GetInt64());
        await host.Client.PostAsJsonAsync($"/api/payments/{id}/refund", new { amount = 40m, method = "Nakit", reason = "fazla alındı", requestId = Key(), confirm = true }).Json();
        // The expected ledger sum is what ticket 4 already holds (50000), plus the 100.50 payment
        // (10050), minus the 40 refund (4000).
        Assert.Equal(50000 + 10050 - 4000, host.Db.ScalarLong("SELECT SUM(amount) FROM paymentLedger WHERE ticketId=4"));
        // The account sum starts from ticket 4's 95000 charge. Payments lower it and refunds raise
        // it: 95000 − 50000 − 10050 + 4000.
        Assert.Equal(95000 - 50000 - 10050 + 4000, host.Db.ScalarLong("SELECT SUM(e.amount) FROM accountEntries e JOIN accounts a ON a.id=e.accountId WHERE a.customerId=4"));
    }

    [Fact]
    public async Task Payment_rules_debt_limit_cancelled_ticket_reused_key_and_refund_limit()
    {
        await using var host = FeatureHost.Start(ReliabilityFeatures.Map);
        var c = host.Client;
        // From the first test's figures, 95000 charged minus 50000 paid leaves 45000, which is
        // 450.00. So 450.01 is one hundredth too much, while 450 at the later call is accepted.
        Assert.Equal("Tahsilat, kalan borçtan fazla olamaz.", (await Refused(() => c.PostAsJsonAsync("/api/payments", new { ticketId = 4, amount = 450.01m, method = "Nakit", requestId = Key() }))).Message);
        Assert.Equal("Geçersiz ödeme yöntemi.", (await Refused(() => c.PostAsJsonAsync("/api/payments", new { ticketId = 4, amount = 1m, method = "Çek", requestId = Key() }))).Message);
        host.Db.Execute("UPDATE tickets SET status='İptal' WHERE id=6");
        // A cancelled ticket refuses payments with 409, not with a validation message.
        Assert.Equal(409, (await Refused(() => c.PostAsJsonAsync("/api/payments", new { ticketId = 6, amount = 1m, method = "Nakit", requestId = Key() }))).Status);
        var key = Key();
        var id = (await c.PostAsJsonAsync("/api/payments", new { ticketId = 4, amount = 450m, method = "Nakit", requestId = key }).Json()).GetProperty("id").GetInt64();
        // Reusing a request key with a different amount is refused rather than answered with the
        // earlier payment.
        Assert.Equal("İşlem anahtarı farklı bir tahsilatta kullanılmış.", (await Refused(() => c.PostAsJsonAsync("/api/payments", new { ticketId = 4, amount = 449m, method = "Nakit", requestId = key }))).Message);
        Assert.Equal("Tahsilat düzeltme / iade işlemini onaylayın.", (await Refused(() => c.PostAsJsonAsync($"/api/payments/{id}/refund", new { amount = 1m, method = "Nakit", reason = "iade", requestId = Key(), confirm = false }))).Message);
        // The refund is one hundredth more than the 450 payment it reverses, so it is refused.
        Assert.Equal(409, (await Refused(() => c.PostAsJsonAsync($"/api/payments/{id}/refund", new { amount = 450.01m, method = "Nakit", reason = "iade", requestId = Key(), confirm = true }))).Status);
    }

    [Fact]
    public async Task Documents_settings_acceptance_and_delivery()
    {
        await using var host = FeatureHost.Start(DocumentFeatures.Map);
        var c = host.Client;
        await c.PutAsJsonAsync("/api/document-settings", new { address = "Atatürk Cad. 1", logoDataUrl = Http.Png(200, 100), version = 0 }).Json();
        // The save above moved the settings to version 1, so a second write still sending version
        // 0 conflicts.
        Assert.Equal(409, (await Refused(() => c.PutAsJsonAsync("/api/document-settings", new { version = 0 }))).Status);
        // Thirty zero bytes carry a PNG data-URL prefix but no PNG content, so the prefix alone is
        // not enough.
        Assert.Equal("Geçerli bir PNG veya JPEG logo seçin.", (await Refused(() => c.PutAsJsonAsync("/api/document-settings", new { logoDataUrl = "data:image/png;base64," + Convert.ToBase64String(new byte[30]), version = 1 }))).Message);
        // The recipient is sent empty; the test expects the stored document to name the ticket's
        // customer instead.
        var accepted = (await c.PostAsJsonAsync("/api/tickets/4/documents", new { type = "acceptance", version = 1, recipient = "" }).Json()).GetProperty("id").GetInt64();
        var document = await c.GetAsync($"/api/documents/{accepted}").Json();
        Assert.StartsWith("KBL-", document.GetProperty("number").GetString());
        Assert.Equal("Ahmet Çelik", document.GetProperty("recipient").GetString());
        Assert.Equal("Atatürk Cad. 1", document.GetProperty("options").GetProperty("address").GetString());
        // Delivery is refused while a balance is open unless allowDebt is set, as the next request
        // does.
        Assert.StartsWith("Açık bakiye var.", (await Refused(() => c.PostAsJsonAsync("/api/tickets/4/documents", new { type = "delivery", version = 1, recipient = "Ahmet Çelik" }))).Message);
        var delivery = new { type = "delivery", version = 1, recipient = "Ahmet Çelik", note = "kutusuyla", allowDebt = true };
        var delivered = (await c.PostAsJsonAsync("/api/tickets/4/documents", delivery).Json()).GetProperty("id").GetInt64();
        document = await c.GetAsync($"/api/documents/{delivered}").Json();
        Assert.StartsWith("TSL-", document.GetProperty("number").GetString());
        Assert.Equal("Teslim edildi", document.GetProperty("ticket").GetProperty("status").GetString());
        // Posting the same delivery again returns the existing document's id rather than issuing a
        // second one.
        Assert.Equal(delivered, (await c.PostAsJsonAsync("/api/tickets/4/documents", delivery).Json()).GetProperty("id").GetInt64());
    }

    [Fact]
    public async Task Second_hand_purchase_list_one_and_cancel()
    {
        await using var host = FeatureHost.Start(SecondHandFeatures.Map);
        var c = host.Client;
        var input = new { requestId = Key(), purchaseDate = "2026-12-01", sellerName = "Can Öz", sellerPhone = "0532 111 22 33", sellerAddress = "", category = "Telefon", brand = "Apple", model = "iPhone 12", serial = "", condition = "iyi", description = "", accessories = "", amount = 12500.50m, paymentNote = "", receivedBy = "Ali Veli", notes = "" };
        var id = (await c.PostAsJsonAsync("/api/secondhand-purchases", input).Json()).GetProperty("id").GetInt64();
        Assert.Equal(id, (await c.PostAsJsonAsync("/api/secondhand-purchases", input).Json()).GetProperty("id").GetInt64());
        // The lower-case query finds the "iPhone 12" model, so search ignores case.
        var list = await c.GetAsync("/api/secondhand-purchases?q=iphone").Json();
        Assert.Equal(1, list.GetProperty("total").GetInt64());
        // 12500.50 becomes 1250050 in hundredths.
        Assert.Equal(1250050, list.GetProperty("amount").GetInt64());
        var one = await c.GetAsync($"/api/secondhand-purchases/{id}").Json();
        // The seller name entered as "Can Öz" is kept upper-cased in the stored document.
        Assert.Equal("CAN ÖZ", one.GetProperty("document").GetProperty("input").GetProperty("sellerName").GetString());
        // `with` copies the anonymous input. A new requestId keeps the call from being answered as
        // a repeat, so the condition check is reached.
        Assert.Equal("Geçerli bir kondisyon seçin.", (await Refused(() => c.PostAsJsonAsync("/api/secondhand-purchases", input with { requestId = Key(), condition = "yeni" }))).Message);
        await c.PostAsJsonAsync($"/api/secondhand-purchases/{id}/cancel", new { version = 1, reason = "yanlış kayıt" }).Json();
        list = await c.GetAsync("/api/secondhand-purchases?status=cancelled").Json();
        Assert.Equal(1, list.GetProperty("cancelled").GetInt64());
        // The cancelled purchase still counts under cancelled but adds nothing to the amount.
        Assert.Equal(0, list.GetProperty("amount").GetInt64());
    }

    [Fact]
    public async Task Branding_login_background_app_logo_and_document_logo()
    {
        await using var host = FeatureHost.Start((app, db) => { LoginAppearanceFeatures.Map(app, db); AppLogoFeatures.Map(app, db); });
        var c = host.Client;
        // The returned background URL is fetched next to check it is served as a PNG.
        var background = (await c.PutAsJsonAsync("/api/login-appearance", new { backgroundDataUrl = Http.Png(1920, 1080), version = 0 }).Json()).GetProperty("backgroundUrl").GetString()!;
        using (var image = await c.GetAsync(background)) Assert.Equal("image/png", image.Content.Headers.ContentType?.MediaType);
        var logo = (await c.PutAsJsonAsync("/api/app-logo", new { dataUrl = Http.Jpeg(64, 64), version = 0 }).Json()).GetProperty("url").GetString()!;
        // The logo URL carries the settings version, 1 after the first save, so a changed logo
        // gets a new address.
        Assert.Equal("/api/branding/app-logo?v=1", logo);
        using (var image = await c.GetAsync(logo)) Assert.Equal("image/jpeg", image.Content.Headers.ContentType?.MediaType);
        // The version-0 write conflicts with the version the save above produced.
        Assert.Equal(409, (await Refused(() => c.PutAsJsonAsync("/api/app-logo", new { dataUrl = "", version = 0 }))).Status);
        // The document logo is served by Main.
        using var server = new Server();
        // The document logo's ETag is taken from the stored options' version, 3 here.
        server.Store.Execute("INSERT INTO settings(key,value) VALUES('documentOptions',$value)", ("$value", JsonSerializer.Serialize(new { logoDataUrl = Http.Png(10, 10), version = 3 })));
        var client = server.Client();
        using (var image = await client.GetAsync("/api/branding/logo")) Assert.Equal("\"3\"", image.Headers.ETag?.Tag);
        client.DefaultRequestHeaders.Add("If-None-Match", "\"3\"");
        // Sending the matching ETag in If-None-Match gets 304 with no body.
        using (var image = await client.GetAsync("/api/branding/logo")) Assert.Equal(HttpStatusCode.NotModified, image.StatusCode);
    }

    [Fact]
    public async Task Supplier_account_entry_reversal_statement_report_and_exports()
    {
        await using var host = FeatureHost.Start(AccountFeatures.Map);
        var c = host.Client;
        var id = (await c.PostAsJsonAsync("/api/accounts", new { kind = "supplier", name = "Parça Deposu", phone = "0212 555 00 00", version = 0 }).Json()).GetProperty("id").GetInt64();
        // Version 1 is the account's version after creation; each write below sends the next
        // number (2 for the entry, 3 for the reversal).
        await c.PutAsJsonAsync($"/api/accounts/{id}", new { kind = "supplier", name = "Parça Deposu A.Ş.", version = 1 }).Json();
        // The entry date is today's date at a fixed UTC+3 offset, so it falls on the same day the
        // test expects even near midnight UTC.
        var today = DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(3)).ToString("yyyy-MM-dd");
        var entry = (await c.PostAsJsonAsync($"/api/accounts/{id}/entries", new { kind = "credit", amount = 1500m, description = "fatura 42", date = today, version = 2, requestId = Key() }).Json()).GetProperty("id").GetInt64();
        await c.PostAsJsonAsync($"/api/account-entries/{entry}/reverse", new { reason = "hatalı fatura", version = 3, requestId = Key() }).Json();
        var supplier = (await c.GetAsync("/api/accounts?kind=supplier").Json()).GetProperty("rows")[0];
        Assert.Equal("PARÇA DEPOSU A.Ş.", supplier.GetProperty("name").GetString());
        // 1500 in hundredths. The reversal is not removed, so the credit stays while the closing
        // balance returns to 0.
        Assert.Equal(150000, supplier.GetProperty("credit").GetInt64());
        Assert.Equal(0, supplier.GetProperty("closingBalance").GetInt64());
        // The statement lists both the original entry and its reversal.
        Assert.Equal(2, (await c.GetAsync($"/api/accounts/{id}/statement").Json()).GetProperty("rows").GetArrayLength());
        // Eight customer accounts come from the demo seed.
        Assert.Equal(8, (await c.GetAsync("/api/accounts/report?kind=customer").Json()).GetProperty("rows").GetArrayLength());
        Assert.Contains("\"PARÇA DEPOSU A.Ş.\";\"Tedarikçi\"", await c.GetStringAsync("/api/accounts/export"));
        Assert.Contains("\"Ters kayıt\"", await c.GetStringAsync($"/api/accounts/{id}/export"));
        // The test relies on the reversal taking the id after the original entry, so this tries to
        // reverse a reversal.
        Assert.Equal("Servis kaynaklı hareketi ilgili servis ekranından düzeltin. Ters kayıt yeniden ters çevrilemez.", (await Refused(() => c.PostAsJsonAsync($"/api/account-entries/{entry + 1}/reverse", new { reason = "tekrar", version = 4, requestId = Key() }))).Message);
    }

    [Fact]
    public async Task Categories_create_rename_and_delete_with_replacement()
    {
        await using var host = FeatureHost.Start(CategoryFeatures.Map);
        var c = host.Client;
        var id = (await c.PostAsJsonAsync("/api/categories", new { name = "Telefon", color = "#112233", version = 0, icon = "phone" }).Json()).GetProperty("id").GetInt64();
        await c.PutAsJsonAsync($"/api/categories/{id}", new { name = "Akıllı telefon", color = "#112233", version = 1 }).Json();
        // Category 1 still has records, so deleting it without a replacement is refused.
        Assert.Equal("Kullanılan kategorinin kayıtlarını taşımak için başka bir kategori seçin.", (await Refused(() => c.Send(HttpMethod.Delete, "/api/categories/1", new { version = 1 }))).Message);
        await c.Send(HttpMethod.Delete, "/api/categories/1", new { replacementId = id, version = 1 }).Json();
        var moved = CategoryFeatures.List(host.Db).Single(r => Convert.ToInt64(r["id"]) == id);
        Assert.Equal("Akıllı telefon", moved["name"]);
        // Three tickets moved over from the deleted category.
        Assert.Equal(3L, moved["ticketCount"]);
        Assert.Equal("phone", moved["icon"]);
        Assert.DoesNotContain(CategoryFeatures.List(host.Db), r => (string)r["name"]! == "Bilgisayar");
        // Seeding records that spell a default otherwise gives them its stored spelling.
        host.Db.Execute("DELETE FROM categories; UPDATE tickets SET category=' bilgisayar'; UPDATE stock SET category='ｂｉｌｇｉｓａｙａｒ'");
        CategoryFeatures.Initialize(host.Db);
        var seeded = CategoryFeatures.List(host.Db).Single(r => (string)r["name"]! == "Bilgisayar");
        // All 8 tickets and 6 stock rows were matched to the seeded default despite those spelling
        // differences.
        Assert.Equal((8L, 6L), (seeded["ticketCount"], seeded["stockCount"]));
    }

    [Fact]
    public async Task Sms_and_whatsapp_against_the_netgsm_stand_in()
    {
        // Runs the Netgsm test server from stubs/Netgsm on a real port, since the gateway calls it
        // over HTTP.
        using var standIn = new NetgsmStandIn();
        standIn.StartServer();
        var console = new StringWriter();
        var output = Console.Out;
        // The test server prints each accepted message to the console, so output is captured to
        // check what was sent.
        Console.SetOut(console);
        Environment.SetEnvironmentVariable("STS_NETGSM_URL", standIn.CreateClient().BaseAddress + "sms/rest/v2/");
        try
        {
            // An ephemeral protector keeps the encrypted password readable only for this host's
            // lifetime.
            await using var host = FeatureHost.Start((app, db) => NetgsmFeatures.Map(app, db, new EphemeralDataProtectionProvider().CreateProtector("BrideRio.Netgsm.v1")));
            var c = host.Client;
            var settings = new { usercode = "U", password = "P", header = "BRIDERIO", enabled = true, allowStaff = false, iysFilter = "0", template = NetgsmFeatures.DefaultTemplate, version = 0 };
            await c.PutAsJsonAsync("/api/integrations/netgsm", settings).Json();
            // The settings answer only reports that a password exists, not the password.
            Assert.True((await c.GetAsync("/api/integrations/netgsm").Json()).GetProperty("hasPassword").GetBoolean());
            var headers = await c.PostAsync("/api/integrations/netgsm/headers", null).Json();
            // The header list comes from the test server's configured headers, in order.
            Assert.Equal(["BRIDERIO", "SERVIS"], headers.GetProperty("headers").EnumerateArray().Select(h => h.GetString()));
            Assert.Equal("queued", (await c.PostAsJsonAsync("/api/tickets/1/sms", new { message = "Cihazınız hazır", confirm = true, requestId = Key() }).Json()).GetProperty("status").GetString());
            // Loggers of earlier hosts may still write, so the text is read under the writer's lock.
            lock (Console.Out) Assert.Contains("SMS 1 5550000001 Cihazınız hazır", console.ToString());
            var sent = (await c.GetAsync("/api/tickets/1/messages").Json())[0];
            // The provider id is the job id the test server returned.
            Assert.Equal("1", sent.GetProperty("providerId").GetString());
            await c.PutAsJsonAsync("/api/integrations/netgsm", settings with { password = "YANLIS", version = 1 }).Json();
            // A wrong password makes the test server answer 401, so the message is recorded as
            // failed instead of the request failing.
            Assert.Equal("failed", (await c.PostAsJsonAsync("/api/tickets/1/sms", new { message = "İkinci mesaj", confirm = true, requestId = Key() }).Json()).GetProperty("status").GetString());
            await c.PostAsJsonAsync("/api/tickets/1/whatsapp-draft", new { message = "Merhaba" }).Json();
            // Index 0 is the draft just made, so messages are listed newest first.
            var draft = (await c.GetAsync("/api/tickets/1/messages").Json())[0];
            // The WhatsApp draft's phone carries the 90 prefix that the SMS number above lacks.
            Assert.Equal("905550000001", draft.GetProperty("phone").GetString());
            Assert.Equal("draft", draft.GetProperty("status").GetString());
        }
        finally
        {
            // Restores the console and the environment variable so later tests are not pointed at
            // this test server.
            Console.SetOut(output);
            Environment.SetEnvironmentVariable("STS_NETGSM_URL", null);
        }
    }
}
