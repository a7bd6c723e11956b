/*
 * Test doubles for the licensing code: a loopback HTTP server that answers key requests and signs
 * activation tokens with a P-256 key made in memory, plus a settable clock, a settable hardware
 * identity and an in-memory licence store. A test creates a KeyServer, sets Answer, wires the
 * engine's licence classes to its Url through Licensing, and passes Verifier() so that tokens made
 * by Sign pass verification. Tests then change the TestClock or TestPc between calls to make time
 * pass or to make the machine look different.
 */
using System.Buffers.Text;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging.Abstractions;
using Sybevel.Engine.Licensing;

namespace Sybevel.Tests.Engine;

/// <summary>
/// A key server on a loopback port for tests, signing activations with a key made in the test.
/// <see cref="Answer"/> decides each reply from the path and the request body.
/// </summary>
internal sealed class KeyServer : IDisposable
{
    private readonly HttpListener _listener = new();
    /// <summary>
    /// The private half signs tokens in Sign; Verifier exports only the public half, and Dispose
    /// releases the key.
    /// </summary>
    private readonly ECDsa _signer = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    public KeyServer()
    {
        // HttpListener prefixes must end with a slash, which this Url does.
        Url = $"http://127.0.0.1:{FreePort()}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        // The serve loop runs in the background for the server's lifetime; the task is discarded
        // and ends when the listener closes.
        _ = Task.Run(ServeAsync);
    }

    public string Url { get; }

    /// <summary>
    /// A field, not a property, so Interlocked.Increment can take it by ref; every request counts,
    /// including ones Answer turns down.
    /// </summary>
    public int Requests;

    /// <summary>
    /// By default every path gets a 404 with an "unknown" error until a test sets its own answer.
    /// </summary>
    public Func<string, JsonNode, (int Status, object Body)> Answer { get; set; } =
        (_, _) => (404, new { error = "unknown" });

    /// <summary>A verifier that trusts this server's signing key.</summary>
    public ActivationTokenVerifier Verifier() => new(_signer.ExportSubjectPublicKeyInfo());

    /// <summary>
    /// The token is base64url of the payload JSON, a dot, then base64url of an ECDSA SHA-256
    /// signature over those same bytes; the payload carries the key's id from ShortKey.KeyId rather
    /// than the key itself.
    /// </summary>
    public string Sign(string key, string type, string device, DateTime activated, DateTime expires, params string[] components)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(new ActivationPayload(
            ShortKey.KeyId(key), type, device, components, activated, expires), JsonSerializerOptions.Web);
        return Base64Url.EncodeToString(payload) + "." + Base64Url.EncodeToString(_signer.SignData(payload, HashAlgorithmName.SHA256));
    }

    /// <summary>Wires the engine's licence classes as Program does, pointed at <paramref name="url"/>.</summary>
    public static (LicenseService Service, LicenseState State) Licensing(
        string url, ILicenseStore store, IHardwareIdProvider pc, IClock clock, ActivationTokenVerifier tokens)
    {
        var validator = new HttpLicenseValidator(HttpLicenseValidator.CreateClient(url), "1.0.0", NullLogger<HttpLicenseValidator>.Instance);
        var service = new LicenseService(store, validator, pc, clock, tokens, NullLogger<LicenseService>.Instance);
        return (service, new LicenseState(service));
    }

    /// <summary>A loopback port nothing listens on right now.</summary>
    public static int FreePort()
    {
        // Binding to port 0 lets the system choose a free port, which is read back and released
        // when the probe stops.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            // Once Dispose closes the listener, the pending wait throws and the loop ends quietly.
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }

            Interlocked.Increment(ref Requests);
            // A JSON null body becomes an empty object, so Answer always receives a node.
            var request = await JsonNode.ParseAsync(context.Request.InputStream) ?? new JsonObject();
            // Slashes are trimmed, so a request to "/activate" reaches Answer as "activate".
            var (status, body) = Answer(context.Request.Url!.AbsolutePath.Trim('/'), request);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            // Web options write camelCase names, so an anonymous object's token or error property
            // arrives under that lowercase name.
            await context.Response.OutputStream.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(body, JsonSerializerOptions.Web));
            context.Response.Close();
        }
    }

    public void Dispose()
    {
        _listener.Close();
        _signer.Dispose();
    }
}

internal sealed class TestClock(DateTime now) : IClock
{
    public DateTime UtcNow { get; set; } = now;
}

internal sealed class TestPc(string id, params string[] components) : IHardwareIdProvider
{
    public string Id { get; set; } = id;
    public string[] Components { get; set; } = components;
    public string GetHardwareId() => Id;
    public IReadOnlyList<string> GetHardwareComponents() => Components;
}

/// <summary>
/// Public fields let tests read what was stored; each setter reports success.
/// </summary>
internal sealed class MemoryLicenseStore : ILicenseStore
{
    public TrialRecord? Trial;
    public ProToken? Pro;
    public Task<TrialRecord?> GetTrialAsync(CancellationToken ct = default) => Task.FromResult(Trial);
    public Task<bool> SetTrialAsync(TrialRecord record, CancellationToken ct = default) { Trial = record; return Task.FromResult(true); }
    public Task<ProToken?> GetProTokenAsync(CancellationToken ct = default) => Task.FromResult(Pro);
    public Task<bool> SetProTokenAsync(ProToken token, CancellationToken ct = default) { Pro = token; return Task.FromResult(true); }
    public Task ClearProTokenAsync(CancellationToken ct = default) { Pro = null; return Task.FromResult(0); }
}
