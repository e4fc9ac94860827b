using System.Diagnostics;

namespace MelleRel.Licensing;

/// <summary>The signed answer to an activate or refresh request.</summary>
public sealed record LicenseResponsePayload(
    int ProtocolVersion,
    string Product,
    string LicenseId,
    string DeviceId,
    string Nonce,
    long IssuedAt,
    int LeaseSeconds,
    string PlanId,
    string LicenseSegment,
    long PaidThrough,
    bool AutoRenew) : ISignedAnswer
{
    public override string ToString() => "LicenseResponsePayload";
}

/// <summary>
/// A licence grant built only from an answer verified with the licence key. It is current while
/// its lease runs and its plan resolves and is paid for.
/// </summary>
public sealed class VerifiedLicenseGrant
{
    private readonly LicenseLease _lease;

    internal VerifiedLicenseGrant(LicenseResponsePayload answer)
    {
        _lease = new LicenseLease(answer.LeaseSeconds);
        ExpiresAt = _lease.ExpiresAt;
        LicenseId = answer.LicenseId;
        PlanId = answer.PlanId;
        LicenseSegment = answer.LicenseSegment;
        PaidThroughSeconds = answer.PaidThrough;
        AutoRenew = answer.AutoRenew;
    }

    public DateTimeOffset ExpiresAt { get; }
    public string LicenseId { get; }
    public string PlanId { get; }
    public string LicenseSegment { get; }
    private long PaidThroughSeconds { get; }
    public DateTimeOffset PaidThrough => DateTimeOffset.FromUnixTimeSeconds(
        Math.Clamp(PaidThroughSeconds, 0, LicenseAccessProfiles.PerpetualPaidThrough));
    public bool AutoRenew { get; }

    /// <summary>Perpetual plans are not bound by PaidThrough.</summary>
    public bool IsCurrent =>
        _lease.IsRunning
        && LicenseAccessProfiles.TryResolve(PlanId, LicenseSegment, PaidThroughSeconds, AutoRenew, out var profile)
        && (profile.IsPerpetual || PaidThroughSeconds > DateTimeOffset.UtcNow.ToUnixTimeSeconds());
}

/// <summary>
/// A lease from a verified answer: the default when the answer names none, capped at the maximum,
/// and measured on a monotonic clock, so changing the PC clock does not extend it.
/// </summary>
internal sealed class LicenseLease(int leaseSeconds)
{
    private readonly long _receivedAt = Stopwatch.GetTimestamp();
    private readonly TimeSpan _length = TimeSpan.FromSeconds(leaseSeconds <= 0
        ? LicenseProtocol.DefaultLeaseSeconds
        : Math.Min(leaseSeconds, LicenseProtocol.MaximumLeaseSeconds));

    public DateTimeOffset ExpiresAt => DateTimeOffset.UtcNow + _length - Stopwatch.GetElapsedTime(_receivedAt);
    public bool IsRunning => Stopwatch.GetElapsedTime(_receivedAt) < _length;
}
