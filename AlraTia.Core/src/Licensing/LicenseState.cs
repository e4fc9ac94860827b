/*
 * Lists the states a license can be in, from development to suspended.
 */
namespace AlraTia.Core.Licensing;

public enum LicenseState
{
    Development,
    NotActivated,
    Active,
    OfflineGrace,
    Expired,
    Suspended
}
