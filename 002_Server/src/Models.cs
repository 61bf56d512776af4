/*
 * Declares input records for settings, payments, stock, movements and users, an exception carrying
 * a status code, and salted PBKDF2-SHA256 password hashing whose "salt:key" output Hash writes and
 * Verify parses.
 */
using System.Security.Cryptography;

record SettingsInput(string? Business);
record ThemeInput(string? Theme);
record AdminPasswordInput(string? NewPassword);
record PaymentInput(long TicketId, decimal Amount, string? Method, string? Note, string? RequestId = null);
record StockInput(string? Name, string? Sku, string? Category, int Quantity, int Minimum, decimal UnitPrice);
record MovementInput(int Change, string? Note, int Version);
record UserInput(string? Name, string? Username, string? Password, string? Role);
record ActiveInput(bool Active);
record PasswordInput(string? CurrentPassword, string? NewPassword);

class DomainError : Exception {
    public int Status { get; }
    /// <summary>
    /// Status defaults to 400 when only a message is given.
    /// </summary>
    public DomainError(string message, int status = 400) : base(message) { Status = status; }
}

static class Password
{
    public static string Hash(string password)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        // The iteration count, algorithm and 32-byte length must match Verify, or stored hashes
        // stop verifying.
        var pbkdf2 = Rfc2898DeriveBytes.Pbkdf2(password, salt, 210000, HashAlgorithmName.SHA256, 32);
        // Base64 never contains a colon, so Verify's Split recovers salt and key.
        return Convert.ToBase64String(salt) + ":" + Convert.ToBase64String(pbkdf2);
    }

    public static bool Verify(string password, string stored)
    {
        // Malformed stored text, such as a missing colon or bad base64, throws inside and yields
        // false.
        try
        {
            var parts = stored.Split(':');
            var salt = Convert.FromBase64String(parts[0]);
            var expected = Convert.FromBase64String(parts[1]);
            var pbkdf2 = Rfc2898DeriveBytes.Pbkdf2(password, salt, 210000, HashAlgorithmName.SHA256, 32);
            return CryptographicOperations.FixedTimeEquals(pbkdf2, expected);
        }
        catch { return false; }
    }
}
