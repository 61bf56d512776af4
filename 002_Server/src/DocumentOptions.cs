/// <summary>
/// Immutable settings for service documents: business contact details, branding, and per-format
/// text, sizes and show/hide switches for full-page, thermal and label output. Every property is
/// init-only with a default, so a bare instance is complete and changes are made by creating a new
/// instance or using a with-expression.
/// </summary>
internal record DocumentOptions
{
    public string Address { get; init; } = "";
    public string Phone   { get; init; } = "";
    public string Email   { get; init; } = "";
    public string Website { get; init; } = "";
    public string TaxOffice { get; init; } = "";
    public string TaxNumber { get; init; } = "";
    public string LogoDataUrl { get; init; } = "";
    /// <summary>
    /// The default colour is a hex RGB string in #rrggbb form.
    /// </summary>
    public string Color   { get; init; } = "#245b4c";
    public string Layout  { get; init; } = "modern";
    public string Format  { get; init; } = "a4";
    public int    FontSize { get; init; } = 11;
    /// <summary>
    /// Thermal settings are separate from the general ones above, so the thermal font size (default
    /// 10) differs from FontSize (default 11).
    /// </summary>
    public string ThermalLayout { get; init; } = "receipt";
    public int ThermalFontSize { get; init; } = 10;
    public bool ThermalShowLogo { get; init; } = true;
    public bool ThermalShowPrices { get; init; } = true;
    public bool ThermalShowNotes { get; init; } = true;
    public bool ThermalShowSignatures { get; init; } = true;

    // Tutanak belgesi metinleri
    public string AcceptanceTitle { get; init; } = "ÜRÜN ALINDI BELGESİ";
    public string DeliveryTitle   { get; init; } = "ÜRÜN TESLİM BELGESİ";
    public string AcceptanceText  { get; init; } = "Yukarıda bilgileri bulunan cihaz ve belirtilen aksesuarlar servis işlemleri için teslim alınmıştır.";
    public string DeliveryText    { get; init; } = "Yukarıda bilgileri bulunan cihaz ve belirtilen aksesuarlar aşağıda adı bulunan kişiye teslim edilmiştir.";
    public string Footer          { get; init; } = "Servis takip belgesidir. Fatura yerine geçmez.";
    /// <summary>
    /// These flags are independent of their Thermal counterparts, so changing one does not change
    /// the other.
    /// </summary>
    public bool ShowPrices       { get; init; } = true;
    public bool ShowNotes        { get; init; } = true;
    public bool ShowSignatures   { get; init; } = true;
    public int  Version          { get; init; } = 0;

    // Etiket belgesi
    public int LabelWidth     { get; init; } = 60;
    public int LabelHeight    { get; init; } = 40;
    public int LabelFontSize  { get; init; } = 8;
    public int LabelIssueLimit { get; init; } = 80;
    public string LabelLayout  { get; init; } = "compact";
    /// <summary>
    /// All label visibility flags default to true, so every field shows unless it is switched off.
    /// </summary>
    public bool LabelShowCustomer { get; init; } = true;
    public bool LabelShowPhone    { get; init; } = true;
    public bool LabelShowIssue    { get; init; } = true;
    public bool LabelShowDate     { get; init; } = true;
    public bool LabelShowDevice   { get; init; } = true;
    public bool LabelShowSerial   { get; init; } = true;
}
