/*
 * Checks how license subscription details turn into display text. The owner perpetual profile
 * shows no end date and no device limit. An enterprise quarterly plan shows its plan name, its
 * paid-through date in local time, a one-device rule and a 14-day transfer note. The display is
 * hidden when use is not authorized or when plan and tier do not resolve together.
 */
using AlraTia.App.Services;
using MelleRel.Licensing;

namespace AlraTia.Tests;

public class LicenseDetailsDisplayTests
{
    [Fact]
    public void OwnerPerpetualPlanShowsNoEndDateAndNoDeviceLimit()
    {
        // Paid-through is the profile's perpetual Unix time, which the display must render as no
        // end date rather than as a calendar date.
        var owner = new LicenseSubscriptionDetails(LicenseAccessProfiles.OwnerPerpetual, "personal",
            DateTimeOffset.FromUnixTimeSeconds(LicenseAccessProfiles.PerpetualPaidThrough), false);

        var display = LicenseDetailsDisplay.Create(owner, authorized: true);

        Assert.True(display.Visible);
        Assert.Equal("기한 없음", display.PaidThrough);
        Assert.Equal("사용할 PC 수에 제한이 없습니다.", display.DevicePolicy);
    }

    [Fact]
    public void QuarterlyPlanShowsItsPaidThroughDateAndOneDevice()
    {
        var paidThrough = new DateTimeOffset(2027, 3, 31, 12, 0, 0, TimeSpan.Zero);
        var quarterly = new LicenseSubscriptionDetails("enterprise_quarterly", "enterprise", paidThrough, true);

        var display = LicenseDetailsDisplay.Create(quarterly, authorized: true);

        Assert.True(display.Visible);
        Assert.Equal("기업 분기 이용권", display.Plan);
        // The date is shown in local time, so the expectation is computed the same way instead of
        // as a fixed string.
        Assert.Equal(paidThrough.ToLocalTime().ToString("yyyy-MM-dd"), display.PaidThrough);
        Assert.Equal("PC 1대에서 사용할 수 있습니다.", display.DevicePolicy);
        Assert.Contains("14일", display.TransferPolicy);
    }

    [Fact]
    public void HiddenWhenNotAuthorizedOrThePlanDoesNotResolve()
    {
        var paidThrough = new DateTimeOffset(2027, 3, 31, 12, 0, 0, TimeSpan.Zero);

        Assert.False(LicenseDetailsDisplay.Create(
            new LicenseSubscriptionDetails("personal_quarterly", "personal", paidThrough, false), authorized: false).Visible);
        // A personal plan code paired with the enterprise tier does not resolve, so the display
        // stays hidden even though use is authorized.
        Assert.False(LicenseDetailsDisplay.Create(
            new LicenseSubscriptionDetails("personal_quarterly", "enterprise", paidThrough, false), authorized: true).Visible);
    }
}
