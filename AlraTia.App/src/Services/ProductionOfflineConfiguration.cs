/*
 * Holds compile-time offline settings: a flag set to true and a download host name.
 */
namespace AlraTia.App.Services;

internal static class ProductionOfflineConfiguration
{
    internal const bool Configured = true;

    internal const string PackageDownloadHost = "package-downloads.example";
}
