/*
 * Describes the providers that deployment tasks and stored credentials are configured with: the
 * provider's identity and usage, and the parameters a user fills in for it.
 */
using System.Collections.Generic;

namespace Syvivel.Models.Config
{
    public enum OptionType
    {
        String,
        TextSingleLine,
        MultiLineText,
        Boolean
    }

    /// <summary>
    /// The kind of task a deployment provider is listed under.
    /// </summary>
    public enum DeploymentProviderUsage
    {
        Certificates,
        CertificateManager,
        Firewalls,
        PostRequest,
        PostRequestOnly
    }

    /// <summary>
    /// Where a deployment task may be configured.
    /// </summary>
    public enum DeploymentContextType
    {
        Standard,
        ExternalCredential,
        CertificateManagement,
        AfterHttpChallengeServerDeployment
    }

    public enum ChallengeHandlerType
    {
        INTERNAL
    }

    /// <summary>
    /// One setting of a provider, and in a task's settings its value.
    /// </summary>
    public class ProviderParameter
    {
        public string Key { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public bool IsRequired { get; set; }
        public bool IsCredential { get; set; }
        public bool IsPassword { get; set; }
        public OptionType Type { get; set; }
        public string Value { get; set; }
    }

    public class DeploymentProviderDefinition
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string ProviderCategoryId { get; set; }
        public string Icon { get; set; }
        public bool IsExperimental { get; set; }
        public DeploymentProviderUsage UsageType { get; set; }
        public DeploymentContextType SupportedContexts { get; set; }

        /// <summary>
        /// The stored credential kind the task signs in with.
        /// </summary>
        public string ExternalCredentialType { get; set; }

        /// <summary>
        /// The task gets its certificate from the management hub.
        /// </summary>
        public bool RequiresManagementHub { get; set; }

        public List<ProviderParameter> ProviderParameters { get; set; } = [];
    }

    public class ChallengeProviderDefinition
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string ChallengeType { get; set; }
        public ChallengeHandlerType HandlerType { get; set; }
        public List<ProviderParameter> ProviderParameters { get; set; } = [];
    }

    /// <summary>
    /// A configured deployment task's settings.
    /// </summary>
    public class DeploymentTaskConfig
    {
        public List<ProviderParameter> Parameters { get; set; } = [];
    }
}
