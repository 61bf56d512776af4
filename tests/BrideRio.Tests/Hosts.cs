extern alias NetgsmStub;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;

// Main reads STS_DATA_DIR from the environment, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The program as Main joins it, on a data folder of its own; on Kestrel at 127.0.0.1 when asked.
/// </summary>
sealed class Server : WebApplicationFactory<Program>
{
    readonly string root = Directory.CreateTempSubdirectory("briderio-").FullName;
    readonly Action<IServiceCollection>? services;
    readonly bool kestrel;
    public Server(Action<IServiceCollection>? services = null, bool kestrel = false)
    {
        this.services = services; this.kestrel = kestrel;
        Environment.SetEnvironmentVariable("STS_DATA_DIR", Path.Combine(root, "Veri"));
        if (kestrel) UseKestrel();
    }
    public Store Store => Services.GetRequiredService<Store>();
    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        if (services != null) builder.ConfigureServices(services);
        if (kestrel) builder.UseSetting("urls", "http://127.0.0.1:0");
    }
    public HttpClient Client()
    {
        var client = CreateClient();
        client.DefaultRequestHeaders.Add("X-STS-Request", "1");
        return client;
    }
    /// <summary>
    /// First setup with demo data, then sign-in as its admin; returns the client and the recovery code.
    /// </summary>
    public async Task<(HttpClient Client, string RecoveryCode)> SignedIn()
    {
        var client = Client();
        var setup = await client.PostAsJsonAsync("/api/setup", new { name = "Ali Veli", business = "Test Servis", username = "Admin", password = "gizli123", demo = true }).Json();
        await client.PostAsJsonAsync("/api/auth/login", new { username = "admin", password = "gizli123" }).Json();
        return (client, setup.GetProperty("recoveryCode").GetString()!);
    }
    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        try { Directory.Delete(root, true); } catch (IOException) { }
    }
}

/// <summary>
/// One feature's own Map on a test host, over a Store set up as Main does with the demo data; the
/// admin's row stands in ctx.Items["user"] as the sign-in middleware puts it.
/// </summary>
sealed class FeatureHost : IAsyncDisposable
{
    readonly string root = Directory.CreateTempSubdirectory("briderio-").FullName;
    readonly WebApplication app;
    public Store Db { get; }
    public HttpClient Client { get; }
    FeatureHost(Action<WebApplication, Store> map)
    {
        Db = new Store(Path.Combine(root, "briderio.db"));
        Db.Initialize(); ReliabilityFeatures.Initialize(Db); CategoryFeatures.Initialize(Db); DocumentFeatures.Initialize(Db); SecondHandFeatures.Initialize(Db); NetgsmFeatures.Initialize(Db); AccountFeatures.Initialize(Db); ReliabilityFeatures.InitializeAccounts(Db); DataSyncFeatures.Initialize(Db); PasswordRecoveryManager.Initialize(Db);
        Db.Write((c, tx) =>
        {
            Store.Execute(c, tx, "INSERT INTO users(name,username,password,role,active) VALUES('Ali Veli','admin',$password,'admin',1)", ("$password", Password.Hash("gizli123")));
            Demo.Seed(c, tx);
        });
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseTestServer();
        app = builder.Build();
        app.Use((ctx, next) => { ctx.Items["user"] = Db.One("SELECT id,name,username,role,active FROM users WHERE id=1"); return next(); });
        map(app, Db);
        app.StartAsync().GetAwaiter().GetResult();
        Client = app.GetTestClient();
    }
    public static FeatureHost Start(Action<WebApplication, Store> map) => new(map);
    public async ValueTask DisposeAsync()
    {
        await app.DisposeAsync();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(root, true);
    }
}

/// <summary>
/// The Netgsm stand-in of stubs/Netgsm, on Kestrel at 127.0.0.1, with usercode U, password P.
/// </summary>
sealed class NetgsmStandIn : WebApplicationFactory<NetgsmStub::Program>
{
    public NetgsmStandIn() => UseKestrel();
    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("urls", "http://127.0.0.1:0");
        builder.UseSetting("usercode", "U"); builder.UseSetting("password", "P"); builder.UseSetting("headers", "BRIDERIO,SERVIS");
    }
}

static class Http
{
    /// <summary>
    /// Asserts the status and returns the JSON body (default for an empty one).
    /// </summary>
    public static async Task<JsonElement> Json(this Task<HttpResponseMessage> call, HttpStatusCode status = HttpStatusCode.OK)
    {
        using var response = await call;
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(response.StatusCode == status, $"{(int)response.StatusCode} {body}");
        return body.Length == 0 ? default : JsonDocument.Parse(body).RootElement.Clone();
    }
    public static string Error(this JsonElement body) => body.GetProperty("error").GetString()!;
    public static Task<HttpResponseMessage> Send(this HttpClient client, HttpMethod method, string url, object body) => client.SendAsync(new(method, url) { Content = JsonContent.Create(body) });
    public static string Png(int width, int height) => "data:image/png;base64," + Convert.ToBase64String([137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, .."IHDR"u8, .. BE(width), .. BE(height), 8, 6, 0, 0, 0, 0, 0, 0, 0]);
    public static string Jpeg(int width, int height) => "data:image/jpeg;base64," + Convert.ToBase64String([0xff, 0xd8, 0xff, 0xc0, 0, 17, 8, (byte)(height >> 8), (byte)height, (byte)(width >> 8), (byte)width, 3, 1, 0x22, 0, 2, 0x11, 1, 3, 0x11, 1]);
    static byte[] BE(int value) => [(byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value];
}
