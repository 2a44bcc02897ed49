/*
 * What the local admin endpoints do to the hub's principals (users with a password hash and
 * roles) and its password login setting, both kept in the hub's configuration store. Each change
 * is logged with the local caller's name for auditing. Bad input, such as a blank or unknown user
 * name, gives a failed result.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Identity;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Syvivel.Datastore.SQLite;
using Syvivel.Models.Hub;

namespace Syvivel.Server.Hub.Api.Services.LocalAdmin
{
    /// <summary>
    /// All operations share the configuration store's database file; each opens its own connection
    /// through Open, which also creates the principals table, and disposes it before returning.
    /// </summary>
    public class LocalAdminOperations(SQLiteConfigurationStore store, ILogger<LocalAdminOperations> logger)
    {
        public const string AdministratorRole = "administrator";
        private const string PasswordLoginSetting = "security.password-login-enabled";

        private static readonly PasswordHasher<string> Hasher = new();

        public async Task<LocalAdminPrincipals> GetPrincipals()
        {
            using var connection = Open();
            using var command = connection.CreateCommand();
            // The third column is a 0 or 1 flag for whether a hash is stored; the hash itself is
            // not read here.
            command.CommandText = "SELECT username, roles, password_hash IS NOT NULL FROM principals ORDER BY username";

            // Password login counts as enabled only when the setting is exactly "true"; a missing
            // setting reads as disabled.
            var result = new LocalAdminPrincipals { PasswordLoginEnabled = await store.GetValue(PasswordLoginSetting) == "true" };

            using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                result.Principals.Add(new LocalAdminPrincipal { Username = reader.GetString(0), Roles = Roles(reader.GetString(1)), HasPassword = reader.GetBoolean(2) });
            }

            return result;
        }

        public async Task<LocalAdminResult> ResetPassword(LocalAdminPrincipalRequest request, string callerName)
        {
            // A null request or username gives null; surrounding spaces are dropped before the
            // lookup.
            var username = request?.Username?.Trim();
            var password = GeneratePassword();

            // The blank check skips the update; otherwise zero rows changed means no principal
            // matched, ignoring case, and both cases give the failed result from Unknown.
            if (string.IsNullOrEmpty(username) || await Execute("UPDATE principals SET password_hash = $hash WHERE username = $username", username, Hasher.HashPassword(username, password)) == 0)
            {
                return Unknown(username);
            }

            logger.LogInformation("Local admin: {Caller} reset the password of {Username}.", callerName, username);
            // Only the hash is stored, so this result is the one place the generated password
            // appears.
            return new LocalAdminResult(true, $"The password of '{username}' has been reset.") { NewPassword = password };
        }

        public async Task<LocalAdminResult> GrantAdministrator(LocalAdminPrincipalRequest request, string callerName)
        {
            var username = request?.Username?.Trim();
            // Null roles stands for both a blank name and an unknown principal; Unknown tells them
            // apart by the name.
            var roles = string.IsNullOrEmpty(username) ? null : await GetRoles(username);

            if (roles == null)
            {
                return Unknown(username);
            }

            // A principal that already holds the role is not written again but still gets a
            // successful, logged result.
            if (!roles.Contains(AdministratorRole))
            {
                roles.Add(AdministratorRole);
                // The list is written back comma-joined, so roles "operator" become
                // "operator,administrator".
                await Execute("UPDATE principals SET roles = $roles WHERE username = $username", username!, null, string.Join(",", roles));
            }

            logger.LogInformation("Local admin: {Caller} granted the administrator role to {Username}.", callerName, username);
            return new LocalAdminResult(true, $"'{username}' is an administrator.");
        }

        public async Task<LocalAdminResult> CreateAdministrator(LocalAdminCreateAdministratorRequest request, string callerName)
        {
            var username = request?.Username?.Trim();

            if (string.IsNullOrEmpty(username))
            {
                return new LocalAdminResult(false, "A username is required.");
            }

            // Existing names are matched ignoring case, so "Admin" is refused when "admin" exists.
            if (await GetRoles(username) != null)
            {
                return new LocalAdminResult(false, $"'{username}' already exists.");
            }

            // The request is non-null here, since a null request would have left the username
            // blank above.
            var password = string.IsNullOrEmpty(request!.Password) ? GeneratePassword() : request.Password;
            await Execute("INSERT INTO principals (username, password_hash, roles) VALUES ($username, $hash, $roles)", username, Hasher.HashPassword(username, password), AdministratorRole);

            logger.LogInformation("Local admin: {Caller} created administrator {Username}.", callerName, username);
            // NewPassword is set only when the hub generated the password, not when the caller
            // supplied one.
            return new LocalAdminResult(true, $"Administrator '{username}' created.") { NewPassword = string.IsNullOrEmpty(request.Password) ? password : null };
        }

        public async Task<LocalAdminResult> EnablePasswordLogin(string callerName)
        {
            await store.SetValue(PasswordLoginSetting, "true");

            logger.LogInformation("Local admin: {Caller} enabled password login.", callerName);
            return new LocalAdminResult(true, "Password login is enabled.");
        }

        private LocalAdminResult Unknown(string? username) =>
            new(false, string.IsNullOrEmpty(username) ? "A username is required." : $"There is no principal named '{username}'.");

        /// <summary>
        /// 18 random bytes encode to 24 Base64 characters with no padding; swapping '+' and '/' for
        /// '-' and '_' keeps those two symbols out of the password.
        /// </summary>
        private static string GeneratePassword() => System.Convert.ToBase64String(RandomNumberGenerator.GetBytes(18)).Replace('+', '-').Replace('/', '_');

        /// <summary>
        /// Empty entries are dropped: "" gives an empty list and "a,,b" gives [a, b].
        /// </summary>
        private static List<string> Roles(string roles) => roles.Split(',', System.StringSplitOptions.RemoveEmptyEntries).ToList();

        private async Task<List<string>?> GetRoles(string username)
        {
            using var connection = Open();
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT roles FROM principals WHERE username = $username";
            command.Parameters.AddWithValue("$username", username);

            // No row gives null, which callers read as no such principal; an existing principal
            // with no roles has '' (the column default) and gives an empty list.
            return await command.ExecuteScalarAsync() is string roles ? Roles(roles) : null;
        }

        /// <returns>The number of principals changed.</returns>
        private async Task<int> Execute(string sql, string username, string? hash, string? roles = null)
        {
            using var connection = Open();
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            command.Parameters.AddWithValue("$username", username);
            // A null hash or roles is bound as SQL NULL.
            command.Parameters.AddWithValue("$hash", (object?)hash ?? System.DBNull.Value);
            command.Parameters.AddWithValue("$roles", (object?)roles ?? System.DBNull.Value);

            // The count of changed rows lets callers detect an unmatched username by a result of
            // 0.
            return await command.ExecuteNonQueryAsync();
        }

        private SqliteConnection Open()
        {
            var connection = store.OpenConnection();
            using var command = connection.CreateCommand();
            // COLLATE NOCASE on the key makes usernames unique and matched ignoring case; roles
            // default to an empty comma list.
            command.CommandText = "CREATE TABLE IF NOT EXISTS principals (username TEXT PRIMARY KEY COLLATE NOCASE NOT NULL, password_hash TEXT, roles TEXT NOT NULL DEFAULT '')";
            command.ExecuteNonQuery();
            return connection;
        }
    }
}
