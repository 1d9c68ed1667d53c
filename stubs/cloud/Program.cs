// Stand-in for the ZALTEREL cloud (https://companion-cloud.example), a server of the maker's that
// can't be had here. It serves only the routes that the Companion calls, each doing the real work:
// the update manifest and its downloads, built from the zips in the packages folder; the Command
// Center page with its pairing codes and browser approvals; code and browser pairing; and snapshot
// uploads. Paired devices and their last snapshots persist in devices.json in the data folder.
// A package's published hash may be given in a side file (WoWForeverCommandCenter.zip.sha256).
// Settings: --data DIR (default: data beside this file) and --packages DIR (default: DATA/packages).
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
WebApplication app = builder.Build();

string dataFolder = Path.GetFullPath(app.Configuration["data"] ?? Path.Combine(app.Environment.ContentRootPath, "data"));
string packagesFolder = Path.GetFullPath(app.Configuration["packages"] ?? Path.Combine(dataFolder, "packages"));
string devicesPath = Path.Combine(dataFolder, "devices.json");
Directory.CreateDirectory(packagesFolder);

const string AddonZip = "WoWForeverCommandCenter.zip";
const string CompanionZip = "ZALTEREL.Companion.zip";
TimeSpan lifetime = TimeSpan.FromMinutes(10);
object gate = new();
ConcurrentDictionary<string, DateTime> codes = new();
ConcurrentDictionary<string, BrowserPairing> pairings = new();
Dictionary<string, Device> devices = File.Exists(devicesPath)
    ? JsonSerializer.Deserialize<Dictionary<string, Device>>(File.ReadAllText(devicesPath))!
    : new();

string BaseUrl(HttpRequest request) => $"{request.Scheme}://{request.Host}";

Device AddDevice(string deviceName)
{
    Device device = new(Guid.NewGuid().ToString("N"), deviceName, Convert.ToHexString(RandomNumberGenerator.GetBytes(32)), null);

    lock (gate)
    {
        devices[device.Token] = device;
        File.WriteAllText(devicesPath, JsonSerializer.Serialize(devices));
    }

    return device;
}

JsonObject? Package(HttpRequest request, string file, Func<ZipArchive, string?> readVersion)
{
    string path = Path.Combine(packagesFolder, file);

    if (!File.Exists(path))
    {
        return null;
    }

    using ZipArchive zip = ZipFile.OpenRead(path);
    byte[] bytes = File.ReadAllBytes(path);

    return new JsonObject
    {
        ["version"] = readVersion(zip),
        ["downloadUrl"] = $"{BaseUrl(request)}/api/packages/{file}",
        // The hash published with the package: FILE.sha256 when present, else the file's own.
        ["sha256"] = File.Exists(path + ".sha256")
            ? File.ReadAllText(path + ".sha256").Trim()
            : Convert.ToHexStringLower(SHA256.HashData(bytes)),
        ["size"] = bytes.LongLength
    };
}

string? AddonVersion(ZipArchive zip)
{
    ZipArchiveEntry? toc = zip.GetEntry("WoWForeverCommandCenter/WoWForeverCommandCenter.toc");

    if (toc is null)
    {
        return null;
    }

    using StreamReader reader = new(toc.Open());
    string? line;

    while ((line = reader.ReadLine()) is not null)
    {
        if (line.StartsWith("## Version:", StringComparison.OrdinalIgnoreCase))
        {
            return line["## Version:".Length..].Trim();
        }
    }

    return null;
}

string? CompanionVersion(ZipArchive zip)
{
    ZipArchiveEntry? exe = zip.GetEntry("ZALTEREL.Companion.exe");

    if (exe is null)
    {
        return null;
    }

    string temporary = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".exe");
    exe.ExtractToFile(temporary);

    try
    {
        return FileVersionInfo.GetVersionInfo(temporary).ProductVersion;
    }
    finally
    {
        File.Delete(temporary);
    }
}

app.MapGet("/api/addon/manifest", (HttpRequest request) =>
{
    JsonObject manifest = new();

    if (Package(request, AddonZip, AddonVersion) is { } addon)
    {
        manifest["addon"] = addon;
    }

    if (Package(request, CompanionZip, CompanionVersion) is { } companion)
    {
        manifest["windows_companion"] = companion;
    }

    return Results.Json(manifest);
});

app.MapGet("/api/packages/{file}", (string file) =>
    file is AddonZip or CompanionZip && File.Exists(Path.Combine(packagesFolder, file))
        ? Results.File(Path.Combine(packagesFolder, file), "application/zip")
        : Results.NotFound());

// The signed-in user's Command Center: a fresh single-use pairing code on every view, the browser
// pairings waiting for approval (?approve=ID approves one), and the paired devices.
app.MapGet("/app.html", (HttpRequest request, string? approve) =>
{
    DateTime now = DateTime.UtcNow;

    if (approve is not null && pairings.Values.FirstOrDefault(p => p.Id == approve && p.Expires > now) is { } approved)
    {
        approved.Approved = true;
    }

    string code = Convert.ToHexString(RandomNumberGenerator.GetBytes(4));
    codes[code] = now + lifetime;

    string pending = string.Concat(pairings.Values
        .Where(p => p.Expires > now && !p.Approved)
        .Select(p => $"<li>{WebUtility.HtmlEncode(p.DeviceName)} <a href=\"{BaseUrl(request)}/app.html?approve={p.Id}\">approve</a></li>"));

    string paired;

    lock (gate)
    {
        paired = string.Concat(devices.Values.Select(d =>
            $"<li>{WebUtility.HtmlEncode(d.Name)} ({d.Id}): " +
            (d.LastSnapshot is { } s
                ? $"{WebUtility.HtmlEncode(s.CharacterName)}, snapshot {WebUtility.HtmlEncode(s.SnapshotId)}, {s.ReceivedAt:u}"
                : "no snapshot yet") +
            "</li>"));
    }

    return Results.Content(
        "<!DOCTYPE html><html><head><title>ZALTEREL Command Center</title></head><body>" +
        "<h1>ZALTEREL Command Center</h1>" +
        $"<p>Pairing code: <strong id=\"code\">{code[..4]}-{code[4..]}</strong> (single use, 10 minutes)</p>" +
        $"<h2>Waiting for approval</h2><ul>{pending}</ul>" +
        $"<h2>Paired devices</h2><ul>{paired}</ul></body></html>",
        "text/html");
});

app.MapPost("/api/companion/claim", (JsonObject body) =>
{
    string code = body["code"]?.GetValue<string>()?.ToUpperInvariant() ?? string.Empty;

    if (!codes.TryRemove(code, out DateTime expires) || expires < DateTime.UtcNow)
    {
        return Results.NotFound();
    }

    Device device = AddDevice(body["deviceName"]?.GetValue<string>() ?? "Unknown device");
    return Results.Json(new { deviceId = device.Id, deviceToken = device.Token });
});

app.MapPost("/api/companion/browser-pair/start", (HttpRequest request, JsonObject body) =>
{
    string? token = body["requestToken"]?.GetValue<string>();

    if (string.IsNullOrWhiteSpace(token))
    {
        return Results.BadRequest();
    }

    pairings[token] = new BrowserPairing(
        Guid.NewGuid().ToString("N"),
        body["deviceName"]?.GetValue<string>() ?? "Unknown device",
        DateTime.UtcNow + lifetime);

    return Results.Json(new { approvalUrl = $"{BaseUrl(request)}/app.html" });
});

app.MapPost("/api/companion/browser-pair/claim", (JsonObject body) =>
{
    string token = body["requestToken"]?.GetValue<string>() ?? string.Empty;

    if (!pairings.TryGetValue(token, out BrowserPairing? pairing) || pairing.Expires < DateTime.UtcNow)
    {
        return Results.NotFound();
    }

    if (!pairing.Approved || !pairings.TryRemove(token, out _))
    {
        return Results.Json(new { status = "pending" });
    }

    Device device = AddDevice(pairing.DeviceName);
    return Results.Json(new { status = "paired", deviceId = device.Id, deviceToken = device.Token });
});

app.MapPost("/api/companion/snapshot", (HttpRequest request, JsonObject body) =>
{
    string token = request.Headers.Authorization.ToString().Replace("Bearer ", string.Empty);

    lock (gate)
    {
        if (!devices.TryGetValue(token, out Device? device))
        {
            return Results.Unauthorized();
        }

        if (body["snapshot_id"]?.ToString() is { } snapshotId)
        {
            devices[token] = device with
            {
                LastSnapshot = new Snapshot(body["character_name"]?.ToString() ?? "Unknown character", snapshotId, DateTime.UtcNow)
            };
            File.WriteAllText(devicesPath, JsonSerializer.Serialize(devices));
        }
    }

    return Results.Ok();
});

app.Run();

internal sealed record Snapshot(string CharacterName, string SnapshotId, DateTime ReceivedAt);

internal sealed record Device(string Id, string Name, string Token, Snapshot? LastSnapshot);

internal sealed record BrowserPairing(string Id, string DeviceName, DateTime Expires)
{
    public bool Approved { get; set; }
}
