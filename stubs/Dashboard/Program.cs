// Stand-in for the parents' dashboard, a server outside this project: just the two calls the PC makes
// through SyncClient, pair and sync. It serves HTTPS at the address it is started with, under a
// self-signed certificate for localhost that it makes on first start; it reads the family's settings
// from family.json in its folder on every request and keeps devices, used codes and usage in
// dashboard-data.json. Run it from its folder: dotnet run -- https://localhost:5443/
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using ScreenTime.Core;

if (args.Length != 1)
{
    Console.Error.WriteLine("usage: Dashboard https://localhost:5443/");
    return 2;
}

const string FamilyFile = "family.json", DataFile = "dashboard-data.json";
var gate = new object();
var wrongCodes = new List<DateTimeOffset>();
var certificate = LoadOrMakeCertificate();

var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(k => k.ConfigureHttpsDefaults(h => h.ServerCertificate = certificate));
var app = builder.Build();

app.Use(async (context, next) =>
{
    await next();
    Console.WriteLine($"{DateTimeOffset.Now:HH:mm:ss} {context.Request.Method} {context.Request.Path} {context.Response.StatusCode}");
});

app.MapPost("/api/agent/pair", (PairRequest request) =>
{
    lock (gate)
    {
        var family = Read<Family>(FamilyFile)!;
        var data = Read<Data>(DataFile) ?? new Data([], []);
        var now = DateTimeOffset.UtcNow;
        wrongCodes.RemoveAll(at => now - at > TimeSpan.FromHours(1));
        if (wrongCodes.Count >= 5) return Refuse(429, "Too many wrong codes. Wait an hour.");
        if (!family.PairingCodes.Contains(request.Code, StringComparer.OrdinalIgnoreCase))
        {
            wrongCodes.Add(now);
            return Refuse(404, "Unknown code.");
        }
        if (data.UsedCodes.Contains(request.Code, StringComparer.OrdinalIgnoreCase))
            return Refuse(410, "The code was already used.");

        data.UsedCodes.Add(request.Code);
        var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        var device = new Device(Guid.NewGuid().ToString("N"), request.MachineName, []);
        data.Devices[token] = device;
        Write(DataFile, data);
        return Results.Json(new PairResponse(device.DeviceId, token), Contract.Json);
    }
});

app.MapPost("/api/agent/sync", (HttpRequest http, SyncRequest request) =>
{
    lock (gate)
    {
        var data = Read<Data>(DataFile) ?? new Data([], []);
        var auth = http.Headers.Authorization.ToString();
        if (!auth.StartsWith("Bearer ") || !data.Devices.TryGetValue(auth["Bearer ".Length..], out var device))
            return Refuse(401, "Unknown device.");

        // A day's usage is never lowered.
        foreach (var usage in request.Usage)
            device.Usage[DayKey(usage.Date)] = Math.Max(device.Usage.GetValueOrDefault(DayKey(usage.Date)), usage.UsedSeconds);
        Write(DataFile, data);

        var family = Read<Family>(FamilyFile)!;
        var tz = TimeZoneInfo.FindSystemTimeZoneById(family.Timezone);
        var now = DateTimeOffset.UtcNow;
        var today = Evaluator.FamilyDate(now, tz);
        var bonus = family.Bonus.Where(b => Evaluator.FamilyDate(b.At, tz) == today).ToList();
        var allowance = family.Template.TryGetValue(Contract.WeekdayKeys[Evaluator.WeekdayIndex(today)], out var day)
            ? day.AllowanceMin : 0;
        return Results.Json(new SyncResponse(now, family.Timezone, family.Template,
            new TodayDto(today, (allowance + bonus.Sum(b => b.Minutes)) * 60,
                device.Usage.GetValueOrDefault(DayKey(today)), bonus),
            family.LockedUntil, family.BankMinutes, family.KidLinkUrl), Contract.Json);
    }
});

Console.WriteLine($"Dashboard stand-in on {args[0]}; family settings in {Path.GetFullPath(FamilyFile)}");
app.Run(args[0]);
return 0;

static IResult Refuse(int status, string error) =>
    Results.Json(new { error }, Contract.Json, statusCode: status);

static string DayKey(DateOnly date) => date.ToString("yyyy-MM-dd");

static T? Read<T>(string path) where T : class =>
    File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), Contract.Json) : null;

static void Write<T>(string path, T value) =>
    File.WriteAllText(path, JsonSerializer.Serialize(value, Contract.Json));

static X509Certificate2 LoadOrMakeCertificate()
{
    const string Pfx = "dashboard.pfx";
    if (!File.Exists(Pfx))
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.KeyCertSign, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(2));
        File.WriteAllBytes(Pfx, made.Export(X509ContentType.Pfx));
        File.WriteAllText("dashboard.crt", made.ExportCertificatePem());
        Console.WriteLine($"Made {Path.GetFullPath("dashboard.crt")}; trust it once (see the README).");
    }
    return X509CertificateLoader.LoadPkcs12FromFile(Pfx, null);
}

record Family(string Timezone, Dictionary<string, DayTemplateDto> Template, List<string> PairingCodes,
    string? KidLinkUrl, int? BankMinutes, DateTimeOffset? LockedUntil, List<BonusEvent> Bonus);

record Device(string DeviceId, string MachineName, Dictionary<string, int> Usage);

record Data(List<string> UsedCodes, Dictionary<string, Device> Devices);
