/*
 * Builds the catalogue of stored credential kinds by reusing the challenge provider definition
 * model, with each kind's Id taken from one of the string constants. GetAll keeps no state and
 * returns a new list on every call, adding the six definitions in a fixed order. Each definition
 * lists its fields as ProviderParameter entries, all flagged IsCredential. IsPassword marks the
 * secret fields, IsRequired marks the mandatory ones, and Value supplies a default as a string.
 * ChallengeType is always empty and HandlerType is always INTERNAL.
 */
using System;
using System.Collections.Generic;
using Syvivel.Models;
using Syvivel.Models.Config;

namespace Syvivel.Providers.DeploymentTasks
{
    public static class CredentialTypes
    {
        /// <summary>
        /// Each constant is the Id of one definition in GetAll. Because these are const, other
        /// assemblies compile the string into their own code, so changing a value here only reaches
        /// them once they are rebuilt.
        /// </summary>
        public const string KempLoadMaster = "ExternalAuth.Kemp.LoadMaster";
        public const string AwsAccessKey = "ExternalAuth.AWS.AccessKey";
        public const string KubernetesToken = "ExternalAuth.Kubernetes.Token";
        public const string GoogleServiceAccountKey = "ExternalAuth.Google.ServiceAccountKey";
        public const string ConjurApiKey = "ExternalAuth.CyberArk.ConjurApiKey";
        public const string ArubaClearPass = "ExternalAuth.Aruba.ClearPass";

        /// <summary>
        /// Callers get their own list and can add or remove items without affecting later calls.
        /// The ProviderParameter objects are also new on each call, so editing a Value does not
        /// change the defaults anyone else sees.
        /// </summary>
        public static List<ChallengeProviderDefinition> GetAll()
        {
            // The order of the Add calls is the order of the returned list: load balancer, cloud
            // key, cluster, service account, vault, network client.
            var list = new List<ChallengeProviderDefinition>();

            // All three load balancer fields have IsRequired false, so this definition accepts an
            // entry that has none of them. The rule of either an API key or a username and
            // password appears only in the Description texts.
            list.Add(new ChallengeProviderDefinition
            {
                Id = KempLoadMaster,
                Title = "Kemp LoadMaster API",
                Description = "LoadMaster API key, or username and password",
                ProviderParameters = new List<ProviderParameter>() {
                    new ProviderParameter {Key="api_key", Name="API Key", IsRequired = false, IsPassword=true, IsCredential=true, Description = "API key of the LoadMaster user. Leave blank to sign in with a username and password instead."},
                    new ProviderParameter {Key="username", Name="Username", IsRequired = false, IsCredential=true, Description = "Not needed when using an API key"},
                    new ProviderParameter {Key="password", Name="Password", IsRequired = false, IsPassword = true, IsCredential=true, Description = "Not needed when using an API key" }
                },
                ChallengeType = "",
                HandlerType = ChallengeHandlerType.INTERNAL
            }
            );

            // Only the key ID and secret are required. The role ARN also has IsRequired false,
            // because IsRequired cannot express "required only when useassumerole is true", so
            // that condition is stated only in its Description. The boolean default is the string
            // "false", not a bool, and rolesessionname comes with a default session name.
            // externalid is flagged as a secret even though it is optional.
            list.Add(new ChallengeProviderDefinition
            {
                Id = AwsAccessKey,
                Title = "AWS Access Key",
                Description = "AWS IAM access key, optionally used to assume an IAM role",
                ProviderParameters = new List<ProviderParameter>() {
                    new ProviderParameter {Key="accesskey", Name="Access Key ID", IsRequired = true, IsCredential=true },
                    new ProviderParameter {Key="secretaccesskey", Name="Secret Access Key", IsRequired = true, IsPassword = true, IsCredential=true },
                    new ProviderParameter {Key="useassumerole", Name="Assume IAM role", IsRequired = false, IsCredential=true, Value="false", Type = OptionType.Boolean, Description="Use the access key to assume an IAM role, for example in another AWS account, and act as that role." },
                    new ProviderParameter {Key="rolearn", Name="Role ARN", IsRequired = false, IsCredential=true, Description="Role to assume, e.g. arn:aws:iam::123456789012:role/SyvivelCertificateManager. Required when Assume IAM role is enabled." },
                    new ProviderParameter {Key="rolesessionname", Name="Session name", IsRequired = false, IsCredential=true, Value="SyvivelTheWeb", Description="Optional session name for the assumed role." },
                    new ProviderParameter {Key="externalid", Name="External ID", IsRequired = false, IsPassword = true, IsCredential=true, Description="Optional. Needed if the role's trust policy requires an external ID." }
                },
                ChallengeType = "",
                HandlerType = ChallengeHandlerType.INTERNAL
            }
            );

            // The server and the token are required. The two TLS options use the keys ca_data and
            // allow_invalid_tls, the same keys the vault entry uses, so each key means the same
            // thing in both definitions. ca_data is MultiLineText so a PEM block can be pasted in,
            // and allow_invalid_tls defaults to the string "false".
            list.Add(new ChallengeProviderDefinition
            {
                Id = KubernetesToken,
                Title = "Kubernetes API Token",
                Description = "Kubernetes API server address and a service account token",
                ProviderParameters = new List<ProviderParameter>() {
                    new ProviderParameter {Key="server", Name="API Server", IsRequired = true, IsCredential=true, Description="Address of the Kubernetes API server, as in the 'server' of a kubeconfig file, e.g. https://k8s.example.com:6443"},
                    new ProviderParameter {Key="token", Name="Token", IsRequired = true, IsPassword = true, IsCredential=true, Description="Bearer token of the service account to use, e.g. from 'kubectl create token' or a service account token secret."},
                    new ProviderParameter {Key="ca_data", Name="Cluster CA Certificate", IsRequired = false, IsCredential=true, Type = OptionType.MultiLineText, Description="(optional) CA certificate of the API server, as the 'certificate-authority-data' of a kubeconfig file or in PEM format. If set, only this CA is trusted. Leave blank if the API server certificate is publicly trusted."},
                    new ProviderParameter {Key="allow_invalid_tls", Name="Allow Invalid TLS Certificate", IsRequired = false, IsCredential=true, Type = OptionType.Boolean, Value="false", Description="Don't check the API server's TLS certificate. Not recommended: set the Cluster CA Certificate instead."}
                },
                ChallengeType = "",
                HandlerType = ChallengeHandlerType.INTERNAL
            }
            );

            // The whole JSON key file goes into a single required field marked as a password. This
            // is the only definition with just one parameter.
            list.Add(new ChallengeProviderDefinition
            {
                Id = GoogleServiceAccountKey,
                Title = "Google Cloud Service Account Key",
                Description = "JSON key file of a Google Cloud service account",
                ProviderParameters = new List<ProviderParameter>() {
                    new ProviderParameter {Key="service_account_key", Name="Service Account Key (JSON)", IsRequired = true, IsPassword=true, IsCredential=true, Description="The contents of the service account's JSON key file, as downloaded from the Google Cloud console."}
                },
                ChallengeType = "",
                HandlerType = ChallengeHandlerType.INTERNAL
            }
            );

            // Four of the fields are required: URL, account, login and API key. Only the API key
            // is secret. The optional CA and TLS pair repeats the keys and defaults used in the
            // cluster definition.
            list.Add(new ChallengeProviderDefinition
            {
                Id = ConjurApiKey,
                Title = "CyberArk Conjur API Key",
                Description = "Conjur server, account and a host's API key",
                ProviderParameters = new List<ProviderParameter>() {
                    new ProviderParameter {Key="url", Name="Conjur URL", IsRequired = true, IsCredential=true, Description="Address of the Conjur server, e.g. https://conjur.example.com"},
                    new ProviderParameter {Key="account", Name="Account", IsRequired = true, IsCredential=true, Description="Conjur organization account, e.g. myorg"},
                    new ProviderParameter {Key="login", Name="Login", IsRequired = true, IsCredential=true, Description="Host (or user) to sign in as, e.g. host/syvivel"},
                    new ProviderParameter {Key="api_key", Name="API Key", IsRequired = true, IsPassword=true, IsCredential=true, Description="API key of the host (or user)"},
                    new ProviderParameter {Key="ca_data", Name="CA Certificate", IsRequired = false, IsCredential=true, Type = OptionType.MultiLineText, Description="(optional) CA certificate of the Conjur server's TLS certificate, in PEM format, e.g. conjur-myorg.pem. If set, only this CA is trusted. Leave blank if the Conjur server certificate is publicly trusted."},
                    new ProviderParameter {Key="allow_invalid_tls", Name="Allow Invalid TLS Certificate", IsRequired = false, IsCredential=true, Type = OptionType.Boolean, Value="false", Description="Don't check the Conjur server's TLS certificate. Not recommended: set the CA Certificate instead."}
                },
                ChallengeType = "",
                HandlerType = ChallengeHandlerType.INTERNAL
            }
            );

            // Both client fields are required and only the secret is masked. The Description names
            // the OAuth2 client_credentials grant these two values are meant for.
            list.Add(new ChallengeProviderDefinition
            {
                Id = ArubaClearPass,
                Title = "Aruba ClearPass API Client",
                Description = "ClearPass Guest OAuth2 API client (client_credentials grant)",
                ProviderParameters = new List<ProviderParameter>() {
                    new ProviderParameter {Key="client_id", Name="Client ID", IsRequired = true, IsCredential=true, Description="Client ID of the API client created under ClearPass Guest > Administration > API Services > API Clients."},
                    new ProviderParameter {Key="client_secret", Name="Client Secret", IsRequired = true, IsPassword=true, IsCredential=true, Description="Client Secret of the ClearPass API client."}
                },
                ChallengeType = "",
                HandlerType = ChallengeHandlerType.INTERNAL
            }
            );

            // The returned list always holds exactly six definitions, one for each constant above.
            return list;
        }
    }
}
