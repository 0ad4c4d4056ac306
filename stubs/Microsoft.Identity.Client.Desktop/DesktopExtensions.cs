// Stand-in for Microsoft.Identity.Client.Desktop (not served here). The real extension turns on a
// Windows embedded browser, which this host has not; this one hands the builder on unchanged.
namespace Microsoft.Identity.Client.Desktop
{
    public static class DesktopExtensions
    {
        public static PublicClientApplicationBuilder WithWindowsEmbeddedBrowserSupport(this PublicClientApplicationBuilder builder)
        {
            return builder;
        }
    }
}
