/*
 * Runs real agents on loopback without mDNS and talks to them over HTTPS as the phone would: read
 * the pairing link, trust the certificate only by its fingerprint, pair, then upload with the
 * bearer secret. A second agent over the same folders checks that fingerprint, port and transfer
 * state survive a restart, and a held port forces the move to a free one.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Web;

namespace Tew.Tests;

public sealed class TewAgentTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("tew-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    private AgentPaths Paths() => new(Path.Combine(_root, "sync"), Path.Combine(_root, "state"));

    /// <summary>A client that trusts the agent's certificate only when its SHA-256 is the link's fp.</summary>
    private static HttpClient Client(string fp, int port) => new(new HttpClientHandler
    {
        ServerCertificateCustomValidationCallback = (_, cert, _, _) =>
            Convert.ToHexStringLower(SHA256.HashData(cert!.RawData)) == fp
    }) { BaseAddress = new Uri($"https://127.0.0.1:{port}") };

    [Fact]
    public async Task A_phone_pairs_sends_a_file_and_stays_paired_across_a_restart()
    {
        // false, false: listen on loopback only and start no mDNS; port 0 lets the system pick a
        // free port.
        var agent = new TewAgent(Paths(), "PC", false, false);
        await agent.StartAsync(0, false);
        var paired = false;
        agent.Identity.PairedChanged += () => paired = true;
        var link = HttpUtility.ParseQueryString(new Uri(agent.NewPairingLink("127.0.0.1")).Query);
        var port = int.Parse(link["port"]!);
        using var http = Client(link["fp"]!, port);

        // One wrong code answers 403 and still leaves this source free to pair with the right one.
        var wrong = await http.PostAsJsonAsync("/v1/pair", new { code = "nope", deviceId = "p1", deviceName = "Phone" });
        Assert.Equal(HttpStatusCode.Forbidden, wrong.StatusCode);
        var ok = await http.PostAsJsonAsync("/v1/pair", new { code = link["code"], deviceId = "p1", deviceName = "Phone" });
        var secret = (await ok.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("secret").GetString();
        // PairedChanged has been raised by the time the pairing response is read.
        Assert.True(paired);

        var bytes = "photo bytes"u8.ToArray();
        var id = Guid.NewGuid().ToString();
        var transfer = new { id, name = "IMG_1.jpg", size = bytes.Length, sha256 = Convert.ToHexStringLower(SHA256.HashData(bytes)) };
        // Without Authorization the group filter answers 401; with the bearer secret the same
        // create gets 201.
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.PostAsJsonAsync("/v1/transfers", transfer)).StatusCode);
        http.DefaultRequestHeaders.Authorization = new("Bearer", secret);
        Assert.Equal(HttpStatusCode.Created, (await http.PostAsJsonAsync("/v1/transfers", transfer)).StatusCode);
        // Two PATCHes at offsets 0 and 5, each answering 200, deliver the whole file into
        // ReceiveDir.
        foreach (var (offset, part) in new[] { (0, bytes[..5]), (5, bytes[5..]) })
        {
            var patch = new HttpRequestMessage(HttpMethod.Patch, "/v1/transfers/" + id) { Content = new ByteArrayContent(part) };
            patch.Headers.Add("Upload-Offset", offset.ToString());
            Assert.Equal(HttpStatusCode.OK, (await http.SendAsync(patch)).StatusCode);
        }
        Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(Paths().ReceiveDir, "IMG_1.jpg")));

        // The first agent is disposed so its port is free again; the second starts on the stored
        // port, must get that same port and the same fingerprint, and still knows the transfer for
        // the same secret.
        await agent.DisposeAsync();
        await using var again = new TewAgent(Paths(), "PC", false, false);
        await again.StartAsync(again.Identity.File.Port, false);
        Assert.Equal(link["fp"], again.Identity.Fingerprint);
        Assert.Equal(port, again.Identity.File.Port);
        using var http2 = Client(link["fp"]!, port);
        http2.DefaultRequestHeaders.Authorization = new("Bearer", secret);
        Assert.Equal(HttpStatusCode.OK, (await http2.GetAsync("/v1/transfers/" + id)).StatusCode);
    }

    [Fact]
    public async Task A_taken_port_moves_the_agent_to_a_free_one()
    {
        // The listener takes a free port and holds it, so starting the agent there fails with the
        // port taken and moves it to a nonzero port that is saved into the identity.
        var taken = new TcpListener(IPAddress.Loopback, 0);
        taken.Start();
        try
        {
            var port = ((IPEndPoint)taken.LocalEndpoint).Port;
            await using var agent = new TewAgent(Paths(), "PC", false, false);
            await agent.StartAsync(port, false);
            Assert.NotEqual(port, agent.Identity.File.Port);
            Assert.NotEqual(0, agent.Identity.File.Port);
        }
        finally { taken.Stop(); }
    }
}
