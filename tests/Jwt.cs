using System;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Unsigned JWT-shaped strings for tests that only read claims.
/// </summary>
internal static class Jwt
{
    public static string Unsigned(JObject payload)
    {
        return Encode("{\"alg\":\"none\",\"typ\":\"JWT\"}") + "." + Encode(payload.ToString(Newtonsoft.Json.Formatting.None)) + ".";
    }

    private static string Encode(string s)
        => Convert.ToBase64String(Encoding.UTF8.GetBytes(s)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
