/*
 * Loads the library's settings file and turns it into read-only endpoint settings, plus URL
 * builders for the authentication server. The constructor does all the reading once: it picks the
 * settings file, chooses the Authority from the Environment value and copies each endpoint key
 * into a property. It keeps the settings collection for later key lookups. BuildUrl,
 * BuildRelativePath and BuildNonSpiUrl share the private TrimSlashes, NormalizeVersion and
 * NormalizeEndpoint helpers, so a segment written with or without outer slashes, a leading factory
 * segment or a v1 version yields the same path.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;

namespace LMS_framework
{
    public class AuthConfig
    {
        public string AuthNClientId { get; }
        public string Authority { get; }
        public string Environment { get; }
        public string FactoryUri { get; }
        public string LogoutUri { get; }
        public string GetLicencesUri { get; }
        public string CheckoutUri { get; }
        public string ReleaseUri { get; }
        public string PauseUri { get; }
        public string ActivateUri { get; }
        public string IsPausedUri { get; }
        public string IsActivatedUri { get; }
        public string FeatureUri { get; }
        public string MachineKnownUri { get; }
        public string TelemetryUri { get; }
        /// <summary>
        /// Holds the path of the configuration file that was actually opened, not a separate
        /// credentials file.
        /// </summary>
        public string CredentialsFilePath { get; }
        public string RedirectUri { get; }
        /// <summary>
        /// Split on commas with no trimming, so "openid, profile" gives "openid" and " profile";
        /// null when the Scopes key is absent.
        /// </summary>
        public string[] Scopes { get; }

        private readonly KeyValueConfigurationCollection _settings;

        public AuthConfig(string baseDirectory)
        {
            // Looks for the file in baseDirectory first, then one directory up; if neither exists
            // the parent path is used anyway.
            var configPath = Path.Combine(baseDirectory, "LMS_framework.dll.config");
            if (!File.Exists(configPath))
                configPath = Path.Combine(baseDirectory, "..", "LMS_framework.dll.config");

            var fileMap = new ExeConfigurationFileMap { ExeConfigFilename = configPath };
            var config = ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);
            var settings = config.AppSettings.Settings;
            _settings = settings;
            CredentialsFilePath = config.FilePath;

            // A missing Environment key falls back to Production; the value is stored as read even
            // when it matches no case below.
            var environment = settings["Environment"]?.Value ?? "Production";

            // The string switch is case-sensitive, so "development" or any unlisted name selects
            // the default Authority.
            switch (environment)
            {
                case "Development":
                    Authority = "https://dev.login.vendor.example/realms/VENDOR";
                    break;
                case "Local":
                    Authority = "https://localhost:8443/realms/VENDOR";
                    break;
                default:
                    Authority = "https://login.vendor.example/realms/VENDOR";
                    break;
            }
            Environment = environment;

            AuthNClientId = "api";
            FactoryUri = "api-provider";
            RedirectUri = "https://127.0.0.1";

            // Each endpoint property is null when its key is absent; values are neither validated
            // nor combined with Authority here.
            LogoutUri = settings["LogoutUri"]?.Value;
            GetLicencesUri = settings["GetLicencesUri"]?.Value;
            CheckoutUri = settings["CheckoutUri"]?.Value;
            ReleaseUri = settings["ReleaseUri"]?.Value;
            PauseUri = settings["PauseUri"]?.Value;
            ActivateUri = settings["ActivateUri"]?.Value;
            IsPausedUri = settings["IsPausedUri"]?.Value;
            IsActivatedUri = settings["IsActivatedUri"]?.Value;
            FeatureUri = settings["FeatureUri"]?.Value;
            MachineKnownUri = settings["MachineKnownUri"]?.Value;
            TelemetryUri = settings["TelemetryUri"]?.Value;
            Scopes = settings["Scopes"]?.Value?.Split(',');
        }

        /// <summary>
        /// True when the settings name a URI for the endpoint, e.g. "telemetry" for TelemetryUri.
        /// </summary>
        public bool IsTokenEndpointReachable(string endpoint)
        {
            // Upper-cases only the first character and appends Uri, so "telemetry" becomes
            // TelemetryUri; endpoint must be non-empty or endpoint[0] throws. A whitespace-only
            // value counts as absent.
            var key = char.ToUpperInvariant(endpoint[0]) + endpoint.Substring(1) + "Uri";
            return !string.IsNullOrWhiteSpace(_settings[key]?.Value);
        }

        /// <summary>
        /// Builds full URL: {Authority}/{FactoryUri}/{version}/{endpointSegment}
        /// A version of "v1" is omitted from the path.
        /// Endpoint segments may include factory prefix e.g. "api-provider/login" — detected and normalized.
        /// </summary>
        public string BuildUrl(string endpointSegment, string version = null)
        {
            if (string.IsNullOrWhiteSpace(endpointSegment))
                return null;

            var authority = TrimSlashes(Authority);
            var factory = TrimSlashes(FactoryUri);
            var ver = NormalizeVersion(version);
            var endpoint = NormalizeEndpoint(endpointSegment, factory);

            // Empty parts are skipped so no double slashes appear; a segment that is only the
            // factory name leaves just {Authority}/api-provider.
            var segments = new List<string> { authority };
            if (!string.IsNullOrEmpty(factory))
                segments.Add(factory);
            if (!string.IsNullOrEmpty(ver))
                segments.Add(ver);
            if (!string.IsNullOrEmpty(endpoint))
                segments.Add(endpoint);

            return string.Join("/", segments);
        }

        // Like BuildUrl but without the Authority/host portion — produces a request-local
        // path ("/api-provider/v1/...").
        public string BuildRelativePath(string endpointSegment, string version = null)
        {
            if (string.IsNullOrWhiteSpace(endpointSegment)) return null;

            var factory = TrimSlashes(FactoryUri);
            var ver = NormalizeVersion(version);
            var endpoint = NormalizeEndpoint(endpointSegment, factory);

            var segments = new List<string>();
            if (!string.IsNullOrEmpty(factory)) segments.Add(factory);
            if (!string.IsNullOrEmpty(ver)) segments.Add(ver);
            if (!string.IsNullOrEmpty(endpoint)) segments.Add(endpoint);

            return "/" + string.Join("/", segments);
        }

        /// <summary>
        /// Builds non-SPI URL: {Authority}/{endpointSegment}
        /// Paths are concatenated as-is — no URL encoding.
        /// </summary>
        public string BuildNonSpiUrl(string endpointSegment)
        {
            if (string.IsNullOrWhiteSpace(endpointSegment)) return null;

            var authority = TrimSlashes(Authority);
            // Only outer slashes are removed: "/account/x/" is joined as account/x, and a segment
            // made only of slashes returns the bare Authority.
            var clean = TrimSlashes(endpointSegment);

            if (string.IsNullOrEmpty(clean))
                return authority;

            return string.Join("/", authority, clean);
        }

        /// <summary>
        /// Returns the segment without outer whitespace or slashes, minus one leading segment that
        /// matches the factory ignoring case; a segment that is only the factory returns null. Only
        /// the first segment is checked, so "api-provider/api-provider/x" becomes "api-provider/x".
        /// </summary>
        private static string NormalizeEndpoint(string endpointSegment, string factory)
        {
            if (string.IsNullOrWhiteSpace(endpointSegment)) return null;

            var ep = endpointSegment.Trim().Trim('/');
            if (string.IsNullOrEmpty(ep)) return null;

            // Detect "api-provider/login" style and strip factory prefix
            var firstSlash = ep.IndexOf('/');
            if (firstSlash >= 0)
            {
                var first = ep.Substring(0, firstSlash);
                if (!string.IsNullOrEmpty(factory) && string.Equals(first, factory, StringComparison.OrdinalIgnoreCase))
                {
                    ep = ep.Substring(firstSlash + 1).Trim('/');
                }
            }
            else
            {
                if (!string.IsNullOrEmpty(factory) && string.Equals(ep, factory, StringComparison.OrdinalIgnoreCase))
                    return null;
            }

            return ep;
        }

        private static string TrimSlashes(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            // Preserve "//" in scheme (e.g., "https://")
            if (s.Contains("://"))
                return s.TrimEnd('/');
            return s.Trim('/');
        }

        private static string NormalizeVersion(string version)
        {
            // Null means no version segment: blank input and v1 in any case both return null, so
            // "/v2/" yields v2 while "V1" yields nothing.
            if (string.IsNullOrWhiteSpace(version)) return null;
            version = version.Trim().Trim('/');
            if (string.Equals(version, "v1", StringComparison.OrdinalIgnoreCase))
                return null;
            return version;
        }
    }
}
