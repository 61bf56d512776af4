/// <summary>
/// Rules that the jobs rest on.
/// </summary>
public class RuleTests
{
    [Fact]
    public void Password_verify_matches_only_its_own_hash()
    {
        var stored = Password.Hash("gizli123");
        Assert.True(Password.Verify("gizli123", stored));
        Assert.False(Password.Verify("Gizli123", stored));
        Assert.False(Password.Verify("gizli123", "düz metin"));
    }

    [Fact]
    public void Phone_numbers_for_sms_and_other_channels()
    {
        foreach (var phone in new[] { "0532 123 45 67", "+90 (532) 123-45-67", "0090 532 123 45 67", "532 123 45 67" })
            Assert.Equal("5321234567", NetgsmFeatures.Phone(phone, true));
        Assert.Equal("905321234567", NetgsmFeatures.Phone("0532 123 45 67", false));
        Assert.Equal("902121234567", NetgsmFeatures.Phone("0212 123 45 67", false));
        Assert.Equal("Bu sürümde SMS için Türkiye cep telefonu numarası gerekir.", Assert.Throws<DomainError>(() => NetgsmFeatures.Phone("0212 123 45 67", true)).Message);
        Assert.Equal("Müşterinin telefon numarasını kontrol edin.", Assert.Throws<DomainError>(() => NetgsmFeatures.Phone("12345", false)).Message);
    }

    [Fact]
    public void Image_checks_read_png_and_jpeg_sizes()
    {
        LoginAppearanceFeatures.ValidateImage(Http.Png(2048, 2048), "Arka plan");
        LoginAppearanceFeatures.ValidateImage(Http.Jpeg(2048, 1), "Arka plan");
        LoginAppearanceFeatures.ValidateImage("", "Arka plan");
        const string tooBig = "Geçerli, en fazla 2048 × 2048 boyutlarında bir görsel seçin.";
        Assert.Equal(tooBig, Assert.Throws<DomainError>(() => LoginAppearanceFeatures.ValidateImage(Http.Png(2049, 10), "Arka plan")).Message);
        Assert.Equal(tooBig, Assert.Throws<DomainError>(() => LoginAppearanceFeatures.ValidateImage(Http.Png(-1, 10), "Arka plan")).Message);
        Assert.Equal(tooBig, Assert.Throws<DomainError>(() => LoginAppearanceFeatures.ValidateImage(Http.Jpeg(10, 2049), "Arka plan")).Message);
        Assert.Equal(tooBig, Assert.Throws<DomainError>(() => LoginAppearanceFeatures.ValidateImage("data:image/jpeg;base64," + Convert.ToBase64String([0xff, 0xd8, 0xff, 0xd9, 0, 0]), "Arka plan")).Message);
        Assert.Equal("Arka plan için PNG veya JPEG dosyası seçin.", Assert.Throws<DomainError>(() => LoginAppearanceFeatures.ValidateImage("data:image/gif;base64,R0lG", "Arka plan")).Message);
    }

    [Fact]
    public async Task Account_statement_opening_running_and_closing_balances()
    {
        await using var host = FeatureHost.Start((_, _) => { });
        var id = host.Db.Insert("INSERT INTO accounts(kind,name,createdAt) VALUES('supplier','Depo','2026-01-01')");
        foreach (var (day, amount) in new[] { ("2026-01-05", 1000), ("2026-02-10", -300), ("2026-02-20", 200), ("2026-03-01", 50) })
            host.Db.Execute("INSERT INTO accountEntries(accountId,kind,amount,description,effectiveDate,createdAt,sourceKey) VALUES($id,'debit',$amount,'x',$day,$day,$key)", ("$id", id), ("$amount", amount), ("$day", day), ("$key", Guid.NewGuid().ToString()));
        var statement = AccountFeatures.Statement(host.Db, id, "2026-02-01", "2026-02-28");
        Assert.Equal(1000, statement.OpeningBalance);
        Assert.Equal([700L, 900L], statement.Rows.Select(r => (long)r["balance"]!));
        Assert.Equal((200, 300, 900, 950), (statement.Debit, statement.Credit, statement.ClosingBalance, statement.CurrentBalance));
        Assert.Equal("Başlangıç tarihi bitişten sonra olamaz.", Assert.Throws<DomainError>(() => AccountFeatures.Statement(host.Db, id, "2026-03-01", "2026-02-01")).Message);
    }

    [Fact]
    public void Licence_exempt_paths()
    {
        Assert.True(LicenseManager.LicenseExempt("/api/customers", "GET"));
        Assert.False(LicenseManager.LicenseExempt("/api/customers", "POST"));
        Assert.True(LicenseManager.LicenseExempt("/api/users/7/active", "POST"));
        Assert.False(LicenseManager.LicenseExempt("/api/users/7/password", "POST"));
        Assert.True(LicenseManager.LicenseExempt("/api/backups/restore", "POST"));
        Assert.False(LicenseManager.LicenseExempt("/api/updates/ready", "POST"));
    }
}
