/*
 * Maps a plan or profile id to device and transfer rules and checks that billing fields agree with
 * them. TryGet builds a profile for any id LicensePlans accepts (not perpetual, one active device,
 * 14-day transfer cooldown) and otherwise falls back to two fixed perpetual profiles. TryResolve
 * adds segment and paidThrough consistency checks, and IsIndefinite reports whether a resolved
 * profile is perpetual.
 */
using System.Diagnostics.CodeAnalysis;

namespace MelleRel.Licensing;

public sealed record LicenseAccessProfile(
    string Id,
    string Segment,
    bool IsPerpetual,
    int? MaximumActiveDevices,
    int TransferCooldownDays);

public static class LicenseAccessProfiles
{
    public const string OwnerPerpetual = "owner_perpetual";
    public const string CourtesyPerpetual = "courtesy_perpetual";
    /// <summary>
    /// Upper bound for any paidThrough, and the exact value a perpetual profile must carry.
    /// </summary>
    public const long PerpetualPaidThrough = 253402300799;

    /// <summary>
    /// Owner has a null device limit and a zero-day cooldown, unlike Courtesy's one device and 14
    /// days.
    /// </summary>
    private static readonly LicenseAccessProfile Owner = new(
        OwnerPerpetual, "personal", true, null, 0);
    private static readonly LicenseAccessProfile Courtesy = new(
        CourtesyPerpetual, "personal", true, 1, 14);

    public static bool TryGet(
        string id,
        [NotNullWhen(true)] out LicenseAccessProfile? profile)
    {
        // Plan ids are checked first, so a plan sharing an id with either perpetual constant would
        // resolve as a plan.
        if (LicensePlans.TryGet(id, out var plan))
        {
            profile = new LicenseAccessProfile(
                plan.Id, plan.Segment, false, 1, 14);
            return true;
        }

        profile = id switch
        {
            OwnerPerpetual => Owner,
            CourtesyPerpetual => Courtesy,
            _ => null
        };
        return profile is not null;
    }

    public static bool TryResolve(
        string planId,
        string segment,
        long paidThrough,
        bool autoRenew,
        [NotNullWhen(true)] out LicenseAccessProfile? profile)
    {
        // Example: owner_perpetual with segment personal, paidThrough equal to
        // PerpetualPaidThrough and autoRenew false passes; with autoRenew true it fails, and any
        // id fails with paidThrough 0. The profile is reset to null because TryGet may already
        // have set it.
        if (!TryGet(planId, out profile)
            || segment != profile.Segment
            || paidThrough <= 0 || paidThrough > PerpetualPaidThrough
            || (profile.IsPerpetual
                && (paidThrough != PerpetualPaidThrough || autoRenew)))
        {
            profile = null;
            return false;
        }
        return true;
    }

    public static bool IsIndefinite(
        string planId, string segment, long paidThrough, bool autoRenew)
        => TryResolve(planId, segment, paidThrough, autoRenew,
            out var profile)
            && profile.IsPerpetual;
}
