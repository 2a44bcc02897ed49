/*
 * Authentication of local admin requests over a named pipe, by the Windows identity of the
 * process at the other end of the pipe. ClaimsTransformer gives LocalSystem and elevated
 * administrators the service_admin role.
 */
using System;
using System.IO.Pipes;
using System.Runtime.Versioning;
using System.Security.Claims;
using System.Security.Principal;
using System.Text.Encodings.Web;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Connections.Features;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Syvivel.Service.Controllers
{
    public class NamedPipeAuthSchemeOptions : AuthenticationSchemeOptions
    {
    }

    [SupportedOSPlatform("windows")]
    public class NamedPipeAuthSchemeHandler(IOptionsMonitor<NamedPipeAuthSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder)
        : AuthenticationHandler<NamedPipeAuthSchemeOptions>(options, logger, encoder)
    {
        protected override Task<AuthenticateResult> HandleAuthenticateAsync()
        {
            if (Context.Features.Get<IConnectionNamedPipeFeature>()?.NamedPipe is not NamedPipeServerStream pipe)
            {
                return Task.FromResult(AuthenticateResult.NoResult());
            }

            WindowsIdentity? identity = null;
            pipe.RunAsClient(() => identity = WindowsIdentity.GetCurrent(TokenAccessLevels.Query));

            return Task.FromResult(identity == null
                ? AuthenticateResult.Fail("Could not read the identity of the local admin pipe caller.")
                : AuthenticateResult.Success(new AuthenticationTicket(new WindowsPrincipal(identity), Scheme.Name)));
        }
    }

    /// <summary>
    /// With grantServiceAdmin, a Windows caller that is LocalSystem or holds the Administrators
    /// role in its token gets the service_admin role.
    /// </summary>
    public class ClaimsTransformer(bool grantServiceAdmin) : IClaimsTransformation
    {
        public Task<ClaimsPrincipal> TransformAsync(ClaimsPrincipal principal)
        {
            if (grantServiceAdmin && OperatingSystem.IsWindows() && principal.Identity is WindowsIdentity identity
                && (identity.IsSystem || new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator))
                && !principal.IsInRole("service_admin"))
            {
                principal.AddIdentity(new ClaimsIdentity([new Claim(ClaimTypes.Role, "service_admin")]));
            }

            return Task.FromResult(principal);
        }
    }
}
