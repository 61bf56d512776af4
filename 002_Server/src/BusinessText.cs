/*
 * Uppercases the free-text fields of incoming input records by Turkish rules after composing them
 * to NFC. Each record comes back as a modified copy made with a with expression, and null fields
 * stay null.
 */
using System.Globalization;
using System.Text;

internal static class BusinessText
{
    private static readonly CultureInfo Turkish =
        CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// Turkish casing maps i to İ and ı to I, so "istanbul" becomes "İSTANBUL" rather than
    /// "ISTANBUL". Composing first merges a base letter and its combining mark into one character
    /// before casing.
    /// </summary>
    public static string? Upper(string? value) =>
        value?.Normalize(NormalizationForm.FormC).ToUpper(Turkish);

    public static CustomerInput Normalize(CustomerInput value) => value with
    {
        Name = Upper(value.Name)!, Address = Upper(value.Address),
        Notes = Upper(value.Notes)
    };

    public static TicketInput Normalize(TicketInput value) => value with
    {
        Brand = Upper(value.Brand), Model = Upper(value.Model),
        Serial = Upper(value.Serial), Issue = Upper(value.Issue)!,
        Accessories = Upper(value.Accessories), Notes = Upper(value.Notes)
    };

    public static AccountInput Normalize(AccountInput value) => value with
    {
        Name = Upper(value.Name)!, Address = Upper(value.Address),
        Notes = Upper(value.Notes)
    };

    public static AccountEntryInput Normalize(AccountEntryInput value) =>
        value with { Description = Upper(value.Description)! };

    public static AccountReverseInput Normalize(AccountReverseInput value) =>
        value with { Reason = Upper(value.Reason)! };

    public static PaymentInput Normalize(PaymentInput value) =>
        value with { Note = Upper(value.Note) };

    public static IssueDocument Normalize(IssueDocument value) => value with
    {
        Recipient = Upper(value.Recipient), Note = Upper(value.Note)
    };
}
