/*
 * Contracts for licensing: one supplies a stable device ID, the other reads or activates a license
 * snapshot by email and serial number.
 */
namespace AlraTia.Core.Licensing;

public interface IDeviceIdentityProvider
{
    Task<string> GetStableDeviceIdAsync(CancellationToken cancellationToken = default);
}

public interface ILicenseService
{
    Task<LicenseSnapshot> GetCurrentAsync(CancellationToken cancellationToken = default);

    Task<LicenseSnapshot> ActivateAsync(
        string email,
        string serialNumber,
        CancellationToken cancellationToken = default);
}
