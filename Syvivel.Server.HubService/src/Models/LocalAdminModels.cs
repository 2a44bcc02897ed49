/*
 * Requests to and answers from the hub's local admin endpoints.
 */
using System.Collections.Generic;

namespace Syvivel.Models.Hub
{
    public class LocalAdminPrincipalRequest
    {
        public string? Username { get; set; }
    }

    public class LocalAdminCreateAdministratorRequest
    {
        public string? Username { get; set; }

        /// <summary>
        /// Left blank, a password is generated and returned.
        /// </summary>
        public string? Password { get; set; }
    }

    public class LocalAdminResult(bool isSuccess, string message)
    {
        public bool IsSuccess { get; } = isSuccess;

        public string Message { get; } = message;

        /// <summary>
        /// A password the hub generated, for the caller to pass on.
        /// </summary>
        public string? NewPassword { get; init; }
    }

    public class LocalAdminPrincipal
    {
        public string Username { get; set; } = "";

        public List<string> Roles { get; set; } = [];

        public bool HasPassword { get; set; }
    }

    public class LocalAdminPrincipals
    {
        public bool PasswordLoginEnabled { get; set; }

        public List<LocalAdminPrincipal> Principals { get; set; } = [];
    }
}
