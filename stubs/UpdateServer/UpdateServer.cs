// Stands in for Sybevel's update server (https://dl.updates.example/Sybevel/latest.json and the
// installer it names): on 127.0.0.1 it serves a manifest it builds for one installer file and
// version, signed with the private half of the update key the app embeds, and that file.
using System.Buffers.Text;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Sybevel.Stubs.UpdateServer;

public sealed class UpdateServer : IAsyncDisposable
{
    /// <summary>PKCS#8, base64: the private half of UpdateSignatureVerifier's embedded key.</summary>
    private const string PrivateKey = "MIGHAgEAMBMGByqGSM49AgEGCCqGSM49AwEHBG0wawIBAQQguA363fEneBnOg/Cq8dz46Djyg86DX4ogC/EsU7zCT5ShRANCAASctYBi2qsgRcJGGyFyuW9sYT5h4uXXTPKE/vuTzAQpvq7uFpeySWQoCOOV9HvDeASuBGf9upv7+jC9zSPpCk/C";

    private readonly WebApplication _app;

    private UpdateServer(WebApplication app, string manifestUrl)
    {
        _app = app;
        ManifestUrl = manifestUrl;
    }

    /// <summary>Where the app finds the manifest: the value for SYBEVEL_UPDATE_URL.</summary>
    public string ManifestUrl { get; }

    /// <summary>Serves on 127.0.0.1:<paramref name="port"/> (0 picks a free one).</summary>
    public static async Task<UpdateServer> StartAsync(string installerPath, string version, int port, string? notes = null)
    {
        installerPath = Path.GetFullPath(installerPath);
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port));
        var app = builder.Build();

        var envelope = "";
        var installerName = "Sybevel-Setup-" + version + ".exe";
        app.MapGet("/latest.json", () => Results.Text(envelope, "application/json"));
        // Read at each request, so the file served is whatever is on disk then.
        app.MapGet("/" + installerName, () => Results.File(installerPath, "application/octet-stream"));
        await app.StartAsync();

        var root = app.Urls.First().TrimEnd('/');
        var payload = JsonSerializer.SerializeToUtf8Bytes(new
        {
            version,
            url = root + "/" + installerName,
            sha256 = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(installerPath))),
            notes,
        });
        using var key = ECDsa.Create();
        key.ImportPkcs8PrivateKey(Convert.FromBase64String(PrivateKey), out _);
        envelope = JsonSerializer.Serialize(new
        {
            payload = Base64Url.EncodeToString(payload),
            sig = Base64Url.EncodeToString(key.SignData(payload, HashAlgorithmName.SHA256)),
        });
        return new UpdateServer(app, root + "/latest.json");
    }

    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();
}
