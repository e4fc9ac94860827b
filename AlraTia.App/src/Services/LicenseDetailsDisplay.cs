/*
 * Turns subscription details into the texts of the licence window. It returns the shared hidden
 * value when access is unauthorized, when details are missing, or when the plan profile does not
 * resolve. Perpetual profiles get fixed texts with no expiry. Other profiles get a name built from
 * segment and term, a local expiry date and a renewal note. Device and transfer limits come from
 * the resolved profile in both cases.
 */
using MelleRel.Licensing;

namespace AlraTia.App.Services;

/// <summary>
/// The texts of the licence window's plan panel. Hidden while not authorized, and for a plan that
/// does not resolve with LicenseAccessProfiles.
/// </summary>
public sealed record LicenseDetailsDisplay(
    bool Visible,
    string Plan,
    string PaidThroughLabel,
    string PaidThrough,
    string Renewal,
    string Note,
    string DevicePolicy,
    string TransferPolicy)
{
    private static readonly LicenseDetailsDisplay Hidden = new(false, "", "", "", "", "", "", "");

    public static LicenseDetailsDisplay Create(LicenseSubscriptionDetails? details, bool authorized)
    {
        if (!authorized || details is null) return Hidden;
        // The profile is resolved against the paid-through moment as Unix seconds.
        long paidThrough = details.PaidThrough.ToUnixTimeSeconds();
        if (!LicenseAccessProfiles.TryResolve(details.PlanId, details.Segment, paidThrough,
                details.AutoRenew, out var profile))
        {
            return Hidden;
        }
        // A null device limit means no limit; a transfer cooldown of zero or less means no waiting
        // period.
        string devices = profile.MaximumActiveDevices is int count
            ? $"PC {count}대에서 사용할 수 있습니다."
            : "사용할 PC 수에 제한이 없습니다.";
        string transfer = profile.TransferCooldownDays > 0
            ? $"다른 PC로 이전은 최초 등록 또는 마지막 이전 후 {profile.TransferCooldownDays}일이 지나면 가능합니다."
            : "PC 이전에 대기 기간이 없습니다.";
        if (profile.IsPerpetual)
        {
            return new LicenseDetailsDisplay(
                true,
                profile.Id == LicenseAccessProfiles.OwnerPerpetual ? "소유자 영구 라이선스" : "영구 라이선스",
                "사용기간",
                "기한 없음",
                "갱신이 필요 없습니다.",
                "",
                devices,
                transfer);
        }
        LicensePlans.TryGet(profile.Id, out var plan);
        string segment = profile.Segment == "enterprise" ? "기업" : "개인";
        // A term of 3 months shows as quarterly, 12 as annual, and any other value, such as 6, as
        // that number of months.
        string term = plan?.TermMonths switch { 3 => "분기", 12 => "연간", var months => $"{months}개월" };
        return new LicenseDetailsDisplay(
            true,
            $"{segment} {term} 이용권",
            "이용 만료일",
            $"{details.PaidThrough.ToLocalTime():yyyy-MM-dd}",
            details.AutoRenew ? "자동 갱신" : "자동 갱신 안 함",
            details.AutoRenew
                ? "결제가 확인되면 만료일이 연장됩니다."
                : "만료일이 지나면 새 작업이 잠깁니다. 계속 사용하려면 만료 전에 결제·갱신해 주세요.",
            devices,
            transfer);
    }
}
