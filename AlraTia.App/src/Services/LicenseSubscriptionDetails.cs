namespace AlraTia.App.Services;

/// <summary>구독 요금제, 만료일 및 자동 갱신 여부</summary>
public sealed record LicenseSubscriptionDetails(
    string PlanId,
    string Segment,
    DateTimeOffset PaidThrough,
    bool AutoRenew);
