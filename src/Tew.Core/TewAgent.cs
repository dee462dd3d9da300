/*
 * Hosts the agent's HTTPS endpoints on ASP.NET Core Kestrel and, when asked, an mDNS responder.
 * The constructor only loads Identity and Incoming; StartAsync must run before NewPairingLink,
 * because it first recovers unfinished transfers, then binds the server, reads back the port
 * actually bound, stores it in the identity and hands it to the mDNS responder. Pairing requests
 * go straight to Identity, while every transfer route first passes the bearer check and then
 * delegates to Incoming, whose Reply becomes a JSON response. DisposeAsync stops mDNS before the
 * server.
 */
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Tew;

/// <summary>
/// The agent: the HTTPS server the phone pairs with and sends its files to, and the mDNS answer
/// that lets the phone find it again.
/// </summary>
public sealed class TewAgent : IAsyncDisposable
{
    /// <summary>The port a new identity asks for first; a taken one moves the agent to a free port.</summary>
    public const int DefaultPort = 47653;

    private readonly string _computerName;
    /// <summary>
    /// _anyAddress makes Build listen on IPAddress.Any instead of loopback, and _advertise decides
    /// whether StartAsync starts mDNS; the tests pass false for both.
    /// </summary>
    private readonly bool _anyAddress, _advertise;
    private WebApplication? _app;
    private MdnsResponder? _mdns;
    /// <summary>
    /// The port actually bound, read back in StartAsync; until then it holds 0, and NewPairingLink
    /// would pass 0.
    /// </summary>
    private int _port;

    public Identity Identity { get; }
    public Incoming Incoming { get; }

    /// <summary>Set on the way up when asked to check, and again after a fix.</summary>
    public Firewall.State FirewallState { get; set; } = Firewall.State.Unknown;

    /// <summary>
    /// Nothing touches the network here; the identity gets DefaultPort as the port to ask for
    /// first, and the hosts pass Identity.File.Port back into StartAsync.
    /// </summary>
    public TewAgent(AgentPaths paths, string computerName, bool anyAddress, bool advertise)
    {
        _computerName = computerName;
        _anyAddress = anyAddress;
        _advertise = advertise;
        Identity = new Identity(paths, computerName, DefaultPort);
        Incoming = new Incoming(paths);
    }

    public async Task StartAsync(int port, bool checkFirewall)
    {
        // Recover runs before the server is built, so records and staged parts left by an
        // interrupted run are settled before any request can ask about them.
        Incoming.Recover();
        try
        {
            _app = Build(port);
            await _app.StartAsync().ConfigureAwait(false);
        }
        catch (IOException) when (port != 0) // taken: any free port will do
        {
            // The failed app is disposed before a second one is built on port 0, where the system
            // picks a free port; the filter leaves port 0 itself out, so a failure there
            // propagates.
            await _app!.DisposeAsync().ConfigureAwait(false);
            _app = Build(0);
            await _app.StartAsync().ConfigureAwait(false);
        }
        // With port 0 the requested number is not the real one, so the first bound address is
        // parsed: an address ending in :51234 gives 51234.
        var address = _app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        _port = new Uri(address).Port;
        // Saved only on change, so a moved port persists and the next start asks for it first; the
        // restart test relies on this to reach the same port.
        if (Identity.File.Port != _port) Identity.SetPort(_port);
        if (_advertise)
        {
            _mdns = new MdnsResponder(_computerName, _port, Identity.File.ComputerId);
            _mdns.Start();
        }
        if (checkFirewall) FirewallState = Firewall.Check(Environment.ProcessPath ?? "");
    }

    /// <summary>
    /// Needs StartAsync to have run, so that _port holds the bound port rather than 0.
    /// </summary>
    public string NewPairingLink(string address) => Identity.PairingLink(address, _port);

    private WebApplication Build(int port)
    {
        var builder = WebApplication.CreateSlimBuilder();
        // With every logging provider cleared, the server writes no log output.
        builder.Logging.ClearProviders();
        // A single endpoint with HTTPS using the identity's certificate; the tests' client trusts
        // it only when its SHA-256 equals the fp from the pairing link.
        builder.WebHost.ConfigureKestrel(k =>
            k.Listen(_anyAddress ? IPAddress.Any : IPAddress.Loopback, port, l => l.UseHttps(Identity.Cert)));
        var app = builder.Build();

        // /v1/pair sits outside the bearer-protected group, since a phone holds no secret before
        // it pairs.
        app.MapPost("/v1/pair", (PairRequest? req, HttpContext ctx) =>
        {
            // A missing body or empty device fields answer 400 before Identity sees the request; a
            // null Code is left for TryPair to judge.
            if (string.IsNullOrEmpty(req?.DeviceId) || string.IsNullOrEmpty(req.DeviceName))
                return Results.Json(new { v = 1, error = "bad_request" }, statusCode: 400);
            // The remote IP is the source that Identity's wrong-code lock counts per;
            // IdentityTests show ten wrong codes locking one source.
            var (result, secret) = Identity.TryPair(req.Code, req.DeviceId, req.DeviceName, req.Replace,
                ctx.Connection.RemoteIpAddress?.ToString());
            // Ok returns the new secret with the computer's id and name; 403 for a bad code, 409
            // when another phone is paired and Replace was not set, and any other result, Locked
            // included, gives 429.
            return result switch
            {
                Identity.PairResult.Ok => Results.Json(new
                    { v = 1, secret, computerId = Identity.File.ComputerId, computerName = Identity.File.ComputerName }),
                Identity.PairResult.BadCode => Results.Json(new { v = 1, error = "bad_code" }, statusCode: 403),
                Identity.PairResult.AlreadyPaired => Results.Json(new { v = 1, error = "already_paired" }, statusCode: 409),
                _ => Results.Json(new { v = 1, error = "locked" }, statusCode: 429),
            };
        });

        // The group filter runs before every transfer handler and passes the whole Authorization
        // header; CheckBearer accepts only "Bearer " plus the secret, so a bare secret or a
        // missing header gets 401.
        var transfers = app.MapGroup("/v1/transfers").AddEndpointFilter(async (ctx, next) =>
            Identity.CheckBearer(ctx.HttpContext.Request.Headers.Authorization)
                ? await next(ctx)
                : Results.Json(new { v = 1, error = "unauthorized" }, statusCode: 401));
        // Null fields become empty strings, leaving Incoming to decide what to refuse.
        transfers.MapPost("", async (TransferRequest t) =>
            Answer(await Incoming.Create(t.Id ?? "", t.Name ?? "", t.Size, t.Sha256 ?? "")));
        transfers.MapGet("/{id}", async (string id) => Answer(await Incoming.Get(id)));
        transfers.MapPatch("/{id}", async (string id, HttpContext ctx) =>
        {
            // The body limit is raised to Incoming's per-file maximum for this request only, so a
            // whole file can arrive in one PATCH.
            ctx.Features.Get<IHttpMaxRequestBodySizeFeature>()!.MaxRequestBodySize = Incoming.MaxFileBytes;
            // The Upload-Offset header is passed as raw text; IncomingTests show an offset that
            // differs from the bytes received answering 409.
            var reply = await Incoming.Append(id, ctx.Request.Headers["Upload-Offset"], ctx.Request.Body, ctx.RequestAborted);
            if (reply is not null) return Answer(reply);
            // A null reply means the client is gone, so the connection is dropped without writing
            // a response.
            ctx.Abort(); // the connection is gone: nobody to answer
            return Results.Empty;
        });
        return app;
    }

    private static IResult Answer(Reply reply) => Results.Json(reply.Body, statusCode: reply.Status);

    /// <summary>
    /// Nullable strings let an absent JSON field arrive as null for the checks above; an absent
    /// Replace stays false.
    /// </summary>
    private sealed record PairRequest(string? Code, string? DeviceId, string? DeviceName, bool Replace);
    private sealed record TransferRequest(string? Id, string? Name, long Size, string? Sha256);

    public async ValueTask DisposeAsync()
    {
        // The responder goes first; if StartAsync never built an app there is no server to stop,
        // and StopAsync runs before the app's DisposeAsync.
        _mdns?.Dispose();
        if (_app is null) return;
        await _app.StopAsync().ConfigureAwait(false);
        await _app.DisposeAsync().ConfigureAwait(false);
    }
}
