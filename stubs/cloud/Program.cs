// Stand-in for SeldeLin Cloud, so the client can sign in, list, register and remove printers and
// read print history on this machine; it is not the real service. Accounts, their shared printers
// and print jobs come from accounts.json beside it; device tokens and IPP registrations live in
// memory until it stops. Start: dotnet run --project stubs/cloud -- --urls http://127.0.0.1:5080
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
builder.Services.ConfigureHttpJsonOptions(options => options.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);
var app = builder.Build();
var json = new JsonSerializerOptions(JsonSerializerDefaults.Web) { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
var accounts = JsonSerializer.Deserialize<List<Account>>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "accounts.json")), json)!;
var devices = new ConcurrentDictionary<string, Device>();
var ippUris = new ConcurrentDictionary<(string ServerId, string PrinterName), string>();

IResult Error(int status, string message) => Results.Json(new { Error = message }, statusCode: status);

(Account? Account, IResult? Error) SignIn(SignInRequest request)
{
    var account = accounts.FirstOrDefault(candidate => candidate.ServerId == request.ServerId);
    if (account is null) return (null, Error(404, $"No SeldeLin server has the ID '{request.ServerId}'."));
    return account.Password == request.Password ? (account, null) : (null, Error(401, "The password is wrong."));
}

(Account? Account, IResult? Error) ByToken(HttpRequest request)
{
    string header = request.Headers.Authorization.ToString();
    return header.StartsWith("Bearer ") && devices.TryGetValue(header["Bearer ".Length..], out var device)
        ? (accounts.First(account => account.ServerId == device.ServerId), null)
        : (null, Error(401, "This device is not registered."));
}

app.MapPost("/api/login", (SignInRequest request) =>
{
    var (account, error) = SignIn(request);
    return error ?? Results.Ok(new { account!.ServerId, ServerName = account.Name });
});

app.MapPost("/api/heartbeat", (SignInRequest request) =>
{
    var (account, error) = SignIn(request);
    if (error is not null) return error;
    app.Logger.LogInformation("Heartbeat from {Client} ({Device}) on {Server}", request.ClientName, request.DeviceId, account!.ServerId);
    return Results.NoContent();
});

// One token per server and device: registering the same device again returns its token.
app.MapPost("/api/devices", (SignInRequest request) =>
{
    var (account, error) = SignIn(request);
    if (error is not null) return error;
    if (string.IsNullOrWhiteSpace(request.DeviceId)) return Error(400, "A device ID is required.");
    var device = new Device(account!.ServerId, request.DeviceId);
    string token = devices.FirstOrDefault(entry => entry.Value == device).Key ?? RandomNumberGenerator.GetHexString(48, true);
    devices[token] = device;
    return Results.Ok(new { DeviceToken = token });
});

app.MapGet("/api/printers", (HttpRequest request) =>
{
    var (account, error) = ByToken(request);
    return error ?? Results.Ok(account!.Printers);
});

app.MapPost("/api/ipp-printers", (HttpRequest request, PrinterRequest body) =>
{
    var (account, error) = ByToken(request);
    if (error is not null) return error;
    if (!account!.Printers.Any(printer => printer.Name == body.PrinterName)) return Error(404, $"'{body.PrinterName}' is not a shared printer of this server.");
    string uri = ippUris.GetOrAdd((account.ServerId, body.PrinterName), _ => $"ipps://{request.Host.Host}:443/ipp/{RandomNumberGenerator.GetHexString(64, true)}");
    return Results.Ok(new { IppUri = uri });
});

app.MapDelete("/api/ipp-printers/{printerName}", (HttpRequest request, string printerName) =>
{
    var (account, error) = ByToken(request);
    if (error is not null) return error;
    return ippUris.TryRemove((account!.ServerId, printerName), out _) ? Results.NoContent() : Error(404, $"'{printerName}' is not registered as an IPP printer.");
});

app.MapPost("/api/history", (SignInRequest request) =>
{
    var (account, error) = SignIn(request);
    return error ?? Results.Ok(account!.Jobs);
});

app.Run();

record SignInRequest(string? ServerId, string? Password, string? DeviceId, string? ClientName);
record PrinterRequest(string PrinterName);
record Device(string ServerId, string DeviceId);
record Printer(string Name, string Status, bool IsDefault);
record Job(DateTime CreatedAt, string PrinterName, string FileName, string Status);
record Account(string ServerId, string Password, string Name, List<Printer> Printers, List<Job> Jobs);
