/*
 * Builds the signing keys for offline token validation from a JWKS document embedded in this
 * assembly. The environment name picks which embedded resource is read.
 */
using Microsoft.IdentityModel.Tokens;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace LMS_framework
{
    internal static class OfflineKeyLoader
    {
        public static IEnumerable<SecurityKey> Load(string environment)
        {
            string resourceName = GetResourceName(environment);

            using var stream = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream(resourceName);

            // A missing resource throws here instead of yielding an empty key set.
            if (stream == null)
                throw new System.InvalidOperationException($"Embedded JWKS resource not found: {resourceName}");

            using var reader = new StreamReader(stream);
            return new JsonWebKeySet(reader.ReadToEnd()).GetSigningKeys();
        }

        private static string GetResourceName(string environment)
        {
            // Matching is exact and case-sensitive. Any other value, including null, falls through
            // to the production key set.
            switch (environment)
            {
                case "Development": return "LMS_framework.Keys.keycloak-dev.jwks";
                case "Local":       return "LMS_framework.Keys.keycloak-local.jwks";
                default:            return "LMS_framework.Keys.keycloak-prod.jwks";
            }
        }
    }
}
