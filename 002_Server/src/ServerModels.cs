/*
 * Records holding a session's user, expiry and auth version, plus the fields of setup, login,
 * customer and ticket requests.
 */
namespace BrideRio.Server;

internal record Session(long UserId, DateTime Expires, long AuthVersion);
internal record SetupInput(string Name, string Business, string Username, string Password, bool Demo);
internal record LoginInput(string Username, string Password);
/// <summary>
/// Version defaults to 0 when omitted, unlike TicketInput, where it must be passed.
/// </summary>
internal record CustomerInput(string Name, string Phone, string Email, string Address, string Notes, int Version = 0);
/// <summary>
/// TechnicianId is nullable, so a ticket can carry no technician.
/// </summary>
internal record TicketInput(long CustomerId, string Category, string Brand, string Model, string Serial, string Issue, string Accessories, string Status, string Priority, long? TechnicianId, decimal Price, string Notes, int Version);
