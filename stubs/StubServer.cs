// STAND-IN: a plain replacement for Cybelia Core (OAuth sign-in, host keys, the recovery key) and
// the Evvibex server (saved commands, devices, sessions and the host hub), so the host can be run
// and tested on this machine. One account, state in memory, nothing persisted. It is not the real
// service: only the endpoints the host calls, with real checks of issued codes and bearer tokens.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Microsoft.AspNetCore.SignalR;

namespace Evvibex.Stubs;

/// <summary>
/// Serves, from one in-memory StubState, the OAuth sign-in and token endpoints, host-key issue and
/// the recovery key, then an /api group that accepts only a valid Host Key as the bearer token, and
/// the SignalR host hub, whose middleware looks up the device from the Host Key and hands it to the
/// hub through HttpContext.Items before negotiation.
/// </summary>
public static class StubServer
{
    public const string DefaultUrl = "http://localhost:5080";

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (builder.Configuration["urls"] is null)
        {
            builder.WebHost.UseUrls(DefaultUrl);
        }
        builder.Services.AddSingleton<StubState>();
        builder.Services.AddSignalR();
        var app = builder.Build();
        var stub = app.Services.GetRequiredService<StubState>();

        // There is no login page to stand in for: authorize issues a code for the one account at
        // once and sends the browser back with it and the state it was given.
        app.MapGet("/oauth/authorize", (HttpRequest req) =>
        {
            string? redirect = req.Query["redirect_uri"], clientId = req.Query["client_id"];
            if (string.IsNullOrEmpty(redirect) || string.IsNullOrEmpty(clientId) || req.Query["response_type"] != "code")
            {
                return Error(400, "The authorize request is missing client_id, redirect_uri or response_type=code.", "invalid_request");
            }
            string code = stub.Issue(stub.Codes, $"{clientId} {redirect}");
            return Results.Redirect($"{redirect}?code={code}&state={Uri.EscapeDataString(req.Query["state"].ToString())}");
        });

        app.MapPost("/oauth/token", (HttpRequest req) =>
        {
            var form = req.Form;
            // The code is removed as it is checked, so each code can be exchanged only once.
            // Unlike an OAuth 2.0 token response, the reply carries no token_type or expires_in.
            if (form["grant_type"] != "authorization_code"
                || !stub.Codes.TryRemove(form["code"].ToString(), out string? issuedTo)
                || issuedTo != $"{form["client_id"]} {form["redirect_uri"]}")
            {
                return Error(400, "The code is unknown, used, or was issued to another client.", "invalid_grant");
            }
            return Results.Json(new Dictionary<string, string>
            {
                ["access_token"] = stub.Issue(stub.AccessTokens, "account"),
                ["refresh_token"] = stub.Issue(stub.RefreshTokens, "account"),
            });
        });

        app.MapPost("/api/host-keys", (HttpRequest req, HostKeyRequest body) =>
        {
            if (!stub.AccessTokens.ContainsKey(Bearer(req)))
            {
                return Error(401, "Sign in first.", "unauthorized");
            }
            var device = new Device(Guid.NewGuid(), body.Name, DateTime.UtcNow);
            stub.Devices[device.Id] = device;
            return Results.Json(new { plainToken = stub.Issue(stub.HostKeys, device.Id.ToString()) });
        });

        app.MapGet("/api/recovery/public-key", (HttpRequest req) => stub.AccessTokens.ContainsKey(Bearer(req))
            ? Results.Json(new { publicKeyBase64 = Convert.ToBase64String(stub.RecoveryKey.ExportSubjectPublicKeyInfo()) })
            : Error(401, "Sign in first.", "unauthorized"));

        app.MapPost("/api/recovery/grant", (HttpRequest req) => stub.AccessTokens.ContainsKey(Bearer(req))
            ? Results.Json(new
            {
                privateKeyBase64 = Convert.ToBase64String(stub.RecoveryKey.ExportPkcs8PrivateKey()),
                expiresAt = DateTime.UtcNow.AddMinutes(5),
            })
            : Error(401, "Sign in first.", "unauthorized"));

        // Everything below is the Evvibex server, where this computer's Host Key is the bearer token.
        var api = app.MapGroup("/api").AddEndpointFilter(async (context, next) =>
            stub.DeviceOf(Bearer(context.HttpContext.Request)) is null
                ? Error(401, "This computer's key isn't valid.", "invalid_host_key")
                : await next(context));

        api.MapGet("/saved-commands", () => stub.SavedCommands.Values.OrderBy(c => c.Label));
        api.MapPost("/saved-commands", (SavedCommandRequest body) =>
        {
            var command = new SavedCommand(Guid.NewGuid(), body.Label, body.CommandText);
            stub.SavedCommands[command.Id] = command;
            return command;
        });
        api.MapPut("/saved-commands/{id:guid}", (Guid id, SavedCommandRequest body) =>
            stub.SavedCommands.ContainsKey(id)
                ? Results.Json(stub.SavedCommands[id] = new SavedCommand(id, body.Label, body.CommandText))
                : Error(404, "No such saved command.", "not_found"));
        api.MapDelete("/saved-commands/{id:guid}", (Guid id) =>
            stub.SavedCommands.TryRemove(id, out _) ? Results.NoContent() : Error(404, "No such saved command.", "not_found"));

        api.MapGet("/devices", () => new
        {
            hostDevices = stub.Devices.Values.Select(d => new
            {
                d.Id, d.Name, d.Platform, d.LastSeenAt, d.CreatedAt, isOnline = d.ConnectionId != null,
            }),
        });
        api.MapDelete("/devices/{id:guid}", (Guid id) =>
        {
            if (!stub.Devices.TryRemove(id, out _))
            {
                return Error(404, "No such computer.", "not_found");
            }
            foreach (var key in stub.HostKeys.Where(k => k.Value == id.ToString()))
            {
                stub.HostKeys.TryRemove(key.Key, out _);
            }
            return Results.NoContent();
        });

        // What other devices use to reach a host's sessions: the list, the output so far, input.
        api.MapGet("/sessions", () => stub.Sessions.Values);
        api.MapGet("/sessions/{id:guid}/output", (Guid id) =>
            stub.Sessions.TryGetValue(id, out var s) ? Results.Text(s.Output.ToString()) : Error(404, "No such session.", "not_found"));
        api.MapPost("/sessions/{id:guid}/input", async (Guid id, InputRequest body, IHubContext<HostHub> hub) =>
        {
            if (!stub.Sessions.TryGetValue(id, out var session) || !session.Active
                || stub.Devices.GetValueOrDefault(session.DeviceId)?.ConnectionId is not { } connection)
            {
                return Error(409, "That session isn't running on a connected computer.", "session_offline");
            }
            await hub.Clients.Client(connection).SendAsync("Input", id, body.Data);
            return Results.NoContent();
        });

        // The hub checks the Host Key before SignalR negotiates, so a refused key is a plain 401.
        app.Use(async (context, next) =>
        {
            if (context.Request.Path.StartsWithSegments("/hubs/host"))
            {
                string token = context.Request.Query["access_token"].ToString() is { Length: > 0 } q ? q : Bearer(context.Request);
                if (stub.DeviceOf(token) is not { } device)
                {
                    await Error(401, "This computer's key isn't valid.", "invalid_host_key").ExecuteAsync(context);
                    return;
                }
                context.Items["device"] = device;
            }
            await next(context);
        });
        app.MapHub<HostHub>("/hubs/host");
        return app;
    }

    private static string Bearer(HttpRequest req) =>
        req.Headers.Authorization.ToString() is { } header && header.StartsWith("Bearer ") ? header["Bearer ".Length..] : "";

    private static IResult Error(int status, string error, string code) => Results.Json(new { error, code }, statusCode: status);
}

public sealed record HostKeyRequest(string AppSlug, string Name);
public sealed record SavedCommandRequest(string Label, string CommandText);
public sealed record SavedCommand(Guid Id, string Label, string CommandText);
public sealed record InputRequest(string Data);

public sealed class Device(Guid id, string name, DateTime createdAt)
{
    public Guid Id { get; } = id;
    public string Name { get; set; } = name;
    public string Platform { get; set; } = "";
    public DateTime CreatedAt { get; } = createdAt;
    public DateTime? LastSeenAt { get; set; }
    public string? ConnectionId { get; set; }
}

public sealed class Session(Guid id, Guid deviceId, string title)
{
    public Guid Id { get; } = id;
    public Guid DeviceId { get; } = deviceId;
    public string Title { get; } = title;
    public bool Active { get; set; } = true;
    [System.Text.Json.Serialization.JsonIgnore]
    public System.Text.StringBuilder Output { get; } = new();
}

public sealed class StubState
{
    public ConcurrentDictionary<string, string> Codes { get; } = new();
    public ConcurrentDictionary<string, string> AccessTokens { get; } = new();
    public ConcurrentDictionary<string, string> RefreshTokens { get; } = new();
    /// Host Key -> the device id it was issued for.
    public ConcurrentDictionary<string, string> HostKeys { get; } = new();
    public ConcurrentDictionary<Guid, Device> Devices { get; } = new();
    public ConcurrentDictionary<Guid, SavedCommand> SavedCommands { get; } = new();
    public ConcurrentDictionary<Guid, Session> Sessions { get; } = new();
    public ECDsa RecoveryKey { get; } = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    public string Issue(ConcurrentDictionary<string, string> into, string value)
    {
        string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        into[token] = value;
        return token;
    }

    public Device? DeviceOf(string hostKey) =>
        HostKeys.TryGetValue(hostKey, out string? id) ? Devices.GetValueOrDefault(Guid.Parse(id)) : null;
}

/// The host's live connection; the device is the one its Host Key was issued for.
public sealed class HostHub(StubState stub) : Hub
{
    private Device Device => (Device)Context.GetHttpContext()!.Items["device"]!;

    public Guid RegisterHost(string name, string platform)
    {
        Device.Name = name;
        Device.Platform = platform;
        Device.ConnectionId = Context.ConnectionId;
        Device.LastSeenAt = DateTime.UtcNow;
        return Device.Id;
    }

    public Guid[] ListActiveSessions() =>
        stub.Sessions.Values.Where(s => s.DeviceId == Device.Id && s.Active).Select(s => s.Id).ToArray();

    public void SessionStarted(Guid sessionId, string title) => stub.Sessions[sessionId] = new Session(sessionId, Device.Id, title);

    public void SessionOutput(Guid sessionId, string data)
    {
        if (stub.Sessions.TryGetValue(sessionId, out var session) && session.DeviceId == Device.Id)
        {
            lock (session.Output)
            {
                session.Output.Append(data);
            }
        }
    }

    public void SessionEnded(Guid sessionId) => EndSession(sessionId);

    public void EndSession(Guid sessionId)
    {
        if (stub.Sessions.TryGetValue(sessionId, out var session) && session.DeviceId == Device.Id)
        {
            session.Active = false;
        }
    }

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        if (Device.ConnectionId == Context.ConnectionId)
        {
            Device.ConnectionId = null;
            Device.LastSeenAt = DateTime.UtcNow;
        }
        return base.OnDisconnectedAsync(exception);
    }
}
