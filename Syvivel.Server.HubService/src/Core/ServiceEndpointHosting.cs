/*
 * Kestrel endpoints the service hosts besides its settings' own.
 */
using System.IO.Pipes;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;

namespace Syvivel.Server.Core
{
    /// <summary>
    /// ConfigureNamedPipeEndpoint must run on the builder before the app is built, since both of
    /// its calls change how the web host is set up.
    /// </summary>
    public static class ServiceEndpointHosting
    {
        /// <summary>
        /// Makes a named pipe the only endpoint, open to LocalSystem and administrators alone.
        /// </summary>
        /// <returns>The pipe's full name.</returns>
        [SupportedOSPlatform("windows")]
        public static string ConfigureNamedPipeEndpoint(WebApplicationBuilder builder, string pipeName)
        {
            // Only LocalSystem and the built-in Administrators group get allow rules for the pipe,
            // each with full control.
            builder.WebHost.UseNamedPipes(options =>
            {
                var security = new PipeSecurity();
                security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
                security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
                options.PipeSecurity = security;
                // Turned off so the pipe's access follows the security above rather than being
                // limited to the service's own account.
                options.CurrentUserOnly = false;
            });

            builder.WebHost.ConfigureKestrel(options =>
            {
                // Binding Kestrel to an empty configuration means no endpoints from the settings'
                // Kestrel section are loaded, which leaves the pipe as the one listener.
                options.Configure(new ConfigurationBuilder().Build());
                options.ListenNamedPipe(pipeName);
            });

            // With the pipe name syvivel-hub-admin this gives \\.\pipe\syvivel-hub-admin, the form
            // Windows clients use to open it.
            return @"\\.\pipe\" + pipeName;
        }
    }
}
