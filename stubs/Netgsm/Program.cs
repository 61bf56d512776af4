// Stand-in for the Netgsm SMS API, which can't be reached here. It answers only the two calls that
// NetgsmGateway makes, from its own settings:
//   dotnet run --project stubs/Netgsm -- --urls http://127.0.0.1:5080 --usercode U --password P --headers BRIDERIO,SERVIS
// Point the server at it with STS_NETGSM_URL=http://127.0.0.1:5080/sms/rest/v2/
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();
var credentials = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(app.Configuration["usercode"] + ":" + app.Configuration["password"]));
var headers = (app.Configuration["headers"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
long jobs = 0;

// Every call needs the configured usercode and password; anything else gets code "30".
app.Use(async (ctx, next) =>
{
    if (ctx.Request.Headers.Authorization == credentials) await next();
    else await Results.Json(new { code = "30", description = "Geçersiz kullanıcı adı veya şifre" }, statusCode: 401).ExecuteAsync(ctx);
});
app.MapGet("/sms/rest/v2/msgheader", () => Results.Json(new { code = "00", msgheaders = headers }));
app.MapPost("/sms/rest/v2/send", (JsonElement body) =>
{
    var header = body.TryGetProperty("msgheader", out var h) ? h.GetString() : null;
    if (header is null || !headers.Contains(header)) return Results.Json(new { code = "40", description = "Tanımsız mesaj başlığı" }, statusCode: 400);
    var messages = body.TryGetProperty("messages", out var m) && m.ValueKind == JsonValueKind.Array ? m.EnumerateArray().ToList() : [];
    if (messages.Count == 0 || messages.Any(x => !x.TryGetProperty("no", out var no) || !Regex.IsMatch(no.GetString() ?? "", "^5[0-9]{9}$") || !x.TryGetProperty("msg", out var msg) || string.IsNullOrEmpty(msg.GetString())))
        return Results.Json(new { code = "50", description = "Geçersiz numara veya mesaj" }, statusCode: 400);
    var jobid = Interlocked.Increment(ref jobs).ToString();
    foreach (var x in messages) Console.WriteLine($"SMS {jobid} {x.GetProperty("no").GetString()} {x.GetProperty("msg").GetString()}");
    return Results.Json(new { code = "00", jobid });
});
app.Run();
