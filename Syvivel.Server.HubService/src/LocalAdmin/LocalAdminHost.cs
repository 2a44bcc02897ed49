/*
 * Starts a separate, machine-local web host that serves admin endpoints over a Windows named pipe
 * or a Unix domain socket, and authenticates each caller by its local identity. StartAsync builds
 * the host with an empty configuration and its own data protection keys. It then picks the
 * transport and authentication scheme by OS, registers one policy that requires the service_admin
 * role claim, and maps the endpoints onto LocalAdminOperations before it starts listening. The
 * Unix socket path is passed from StartAsync through the constructor to DisposeAsync, which
 * deletes the socket file after the host stops. UnixPeerAuthSchemeHandler turns an accepted socket
 * connection into a principal that carries that role.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Claims;
using System.Security.Principal;
using System.Text.Json;
using System.Threading.Tasks;
using Syvivel.Models.Hub;
using Syvivel.Server.Core;
using Syvivel.Server.Hub.Api.Services.LocalAdmin;
using Syvivel.Service.Controllers;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Connections.Features;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Syvivel.Server.HubService.LocalAdmin
{
  /// <summary>
  /// Hosts the local admin interface for the hub service.
  ///
  /// This is a separate Kestrel listener (a named pipe on windows, a unix domain socket
  /// elsewhere) with its own endpoints and its own authentication scheme, independent
  /// of the main Hub API host.
  ///
  /// On windows the hub must run as LocalSystem (as the installed service does) or as an
  /// elevated administrator to host the pipe. Unix deployments check the SO_PEERCRED
  /// credentials of every connection, allowing root and the hub service user.
  /// </summary>
  internal sealed class LocalAdminHost : IAsyncDisposable
  {
    /// <summary>
    /// Role claim value that the admin policy requires; the Unix peer handler adds it to every
    /// principal it accepts.
    /// </summary>
    public const string AdminRole = "service_admin";

    /// <summary>
    /// Policy name shared by the registration and every endpoint mapping, so changing one without
    /// the other breaks authorization of those endpoints.
    /// </summary>
    private const string AdminPolicy = "local-admin";

    private readonly WebApplication _app;
    /// <summary>
    /// Null on Windows; on Unix it is the socket file that DisposeAsync deletes.
    /// </summary>
    private readonly string? _socketPath;

    /// <summary>
    /// Private, so instances exist only once StartAsync has successfully started the listener.
    /// </summary>
    private LocalAdminHost(WebApplication app, string endpointDescription, string? socketPath)
    {
      _app = app;
      _socketPath = socketPath;
      EndpointDescription = endpointDescription;
    }

    /// <summary>
    /// Disable by setting SYVIVEL_HUB_LOCAL_ADMIN to false.
    /// </summary>
    public static bool IsEnabled =>
      !string.Equals(Environment.GetEnvironmentVariable("SYVIVEL_HUB_LOCAL_ADMIN"), "false", StringComparison.OrdinalIgnoreCase);

    public string EndpointDescription { get; }

    /// <summary>
    /// Returns only after the listener is running; on failure it stops and disposes the partial
    /// host, removes any socket file and rethrows, so the caller owns disposal only of a returned
    /// host.
    /// </summary>
    public static async Task<LocalAdminHost> StartAsync(LocalAdminOperations operations, ILoggerFactory loggerFactory)
    {
      var builder = WebApplication.CreateSlimBuilder();

      // the settings file we gave to the main host is not suitable for the local admin
      // listener (url bindings, json lookup locations etc), it binds its own endpoint
      builder.Configuration.Sources.Clear();

      // Registered after the builder's defaults, so resolving ILoggerFactory yields the factory
      // passed in.
      builder.Services.AddSingleton(loggerFactory);

      // don't rely on our shared host registry for anything required by local admin
      builder.Services.AddDataProtection()
        .PersistKeysToFileSystem(new DirectoryInfo(Syvivel.Models.EnvironmentUtil.EnsuredAppDataPath("keys", false)));

      // Set by whichever platform branch runs, then used by the policy so requests are
      // authenticated only by that scheme.
      string? authScheme;
      string? socketPath = null;
      string endpointDescription;

      if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
      {
        // Runs before any listener is configured, so an unprivileged process fails here with a
        // clear message.
        EnsureCanHostPipe();

        var pipeName = LocalAdminChannel.GetPipeName();
        var pipe = ServiceEndpointHosting.ConfigureNamedPipeEndpoint(builder, pipeName);

        endpointDescription = "named pipe " + pipe;

        authScheme = "NamedPipeAuthScheme";
        builder.Services.AddAuthentication(authScheme)
          .AddScheme<NamedPipeAuthSchemeOptions, NamedPipeAuthSchemeHandler>(authScheme, _ => { });
        builder.Services.AddSingleton<Microsoft.AspNetCore.Authentication.IClaimsTransformation>(new ClaimsTransformer(true));
      }
      else
      {
        // The path is cleared of any stale socket file first, because binding a Unix socket fails
        // when the path already exists.
        socketPath = PrepareSocketPath();
        endpointDescription = "socket " + socketPath;

        builder.WebHost.ConfigureKestrel(options =>
        {
          // An empty configuration adds no endpoints from settings, which leaves the socket as the
          // only listener.
          options.Configure(new ConfigurationBuilder().Build());
          options.ListenUnixSocket(socketPath);
        });

        authScheme = UnixPeerAuthSchemeHandler.SchemeName;
        builder.Services.AddAuthentication(authScheme)
          .AddScheme<UnixPeerAuthSchemeOptions, UnixPeerAuthSchemeHandler>(authScheme, _ => { });
      }

      builder.Services.AddAuthorization(options =>
      {
        options.AddPolicy(AdminPolicy, policy =>
        {
          // Besides the scheme, the principal must carry a role claim equal to AdminRole, so an
          // authenticated caller without it is still refused.
          policy.AddAuthenticationSchemes(authScheme)
            .RequireClaim(System.Security.Claims.ClaimTypes.Role, AdminRole);
        });
      });

      var app = builder.Build();

      // Authentication must come before authorization so the policy sees the principal built by
      // the handler.
      app.UseAuthentication();
      app.UseAuthorization();

      MapEndpoints(app, operations);

      try
      {
        await app.StartAsync();

        // only the hub service user (and root) may talk over the unix domain socket,
        // this is the primary access control for the unix deployments.
        if (socketPath != null)
        {
          // Kestrel creates the socket file when it binds, so its mode can only be narrowed to
          // owner read and write after StartAsync.
          File.SetUnixFileMode(socketPath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
      }
      catch
      {
        // Each cleanup step swallows its own error, so the original exception is the one rethrown
        // below.
        try { await app.StopAsync(); } catch { }
        try { await app.DisposeAsync(); } catch { }

        // Removes the file if the bind got far enough to create it, so no socket file is left
        // behind.
        if (socketPath != null && File.Exists(socketPath))
        {
          try { File.Delete(socketPath); } catch { }
        }

        throw;
      }

      return new LocalAdminHost(app, endpointDescription, socketPath);
    }

    /// <summary>
    /// Every route requires the admin policy; POST bodies are bound from JSON, and the caller's
    /// name is passed along for auditing.
    /// </summary>
    private static void MapEndpoints(WebApplication app, LocalAdminOperations operations)
    {
      app.MapGet("/local-admin/v1/principals", async () =>
      {
        var principals = await operations.GetPrincipals();
        return Results.Json(principals);
      }).RequireAuthorization(AdminPolicy);

      app.MapPost("/local-admin/v1/principals/password-reset", async (LocalAdminPrincipalRequest request, ClaimsPrincipal user) =>
      {
        var result = await operations.ResetPassword(request, GetCallerName(user));
        return ToJsonResult(result);
      }).RequireAuthorization(AdminPolicy);

      app.MapPost("/local-admin/v1/principals/grant-admin", async (LocalAdminPrincipalRequest request, ClaimsPrincipal user) =>
      {
        var result = await operations.GrantAdministrator(request, GetCallerName(user));
        return ToJsonResult(result);
      }).RequireAuthorization(AdminPolicy);

      app.MapPost("/local-admin/v1/principals/create-admin", async (LocalAdminCreateAdministratorRequest request, ClaimsPrincipal user) =>
      {
        var result = await operations.CreateAdministrator(request, GetCallerName(user));
        return ToJsonResult(result);
      }).RequireAuthorization(AdminPolicy);

      // Takes no body; only the caller's name is forwarded.
      app.MapPost("/local-admin/v1/settings/enable-password-login", async (ClaimsPrincipal user) =>
      {
        var result = await operations.EnablePasswordLogin(GetCallerName(user));
        return ToJsonResult(result);
      }).RequireAuthorization(AdminPolicy);
    }

    /// <summary>
    /// LocalSystem passes without a role check; any other identity must hold the Administrators
    /// role in its current token, which under UAC means an elevated process.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static void EnsureCanHostPipe()
    {
      using var identity = WindowsIdentity.GetCurrent();
      if (!identity.IsSystem)
      {
        var principal = new WindowsPrincipal(identity);
        if (!principal.IsInRole(WindowsBuiltInRole.Administrator))
        {
          throw new InvalidOperationException("The hub must run as LocalSystem (as the installed service does) or as an elevated administrator to host the local admin pipe.");
        }
      }
    }

    private static string PrepareSocketPath()
    {
      // With SYVIVEL_HUB_ADMIN_SOCKET set, the folder is left as found and only created if
      // missing.
      var socketPath = LocalAdminChannel.GetServerSocketPath();
      var directory = Path.GetDirectoryName(socketPath) ?? throw new InvalidOperationException("Invalid local admin socket path " + socketPath);

      // The mode argument applies only when the folder is newly created; an existing folder keeps
      // its mode, hence the explicit call below for the default path.
      Directory.CreateDirectory(directory, UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead);

      // an overriden (eg test) socket folder is expected to already exist with suitable permissions
      if (string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("SYVIVEL_HUB_ADMIN_SOCKET")))
      {
        File.SetUnixFileMode(directory, UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead);
      }

      // A socket file left by an earlier run would make the bind fail.
      if (File.Exists(socketPath))
      {
        File.Delete(socketPath);
      }

      return socketPath;
    }

    /// <summary>
    /// Stops, then disposes, then deletes the socket file; the nested finally blocks run each later
    /// step even when an earlier one throws, and that exception still propagates.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
      try
      {
        await _app.StopAsync();
      }
      finally
      {
        try
        {
          await _app.DisposeAsync();
        }
        finally
        {
          if (_socketPath != null && File.Exists(_socketPath))
          {
            try { File.Delete(_socketPath); } catch { }
          }
        }
      }
    }

    /// <summary>
    /// describes the local caller (windows user name / unix peer uid) for audit logging
    /// </summary>
    internal static string GetCallerName(ClaimsPrincipal user) => user.Identity?.Name ?? "unknown local caller";

    /// <summary>
    /// Failed operations map to 400 and successful ones to 200; in both cases the body is the
    /// serialized result.
    /// </summary>
    internal static IResult ToJsonResult(LocalAdminResult result) => Results.Json(result, statusCode: result.IsSuccess ? StatusCodes.Status200OK : StatusCodes.Status400BadRequest);
  }

  /// <summary>
  /// Options for authenticating connections to the local admin unix domain socket by the
  /// SO_PEERCRED credentials of the calling process - only root or the user that runs the
  /// hub service process are allowed.
  /// </summary>
  internal class UnixPeerAuthSchemeOptions : Microsoft.AspNetCore.Authentication.AuthenticationSchemeOptions
  {
  }

  /// <summary>
  /// Authenticates a request by the credentials of the process at the other end of the Unix socket.
  /// </summary>
  internal class UnixPeerAuthSchemeHandler : Microsoft.AspNetCore.Authentication.AuthenticationHandler<UnixPeerAuthSchemeOptions>
  {
    public const string SchemeName = "LocalAdminUnixPeer";

    /// <summary>
    /// Level and option name handed to the raw socket option read below.
    /// </summary>
    private const int SolSocket = 1;
    private const int SoPeerCred = 17;

    /// <summary>
    /// Effective uid of this process, that is the user the hub runs as, compared with the caller's
    /// uid.
    /// </summary>
    [DllImport("libc", EntryPoint = "geteuid")]
    private static extern uint GetEffectiveUserId();

    public UnixPeerAuthSchemeHandler(IOptionsMonitor<UnixPeerAuthSchemeOptions> options, ILoggerFactory logger, System.Text.Encodings.Web.UrlEncoder encoder) : base(options, logger, encoder)
    {
    }

    protected override Task<Microsoft.AspNetCore.Authentication.AuthenticateResult> HandleAuthenticateAsync()
    {
      var socket = Context.Features.Get<IConnectionSocketFeature>()?.Socket;

      // only handle connections arriving via a unix domain socket
      if (socket?.LocalEndPoint is not System.Net.Sockets.UnixDomainSocketEndPoint)
      {
        // NoResult leaves the request unauthenticated, so the admin policy then refuses it.
        return Task.FromResult(Microsoft.AspNetCore.Authentication.AuthenticateResult.NoResult());
      }

      var name = "local socket user";

      if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
      {
        // struct ucred { pid_t pid; uid_t uid; gid_t gid; } - see socket(7)
        Span<byte> creds = stackalloc byte[12];
        // The read fills pid, uid and gid as three 4-byte native integers.
        var read = socket.GetRawSocketOption(SolSocket, SoPeerCred, creds);
        // A short read fails authentication rather than trusting partial data.
        if (read < creds.Length)
        {
          return Task.FromResult(Microsoft.AspNetCore.Authentication.AuthenticateResult.Fail("Could not read the credentials of the local admin socket caller."));
        }

        var pid = BitConverter.ToInt32(creds[..4]);
        var uid = BitConverter.ToUInt32(creds[4..8]);

        // Example: with the hub running as uid 998, callers with uid 0 or 998 pass and a caller
        // with uid 1000 is refused and logged.
        if (uid != 0 && uid != GetEffectiveUserId())
        {
          Logger.LogWarning("Local admin socket connection refused for uid {uid} (pid {pid}), only root or the hub service user may use it.", uid, pid);
          return Task.FromResult(Microsoft.AspNetCore.Authentication.AuthenticateResult.Fail("Only root or the hub service user may use the local admin channel."));
        }

        // This name becomes the audit caller through GetCallerName.
        name = $"uid {uid} (pid {pid})";
      }

      // Every connection that reaches here gets the admin role, so admission depends entirely on
      // the checks above.
      var identity = new ClaimsIdentity(new[]
      {
        new Claim(ClaimTypes.Name, name),
        new Claim(ClaimTypes.Role, LocalAdminHost.AdminRole)
      }, Scheme.Name);

      return Task.FromResult(Microsoft.AspNetCore.Authentication.AuthenticateResult.Success(new Microsoft.AspNetCore.Authentication.AuthenticationTicket(new ClaimsPrincipal(identity), Scheme.Name)));
    }
  }
}
