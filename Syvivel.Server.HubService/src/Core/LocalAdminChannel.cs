/*
 * Where the hub's local admin interface listens: a named pipe on Windows, elsewhere a Unix domain
 * socket in the program's data folder, or at the path SYVIVEL_HUB_ADMIN_SOCKET gives.
 */
using System;
using System.IO;
using Syvivel.Models;

namespace Syvivel.Server.Core
{
    public static class LocalAdminChannel
    {
        public static string GetServerSocketPath()
        {
            var path = Environment.GetEnvironmentVariable("SYVIVEL_HUB_ADMIN_SOCKET");

            return string.IsNullOrWhiteSpace(path)
                ? Path.Combine(EnvironmentUtil.EnsuredAppDataPath(), "local-admin", "hub-admin.sock")
                : path;
        }

        public static string GetPipeName() => "syvivel-hub-admin";
    }
}
