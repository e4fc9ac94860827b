/*
 * Implements ILicenseService as a permanently locked license: current-state and activation
 * requests both return the same NotActivated snapshot and ignore their arguments.
 */
using AlraTia.Core.Licensing;

namespace AlraTia.App.Services;

internal sealed class UnactivatedLicenseService : ILicenseService
{
    /// <summary>
    /// This one shared instance is returned on every call.
    /// </summary>
    private static readonly LicenseSnapshot Locked = new(
        LicenseState.NotActivated,
        "라이선스 인증이 필요합니다.",
        null,
        null);

    public Task<LicenseSnapshot> GetCurrentAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(Locked);

    public Task<LicenseSnapshot> ActivateAsync(
        string email,
        string serialNumber,
        CancellationToken cancellationToken = default) =>
        Task.FromResult(Locked);
}
